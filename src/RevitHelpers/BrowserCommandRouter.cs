/*
 * Runs each pushed browser command at once on the caller's thread, so push returns only after that
 * command's execute has returned.
 */
using Autodesk.Revit.DB;
using PnIDModeler.Models;
using RevitModelingHost.Resources;
using RevitModelingHost.RevitHelpers;
using System.Collections.Generic;
namespace RevitModelingHost.RevitHelpers
{
    class BrowserCommandRouter
    {
        public static void push(BrowserCommand command)
        {
            command.execute();
        }
        static Stack<BrowserCommand> s_commands = new Stack<BrowserCommand>();
    }
}
