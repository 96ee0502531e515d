/*
 * Saves a document's mapping table from Revit's external event context. Execute opens a
 * transaction on the active document, calls saveData on the assigned DocumentInstancemappingData,
 * commits, and invalidates the active document's cache entry. It does nothing without an
 * application, an active document or loaded mapping data. If saveData throws, the transaction is
 * disposed uncommitted, so Revit rolls it back.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using Autodesk.ProcessPower.P360.Data;

using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;

using RevitModelingHost.RevitHelpers;
using RevitModelingHost.Resources;

namespace RevitModelingHost
{
    class SaveMappingDataEventHandler : IExternalEventWorker
    {
        public DocumentInstancemappingData InstanceMappingData { get; set; }

        public string GetName()
        {
            return "SaveMappingDataEventHandler";
        }

        public void Execute(UIApplication app)
        {
            if (app == null)
            {
                return;
            }
            Document doc = app.ActiveUIDocument.Document;
            if (doc == null || InstanceMappingData == null || InstanceMappingData.getData() == null)
            {
                return;
            }

            using (Transaction curTransaction = new Transaction(doc, ResourceMain.MapToExisting))
            {
                curTransaction.Start();
                InstanceMappingData.saveData();
                curTransaction.Commit();
                DocumentInstancemappingData.inValidateCache(doc);
            }
        }
    }
}
