/*
 * Runs the setup of a document's mapping data storages on Revit's external event. raiseNewEvent
 * builds a handler that holds the document's hash code and the sets of line ids and line end ids,
 * and queues it with PnIDExternalEventHandlerManager. Execute later resolves the document from
 * that hash through GlobalInfo. When SetupDataStorages4InstanceMapping succeeds, the modeler view
 * switches to page 0; when it fails, the document's modeler context is removed and the view
 * switches to page 2. Nothing happens if the hash no longer resolves to a document.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;

using RevitModelingHost.RevitHelpers;
using RevitModelingHost.Resources;

namespace RevitModelingHost
{
    class SyncPnIDProjectEventHandler : IExternalEventWorker
    {
        private int DocHashCode { get; set; }

        private HashSet<string> AllLineIds { get; set; }

        private HashSet<string> AllLineEndIds { get; set; }

        public string GetName()
        {
            return "SyncPnIDProjectEventHandler";
        }

        public void Execute(UIApplication app)
        {
            if (app == null)
            {
                return;
            }
            Document activeDoc = GlobalInfo.getDocument(DocHashCode);
            if (activeDoc == null)
            {
                return;
            }
            if (PnIDDataStorageUtils.SetupDataStorages4InstanceMapping(activeDoc, this.AllLineIds, this.AllLineEndIds))
            {
                if (ClientApp.ModelerViewModel != null)
                {
                    ClientApp.ModelerViewModel.SetCurrentPageByIndex(0);
                }
            }
            else
            {
                PnIdModelerContext.removePnIDModelerContext(activeDoc.GetHashCode());
                if (ClientApp.ModelerViewModel != null)
                {
                    ClientApp.ModelerViewModel.SetCurrentPageByIndex(2);
                }
            }
        }

        internal static void raiseNewEvent(int docHash, HashSet<string> allLines, HashSet<string> allLineEnds)
        {
            var handler = new SyncPnIDProjectEventHandler();
            handler.DocHashCode = docHash;
            handler.AllLineIds = allLines;
            handler.AllLineEndIds = allLineEnds;
            PnIDExternalEventHandlerManager.Instance.RaiseEvent(handler);
        }
    }
}
