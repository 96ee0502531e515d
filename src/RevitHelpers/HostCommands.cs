/*
 * Each browser command wraps one request in an object whose execute either calls a static
 * raiseNewEvent on an event worker or builds the worker itself, then hands it to
 * PnIDExternalEventHandlerManager.Instance.RaiseEvent. The worker's Execute later receives the
 * UIApplication and does the Revit or dialog work. Inputs travel as properties on a fresh worker
 * that are set before it is raised. GetName gives each worker a fixed name.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PnIDModeler;
using RevitModelingHost.Resources;

namespace RevitModelingHost.RevitHelpers
{
    /// <summary>
    /// Clears the pending part of the placing handler once the placement is over.
    /// </summary>
    class ClearPartRowDataCommand : BrowserCommand
    {
        public ClearPartRowDataCommand(PnIdPlacingEventHandler handler)
        {
            Handler = handler;
        }
        public PnIdPlacingEventHandler Handler { get; set; }
        public void execute()
        {
            // The placing handler is passed on as given; what gets cleared is decided by
            // ClearPartRowDataEventHandler.
            ClearPartRowDataEventHandler.raiseNewEvent(Handler);
        }
    }

    /// <summary>
    /// Shows the browser's error to the user in a task dialog.
    /// </summary>
    class ReportErrorCommand : BrowserCommand
    {
        public ReportErrorCommand(string mainInstruction, string mainContent)
        {
            MainInstruction = mainInstruction;
            MainContent = mainContent;
        }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public void execute()
        {
            ReportErrorEventHandler.raiseNewEvent(MainInstruction, MainContent);
        }
    }

    /// <summary>
    /// Worker for ReportErrorCommand. raiseNewEvent fills its two properties before the worker is
    /// raised, so Execute reads them as they were at that moment.
    /// </summary>
    class ReportErrorEventHandler : IExternalEventWorker
    {
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }

        public string GetName()
        {
            return "ReportErrorEventHandler";
        }
        public void Execute(UIApplication app)
        {
            // A null content becomes an empty string before it reaches the dialog. The instruction
            // is passed as it is, and Close is the only common button offered.
            PnIdMappingHelper.invokeWarningTaskDialog(ResourceMain.Error, MainInstruction, MainContent ?? "", TaskDialogCommonButtons.Close);
        }
        /// <summary>
        /// A new worker is created for every report, so two reports raised close together do not
        /// overwrite each other's text.
        /// </summary>
        internal static void raiseNewEvent(string mainInstruction, string mainContent)
        {
            ReportErrorEventHandler eventHandler = new ReportErrorEventHandler();
            eventHandler.MainInstruction = mainInstruction;
            eventHandler.MainContent = mainContent;
            PnIDExternalEventHandlerManager.Instance.RaiseEvent(eventHandler);
        }
    }

    /// <summary>
    /// Queues storing the document's instance mapping data, which runs in a Revit API context;
    /// called from the fetcher's background thread.
    /// </summary>
    class UpdateInstanceMappingCommand : BrowserCommand
    {
        public UpdateInstanceMappingCommand(Document doc)
        {
            Doc = doc;
        }
        public Document Doc { get; set; }
        public void execute()
        {
            SaveMappingDataEventHandler eventHandler = new SaveMappingDataEventHandler();
            // The mapping data object is built from Doc when execute runs, not when the command is
            // constructed. It reaches the worker through its InstanceMappingData property.
            eventHandler.InstanceMappingData = new DocumentInstancemappingData(Doc);
            PnIDExternalEventHandlerManager.Instance.RaiseEvent(eventHandler);
        }
    }

    /// <summary>
    /// Opens the P&amp;ID project selection dialog in a Revit API context.
    /// </summary>
    class InvokeOpenProjectDialogCommand : BrowserCommand
    {
        public InvokeOpenProjectDialogCommand(bool bOpenAssociatedProject)
        {
            OpenAssociatedProject = bOpenAssociatedProject;
        }
        public bool OpenAssociatedProject { get; set; }
        public void execute()
        {
            InvokeOpenProjectDialogEventHandler.raiseNewEvent(OpenAssociatedProject);
        }
    }

    /// <summary>
    /// Worker for InvokeOpenProjectDialogCommand. It forwards the stored flag unchanged to the
    /// project selection dialog.
    /// </summary>
    class InvokeOpenProjectDialogEventHandler : IExternalEventWorker
    {
        public bool OpenAssociatedProject { get; set; }

        public string GetName()
        {
            return "InvokeOpenProjectDialogEventHandler";
        }
        public void Execute(UIApplication app)
        {
            PnIDInterop.invokePnIdProjectSelectionDialog(OpenAssociatedProject);
        }
        internal static void raiseNewEvent(bool bOpenAssociatedProject)
        {
            InvokeOpenProjectDialogEventHandler eventHandler = new InvokeOpenProjectDialogEventHandler();
            eventHandler.OpenAssociatedProject = bOpenAssociatedProject;
            PnIDExternalEventHandlerManager.Instance.RaiseEvent(eventHandler);
        }
    }

    /// <summary>
    /// After the sign-in state changed: the cached entitlement is dropped, the active document's
    /// project is opened again when the entitlement holds, and the browser redrawn.
    /// </summary>
    class RefreshBrowserOnLoginEventHandler : IExternalEventWorker
    {
        public string GetName()
        {
            return "RefreshBrowserOnLoginEventHandler";
        }
        public void Execute(UIApplication app)
        {
            // Only a host of type RevitHostApp has its entitlement reset; any other host skips
            // this step.
            RevitHostApp hostApp = ClientApp.HostApp as RevitHostApp;
            if (hostApp != null)
                hostApp.ResetEntitlement();

            Document doc = GlobalInfo.getActiveDocument();
            // Family documents are skipped. The entitlement is checked only after the reset above
            // has run.
            if (doc != null && !doc.IsFamilyDocument && ClientApp.HostApp.HasEntitlement())
                GlobalInfo.openAssociatedPnIdProject(doc, false);

            // The browser is redrawn in every case, even when there is no active document.
            ClientApp.InvalidateView();
        }
        internal static void raiseNewEvent()
        {
            // Each call raises a new, stateless worker instance.
            PnIDExternalEventHandlerManager.Instance.RaiseEvent(new RefreshBrowserOnLoginEventHandler());
        }
    }
}
