using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Diagnostics;

using PnIDModeler.Models;
using RevitModelingHost.RevitHelpers;
using RevitModelingHost.Resources;


namespace RevitModelingHost.RevitHelpers
{
    /// <summary>
    /// One pooled handler. It holds a worker from RaiseEvent until Execute finishes, and InUse is
    /// true for exactly that span.
    /// </summary>
    public class ExternalEventHandler : Autodesk.Revit.UI.IExternalEventHandler
    {

        private Autodesk.Revit.UI.ExternalEvent m_event;
        private static int s_iPendingExternalEventCount = 0;
        public IExternalEventWorker Worker
        {
            get;
            set;
        }
        public bool InUse
        {
            get
            {
                return Worker != null;
            }
        }

        public ExternalEventHandler()
        {
            m_event = Autodesk.Revit.UI.ExternalEvent.CreateJournalable(this);
            Worker = null;
        }

        public void Destroy()
        {
            m_event.Dispose();
        }

        public bool RaiseEvent(IExternalEventWorker theWorker)
        {
            if (InUse)
            {
                return false;
            }

            if (theWorker == null)
            {
                return false;
            }

            Worker = theWorker;
            
            // Incremented before Raise so the count covers the pending request. It is undone if
            // the host does not accept the request.
            s_iPendingExternalEventCount++;
            
            if (m_event.Raise() != ExternalEventRequest.Accepted)
            {
                --s_iPendingExternalEventCount;
                Worker = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared across all handlers. Once a SaveMappingDataEventHandler has run, later ones are
        /// skipped until no raised event is pending.
        /// </summary>
        private static bool s_alreadySaveMappingData;
        public void Execute(UIApplication app)
        {
            try
            {
                // Decremented before the worker runs, so a worker that raises new events sees a
                // count that excludes its own.
                --s_iPendingExternalEventCount;

                if (Worker is SaveMappingDataEventHandler)
                {
                    // Only one SaveMappingDataEventHandler is allowed to be executed until
                    // no event handler is pending/in use
                    if (!s_alreadySaveMappingData)
                    {
                        Worker.Execute(app);

                        s_alreadySaveMappingData = true;
                    }
                }
                else
                {
                    Worker.Execute(app);
                }
            }
            catch(Exception eX)
            {
                Debug.WriteLine("PnIdManualMappingException: " + eX.ToString());
                // The cached mapping may hold the worker's unsaved edits, so it is read again from
                // the document, and the user is told.
                if (app.ActiveUIDocument != null)
                    DocumentInstancemappingData.inValidateCache(app.ActiveUIDocument.Document);
                PnIdMappingHelper.invokeWarningTaskDialog(ResourceMain.Error, eX.Message, string.Empty, TaskDialogCommonButtons.Close);
            }
            if (s_iPendingExternalEventCount == 0)
            {
                // reset the flag if no external event is pending/in use
                s_alreadySaveMappingData = false;
            }
            // Cleared even after an exception so the slot becomes usable again.
            Worker = null;
        }

        public string GetName() { return "ExternalEventHandler"; }

    }
}
