/*
 * Sets or clears the ignored flag on one P&ID part's mapping row. The command captures the row and
 * the wanted flag and raises a fresh handler through the pooled event manager. The handler runs in
 * Revit's API context, fetches or creates the row for the part and changes it only when the stored
 * flag differs. Ignoring also strips the part's mapped Revit properties and mapping and records a
 * usage event, while un-ignoring only flips the flag. Both paths save the table in one named
 * transaction.
 */
using Autodesk.Revit.UI;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using RevitModelingHost.Resources;
using RevitModelingHost.RevitHelpers;
using System;
using MC3DotNetWrapper;
using Autodesk.Revit.DB;
using Autodesk.ProcessPower.P360.Data;



namespace RevitModelingHost.RevitHelpers
{
    class IgnorePartEventHandler : IExternalEventWorker
    {
        public PartInfoViewModel PartRow
        {
            get;
            set;
        }
        public bool IsIgnore
        {
            get;
            set;
        }
        public string GetName()
        {
            return "IgnorePartEventHandler";
        }
        public void Execute(UIApplication app)
        {
            Document doc = GlobalInfo.getActiveDocument();
            DocumentInstancemappingData mappingData = new DocumentInstancemappingData(doc);
            if (doc == null || mappingData.getData() == null)
            {
                return;
            }


            PnIdRevitMappingRow row = mappingData.getOrCreateSelectedMappingRow(PartRow);

            // Only a real change opens a transaction: asking to ignore an already ignored row, or
            // to un-ignore one that is not ignored, does nothing.
            if (row != null && row.IsIgnored != IsIgnore)
            {
                // The transaction name follows the direction of the change, and it is the name
                // shown in Revit's undo list.
                String transMsg = ResourceMain.IgnorePart;
                if (IsIgnore == false)
                {
                    transMsg = ResourceMain.UnignorePart;
                }
                using (Transaction trans = new Transaction(doc, transMsg))
                {
                    trans.Start();
                    PnIdMappingHelper mappingHelper = new PnIdMappingHelper(doc, mappingData);

                    // Mapped elements lose the part's properties and the row loses its mapping
                    // before the flag is set, so an ignored row is left unmapped.
                    if (IsIgnore)
                    {
                        PnIdManualMappingHelper helper = new PnIdManualMappingHelper(PartRow);
                        helper.clearProperty(doc, row.ElementIds, false);
                        mappingHelper.clearPartsStatus(PartRow);
                        row.clearMapping();
                        mgMLState state = new mgMLState(PnIDWaypoint.state_Generic);
                        mgMLAttribute attrRow = new mgMLAttribute(PnIDWaypoint.att_ignorePartCommand, PartRow.PartTag+ "," + PnIDWaypoint.getPartCategory(PartRow));
                        state.AddAttribute(attrRow);
                        PnIDWaypoint.collectADPData(state);
                    }
                    // Part status is cleared on both paths; when un-ignoring, this is the only
                    // status change.
                    mappingHelper.clearPartsStatus(PartRow);
                    row.IsIgnored = IsIgnore;
                    mappingData.saveData();

                    // On a failed commit the cached mapping data is dropped, so it is read again
                    // from the document instead of showing the unsaved flag.
                    if (trans.Commit() != TransactionStatus.Committed)
                    {
                        DocumentInstancemappingData.inValidateCache(doc);
                    }
                }
             }
        }
        internal static void raiseNewEvent(PartInfoViewModel partRow, bool IsIgnore)
        {
            
            IgnorePartEventHandler eventHandler = new IgnorePartEventHandler();
            eventHandler.PartRow = partRow;
            eventHandler.IsIgnore = IsIgnore;
            PnIDExternalEventHandlerManager.Instance.RaiseEvent(eventHandler);
        }
    }
    class IgnorePartCommand : BrowserCommand
    {
        public IgnorePartCommand(PartInfoViewModel partRow, bool bIgnore)
        {
            PartRow = partRow;
            IsIgnore = bIgnore;
        }
        public PartInfoViewModel PartRow { get; set; }
        public bool IsIgnore { get; set; }
        public void execute()
        {
            IgnorePartEventHandler.raiseNewEvent(PartRow, IsIgnore);
        }
    }
}
