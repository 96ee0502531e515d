/*
 * Clears the manual mapping of one P&ID part row. The command captures the row and, when executed,
 * hands it to a fresh handler that is queued through the pooled external event manager, so the
 * work runs inside Revit's API context. Execute loads the active document's mapping table. For a
 * mapped row, it removes the row's Revit properties, part status and table entry and saves the
 * table, all in one transaction, and then records a usage event. An unmapped or missing row only
 * has its view model status reset and the view refreshed.
 */
using Autodesk.Revit.UI;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using RevitModelingHost.Resources;
using RevitModelingHost.RevitHelpers;
using MC3DotNetWrapper;
using Autodesk.Revit.DB;

using Autodesk.ProcessPower.P360.Data;
using PnIDModeler;

namespace RevitModelingHost.RevitHelpers
{
    class ClearMappingEventHandler : IExternalEventWorker
    {
        public PartInfoViewModel PartRow
        {
            get;
            set;
        }

        public string GetName()
        {
            return "ClearMappingEventHandler";
        }
        public void Execute(UIApplication app)
        {
            Document doc = GlobalInfo.getActiveDocument();
            DocumentInstancemappingData mappingData = new DocumentInstancemappingData(doc);
            if (doc == null || mappingData.getData() == null)
            {
                return;
            }
            PnIdRevitMappingTable mappingTable = mappingData.getData();
            if (mappingTable == null)
            {
                return;
            }
            // A handler raised without a part row has nothing to clear and exits before any
            // transaction is opened.
            if (PartRow == null)
            {
                return;
            }

            PnIdRevitMappingRow row = mappingData.getMappingRowByPartInfo(PartRow);
            if (row != null && row.isMapped() == true)
            {
                using (Transaction trans = new Transaction(doc, ResourceMain.ClearMapping))
                {
                    trans.Start();
                        PnIdManualMappingHelper helper = new PnIdManualMappingHelper(PartRow);
                        helper.clearProperty(doc, row.ElementIds, false);
                        PnIdMappingHelper mappingHelper = new PnIdMappingHelper(doc, mappingData);
                        mappingHelper.clearPartsStatus(PartRow);
                        mappingTable.RemoveRow(row);
                        mappingData.saveData();
                    // A failed commit leaves the document without these edits, so the cached
                    // mapping data is dropped and will be read again from the document.
                    if (trans.Commit() != TransactionStatus.Committed)
                    {
                        DocumentInstancemappingData.inValidateCache(doc);
                    }
                    

                }
                // The usage record's value is the part tag and its category joined by a comma; it
                // is sent after the transaction block whatever the commit result.
                mgMLState state = new mgMLState(PnIDWaypoint.state_Generic);
                mgMLAttribute attr = new mgMLAttribute(PnIDWaypoint.att_clearMappingCommand, PartRow.PartTag + "," + PnIDWaypoint.getPartCategory(PartRow));
                state.AddAttribute(attr);
                PnIDWaypoint.collectADPData(state);
            }
            else
            {
                // With no mapped row there is no document data to remove, so only the row's
                // on-screen status is reset, without a transaction.
                PartRow.clearMappingStatus();
                ClientApp.InvalidateView();
            }
        }
        /// <summary>
        /// If the manager refuses the request, for example because the next pooled handler is busy,
        /// nothing further happens here.
        /// </summary>
        internal static void raiseNewEvent(PartInfoViewModel partRow)
        {
        
    
                ClearMappingEventHandler eventHandler = new ClearMappingEventHandler();
                eventHandler.PartRow = partRow;
                PnIDExternalEventHandlerManager.Instance.RaiseEvent(eventHandler);
        }
    }
    class ClearMappingCommand : BrowserCommand
    {
        public ClearMappingCommand(PartInfoViewModel partRow)
        {
            PartRow = partRow;
        }
        public PartInfoViewModel PartRow { get; set; }
        public void execute()
        {
            ClearMappingEventHandler.raiseNewEvent(PartRow);
        }
    }
}
