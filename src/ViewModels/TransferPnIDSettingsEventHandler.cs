/*
 * Runs a settings transfer between two open documents as a single Revit external event. create
 * builds the event around the one shared instance, and setDocuments must supply both documents
 * before the event is raised. Execute then loads each document's settings into its own dialog view
 * model, and copies and saves them into the target in one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitModelingHost.Resources;
using RevitModelingHost.RevitHelpers;

namespace RevitModelingHost.ViewModels
{
    class TransferPnIDSettingsEventHandler : IExternalEventHandler
    {
        #region Properties

        public static ExternalEvent s_transferEvent;
        private static TransferPnIDSettingsEventHandler s_transferEventHandlerInstance = null;
    
        Document m_fromDoc = null;
        Document m_toDoc = null;

        #endregion
        #region Constructor

        private TransferPnIDSettingsEventHandler() { }
        #endregion

        #region Public Method
        public static TransferPnIDSettingsEventHandler Instance { 
            get
            {
                if (s_transferEventHandlerInstance == null)
                {
                    s_transferEventHandlerInstance = new TransferPnIDSettingsEventHandler();
                }
                return s_transferEventHandlerInstance;
            }
        }

        public static void create()
        {
            s_transferEvent = ExternalEvent.CreateJournalable(Instance);
        }
        
        //The Entry Method for IExternalEventHandler.
        public void Execute(UIApplication app)
        {
            // Nothing happens until both documents are set. They are kept after the run, so
            // raising the event again repeats the same transfer.
            if (m_fromDoc == null || m_toDoc == null )
            {
                return;
            }
            // The target's view model is built first, so it already holds the target's current
            // settings when the source's settings are copied into it.
            SettingsDialogViewModel toSettingVM = new SettingsDialogViewModel(m_toDoc);
            SettingsDialogViewModel fromSettingVM = new SettingsDialogViewModel(m_fromDoc);
            using (Transaction trans = new Transaction(m_toDoc, ResourceMain.TransferSettings))
            {
                trans.Start();
                PnIDDataStorageUtils.SetupDataStoragesOnDocumentOpened(m_toDoc);
                fromSettingVM.transferSettingsData(m_toDoc, ref toSettingVM);
                // Passing false makes the save join this transaction rather than start its own.
                toSettingVM.saveSettingsData(m_toDoc,false);
                trans.Commit();
            }
        }

        public void setDocuments(Document fromDoc, Document toDoc)
        {
            m_fromDoc = fromDoc;
            m_toDoc = toDoc;
        }
        public string GetName() { return "TransferPnIDSettingsEventHandler"; }
    }
    #endregion
}
