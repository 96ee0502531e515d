// The host's part, played with the Revit stand-in: it finds the add-in through its manifest,
// starts it, opens a document, runs the add-in's two command bindings and shuts it down.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitModelingHost.Example
{
    static class Program
    {
        static int Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Reads the manifest beside the executable and takes the first AddIn entry whose Type
            // is Application. These loading steps run before the try block, so a missing file,
            // entry or class ends Main with an exception rather than return code 1.
            XElement addIn = XDocument.Load(Path.Combine(folder, "RevitModelingHost.addin")).Root.Elements("AddIn")
                .First(a => (string)a.Attribute("Type") == "Application");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly")));
            // Passing true makes GetType throw when the class named by FullClassName is absent,
            // and the cast throws if that class does not implement IExternalApplication.
            IExternalApplication application = (IExternalApplication)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName"), true));
            Console.WriteLine("Loaded " + application.GetType().FullName + " from " + (string)addIn.Element("Assembly"));

            UIApplication uiApp = new UIApplication();
            // The add-in id comes from the manifest's AddInId element and is set before OnStartup
            // runs; a value that is not a GUID makes the Guid constructor throw.
            uiApp.UIControlledApplication.ActiveAddInId = new AddInId(new Guid((string)addIn.Element("AddInId")));
            try
            {
                Console.WriteLine("OnStartup: " + application.OnStartup(uiApp.UIControlledApplication));
                uiApp.RaiseApplicationInitialized();
                Console.WriteLine("ApplicationInitialized raised");

                Document doc = uiApp.Application.CreateDocument("Plant.rvt", Path.Combine(folder, "Plant.rvt"));
                uiApp.RaiseDocumentOpened(doc);
                uiApp.ActivateView(doc.AddView("Level 1", ViewType.FloorPlan));
                Console.WriteLine("Opened " + doc.Title + " and activated its view");

                // Each command runs only when its binding's CanExecute answers true for the opened
                // document; otherwise only its availability is printed.
                foreach (string command in new[] { "ID_MEP_PNID_MODELER", "ID_MEP_PNID_SETTINGS" })
                {
                    AddInCommandBinding binding = uiApp.GetCommandBinding(command);
                    bool canExecute = binding.RaiseCanExecute(doc);
                    Console.WriteLine(command + " CanExecute: " + canExecute);
                    if (canExecute)
                    {
                        binding.RaiseExecuted(doc);
                        Console.WriteLine(command + " executed");
                    }
                }

                // Reached only when every earlier step succeeded; after an exception OnShutdown is
                // never called.
                Console.WriteLine("OnShutdown: " + application.OnShutdown(uiApp.UIControlledApplication));
                return 0;
            }
            catch (Exception e)
            {
                // As the host does with a failing add-in: report it; here the program then ends.
                Console.WriteLine("The add-in failed: " + e.GetType().Name + ": " + e.GetBaseException().Message);
                return 1;
            }
        }
    }
}
