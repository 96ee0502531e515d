/*
 * Opens the modeler settings dialog for the active Revit document and saves the settings when the
 * user accepts. The dialog appears only if SettingsDialogViewModel.initialize succeeds, and
 * RevitHostApp.SettingsViewModel points at that view model only while the dialog is open. UTC open
 * and close timestamps are added to one mgMLState, which is passed to PnIDWaypoint.collectADPData
 * after the dialog closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.ProcessPower.P360.Data;
using Autodesk.ProcessPower.ProjectManagerUI;
using MC3DotNetWrapper;
using PnIDModeler;
using PnIDModeler.Models;
using RevitModelingHost;
using RevitModelingHost.ViewModels;
using RevitModelingHost.RevitHelpers;
using RevitModelingHost.Views;

namespace RevitModelingHost
{
    //PnIDModelerCommand Start

    //Adding this class for Adding PnIdModeler command
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class PnIDInteropSettings : IExternalCommand
    {
       
        /// <summary>
        /// Same gate as the project command but with no view-type test, so the command is enabled
        /// in any view of an editable non-family document outside sketch mode.
        /// </summary>
        public static void CanPnIdSettingsCommandExecute(object obj, CanExecuteEventArgs args)
        {
            Document doc = args.ActiveDocument;

            if (doc == null || doc.IsFamilyDocument ||
                                    !BrowserUtility.DocumentAllowChange(doc) ||
                                    BrowserUtility.IsInSketchMode(doc))
            {
                args.CanExecute = false;
            }
            else
            {
                args.CanExecute = true;
            }
        }

        public static void PnIdSettingsCommandExecute(object obj, ExecutedEventArgs args)
        {
            try
            {
                invokePnIdSettingsDialog(args.ActiveDocument);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// A null document returns quietly, and a failed initialize shows no dialog and records no
        /// timestamps.
        /// </summary>
        public static void invokePnIdSettingsDialog(Document doc)
        {
            if(doc == null)
            {
                return;
            }

            SettingsDialogViewModel viewModel = new SettingsDialogViewModel(doc);

            if (viewModel.initialize())
            {
                RevitHostApp.SettingsViewModel = viewModel;

                RevitPnIDModelerSettingsDialog dlg = new RevitPnIDModelerSettingsDialog();

                dlg.DataContext = viewModel;

                var helper = new WindowInteropHelper(dlg);
                helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                //ADP data collection
                mgMLState adp = new mgMLState(PnIDWaypoint.state_Generic);
                // Format 's' is the sortable ISO 8601 pattern; taking element 0 gives a single
                // string such as 2000-01-31T08:05:09.
                adp.AddAttribute(new mgMLAttribute(PnIDWaypoint.att_settingDialogOpenTS, DateTime.UtcNow.GetDateTimeFormats('s')[0]));

                bool? result = dlg.ShowDialog();

                // Settings are saved only when the dialog returns true; cancelling or closing the
                // window discards the edits.
                if (result == true)
                {
                    if (null != viewModel)
                    {
                        viewModel.saveSettingsData(doc, true);
                    }

                    dlg.Close();
                }

                // Cleared on every path once the dialog is shown, accepted or not, so the shared
                // field never outlives the dialog.
                RevitHostApp.SettingsViewModel = null;
                //ADP data collection
                adp.AddAttribute(new mgMLAttribute(PnIDWaypoint.att_settingDialogCloseTS, DateTime.UtcNow.GetDateTimeFormats('s')[0]));
                //collect data
                PnIDWaypoint.collectADPData(adp);
            }
        }
      
        #region IExternalCommand Members

        /// <summary>
        /// Registers the add-in on first use just like the project command, stores the UI
        /// application and always reports success.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (RevitHostApp.AddinIdForUPI <= 0)
            {
                RevitHostApp.AddinIdForUPI = MC3DotNetWrapper.mgMLFacade.RegisterAddIn(Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName,
                    "UPI\\upiconfig.xml"));
            }

            GlobalInfo.s_UIApplication = commandData.Application;
            invokePnIdSettingsDialog(commandData.Application.ActiveUIDocument.Document);
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        #endregion
    }
}
