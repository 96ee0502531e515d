/*
 * Offers the titles of the other open documents as transfer sources and copies settings from the
 * chosen one into the current document. Transfer finds the source by title and builds a dialog
 * view model for it. Then, inside one transaction on the current document, it copies the source's
 * settings into the caller's view model and saves that view model.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitModelingHost.Resources;
using System;
using System.Collections.Generic;

namespace RevitModelingHost.ViewModels
{
    public class TransferSetttingsViewModel
    {
        #region Properties

        List<string> _RevitProjectNames;

        public List<string> RevitProjectNames
        {
            get { return _RevitProjectNames; }
            set { _RevitProjectNames = value; }
        }
        #endregion   //Properties

        #region Constructor

        public TransferSetttingsViewModel(UIApplication uiApp)
        {
            // With no application, the name list stays null.
            if (uiApp == null)
            {
                return;
            }
            List<string> revitProjectNames = new List<string>();
            foreach (Document doc in uiApp.Application.Documents)
            {
                // Documents are told apart only by title, so any other document with the active
                // document's title is also left out.
                if (doc != null && doc.Title != uiApp.ActiveUIDocument.Document.Title && !String.IsNullOrEmpty(doc.Title))
                {
                    revitProjectNames.Add(doc.Title);
                }
            }
            RevitProjectNames = revitProjectNames;
        }
        #endregion
        public static void Transfer(Document currentDoc, UIApplication uiApp, String fromDocName, ref SettingsDialogViewModel toSettingsVM)
        {
            if (currentDoc == null || uiApp == null || String.IsNullOrEmpty(fromDocName))
            {
                return;
            }
            // With only one open document there is no source, and nothing is transferred.
            if (uiApp.Application.Documents.Size > 1)
            {
                Document fromDoc = null;
                foreach (Document doc in uiApp.Application.Documents)
                {
                    // The first document with a matching title is used. If none matches, fromDoc
                    // stays null: its view model reads nothing, the copy step returns at once, and
                    // toSettingsVM is still saved.
                    if (doc.Title == fromDocName)
                    {
                        fromDoc = doc;
                        break;
                    }
                }

                SettingsDialogViewModel fromSettingsVM = new SettingsDialogViewModel(fromDoc);

                using (Transaction trans = new Transaction(currentDoc, ResourceMain.TransferSettings))
                {
                    trans.Start();
                    fromSettingsVM.transferSettingsData(currentDoc, ref toSettingsVM);
                    toSettingsVM.saveSettingsData(currentDoc,false);
                    trans.Commit();
                }
            }
        }
    }
}
