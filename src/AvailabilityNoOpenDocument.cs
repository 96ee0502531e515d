/*
 * Makes a command available only while Revit has no active UI document, and on every availability
 * check stores the passed UIApplication in GlobalInfo.s_UIApplication for the rest of the add-in
 * to use.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace RevitModelingHost
{
    public class AvailabilityNoOpenDocument : IExternalCommandAvailability
    {
        public Boolean IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            GlobalInfo.s_UIApplication = applicationData;
            if (applicationData.ActiveUIDocument == null)
            {
                return true;
            }
            return false;
        }
    }
}
