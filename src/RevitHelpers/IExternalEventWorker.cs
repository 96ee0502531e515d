/*
 * Declares a named unit of work that is handed the Revit UIApplication to run against.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Windows;

namespace RevitModelingHost.RevitHelpers
{
    public interface IExternalEventWorker
    {
        string GetName();
        void Execute(UIApplication revitApp);
    }
}
