/*
 * Lets the user pick the P&ID project associated with the active Revit document and sets up the
 * per-document modeler context for it. CanPnIdModelerCommandExecute and IsViewEnabledForBrowser
 * decide when the command is enabled; Execute and PnIdModelerCommandExecute both run
 * invokePnIdProjectSelectionDialog. That method registers the add-in once, makes sure the user is
 * logged in, and then either opens the associated project directly or shows the project dialog. It
 * then replaces the document's PnIdModelerContext, which is keyed by the document's hash code, and
 * records the association. It reads GlobalInfo.s_UIApplication, so that field must be set before
 * it runs.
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
using Autodesk.ProcessPower.ProjectManagerUI;
using Autodesk.ProcessPower.P360.Data;
using PnIDModeler;
using PnIDModeler.Models;
using RevitModelingHost.ViewModels;
using RevitModelingHost.RevitHelpers;

namespace RevitModelingHost
{
    //PnIDModelerCommand Start
    //Adding this class for Adding PnIdModeler command
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class PnIDInterop : IExternalCommand
    {
        /// <summary>
        /// One static instance shared by all commands; the export commands reach the dockable page
        /// through DockableMainWindow.
        /// </summary>
        private static DockableWindowUtils _dockableMainWindow = new DockableWindowUtils();

        public static DockableWindowUtils DockableMainWindow
        {
            get
            {
                return _dockableMainWindow;
            }
        }
        
        /// <summary>
        /// Disables the command when there is no document, a family document, a view rejected by
        /// IsViewEnabledForBrowser, a document that does not allow change, or sketch mode.
        /// Short-circuit order keeps ActiveView from being read on a null document.
        /// </summary>
        public static void CanPnIdModelerCommandExecute(object obj, CanExecuteEventArgs args)
        {
            Document doc = args.ActiveDocument;

            if (doc == null || doc.IsFamilyDocument || !IsViewEnabledForBrowser(args.ActiveDocument.ActiveView) ||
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

        /// <summary>
        /// Plan, elevation, detail, section, engineering-plan and project-browser views pass, as do
        /// 3D views unless perspective. Any other type, such as a schedule or sheet, falls to
        /// default and returns false.
        /// </summary>
        public static bool IsViewEnabledForBrowser(View activeView)
        {
            if (activeView == null)
            {
                return false;
            }
            bool ret = true;
            ViewType vt = activeView.ViewType;
            switch (vt)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.AreaPlan:
                case ViewType.Elevation:
                case ViewType.Detail:
                case ViewType.Section:
                case ViewType.EngineeringPlan:
                case ViewType.ProjectBrowser:
                    ret = true;
                    break;
                case ViewType.ThreeD:
                    {//this is the || case which needs some custom logic
                        ret = true;
                        // The 'as' cast means a ThreeD view that is not a View3D keeps ret true.
                        View3D threeD = activeView as View3D;
                        if (threeD != null && threeD.IsPerspective)
                        {//exclude perspective views
                            ret = false;
                        }
                        break;
                    }
                default:
                    ret = false;
                    break;
            } //switch
            return ret;
        }

        public static void PnIdModelerCommandExecute(object obj, ExecutedEventArgs args)
        {
            try
            {
                invokePnIdProjectSelectionDialog();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public static Autodesk.Revit.UI.Result invokePnIdProjectSelectionDialog(bool bOpenAssociatedProject = false)
        {
            // An id of zero or less means the add-in is not registered yet; storing the result
            // makes later calls skip the registration.
            if (RevitHostApp.AddinIdForUPI <= 0)
            {
                RevitHostApp.AddinIdForUPI = MC3DotNetWrapper.mgMLFacade.RegisterAddIn(Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName,
                    "UPI\\upiconfig.xml"));
            }
  
            var dataStorageSvc = Autodesk.Revit.AdWebServicesBase.GetInstance();
            var webServicesUISvc = Autodesk.Revit.AdWebServicesBaseUI.GetInstance();

            // A failed login cancels. Entitlement is only checked right after a fresh login;
            // without it the modeler switches to page index 2 and the call cancels.
            if (!dataStorageSvc.IsLoggedIn() ||
                    dataStorageSvc.IsLoginExpired())
            {
                if (!webServicesUISvc.Login())
                {
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
                else
                {
                    if (!PnIDModeler.ClientApp.HostApp.HasEntitlement())
                    {
                        PnIDModeler.ClientApp.ModelerViewModel.SetCurrentPageByIndex(2);
                        PnIDModeler.ClientApp.ModelerViewModel.CurrentPage.InvalidateView();

                        return Autodesk.Revit.UI.Result.Cancelled;
                    }
                }
            }

            var doc = GlobalInfo.s_UIApplication.ActiveUIDocument.Document;

            if (doc == null)
            {
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            bool revitDataNotFound = false;
            // An empty id means the document has no associated project.
            string projID = PnIDDataStorageUtils.GetAssociatedProjectIdData(doc);

            // In direct-open mode with an association but no usable context, the stale context is
            // dropped and the project opened without a dialog. If that returns null,
            // revitDataNotFound makes the dialog below show its error page instead.
            if (bOpenAssociatedProject && !string.IsNullOrEmpty(projID))
            {
                var context = PnIdModelerContext.getPnIDModelerContext(doc.GetHashCode());
                if(context == null || context.SelectedProject == null)
                {
                    PnIdModelerContext.removePnIDModelerContext(doc.GetHashCode());
  
                    if(GlobalInfo.openAssociatedPnIdProject(doc, true) != null)
                    {
                        return Result.Succeeded;
                    }
                    else
                    {
                        revitDataNotFound = true;
                    }
                }
            }

            P360OpenProjectDialog projSelDialog = new P360OpenProjectDialog();

            // A new view model per call; CloseAction lets the view model close this specific
            // dialog instance.
            PnIDModeler.ClientApp.ProjectSelectionViewModel = new P360OpenProjectDialogViewModel();

            //To close the OpenProject Dialog from the ViewModel itself
            if (PnIDModeler.ClientApp.ProjectSelectionViewModel.CloseAction == null)
            {
                PnIDModeler.ClientApp.ProjectSelectionViewModel.CloseAction = new Action(() => 
                {
                    projSelDialog.Close();
                });
            }

            projSelDialog.DataContext = PnIDModeler.ClientApp.ProjectSelectionViewModel;

            var helper = new WindowInteropHelper(projSelDialog);
            // Owning the dialog by the Revit main window keeps it in front of Revit while modal.
            helper.Owner = Process.GetCurrentProcess().MainWindowHandle;

            if(revitDataNotFound == true)
            {
                if(bOpenAssociatedProject)
                {
                    PnIDModeler.ClientApp.ProjectSelectionViewModel.ShowErrorMessagePage();
                }
                else
                {
                    PnIDModeler.ClientApp.ProjectSelectionViewModel.HasPermissionToAssociatedProject = false;
                }
            }

            // Captured before the dialog so it can be put back at the end if nothing new is
            // committed.
            PnIdModelerContext modelContext = PnIdModelerContext.getPnIDModelerContext(doc.GetHashCode());

            if (!bOpenAssociatedProject)
            {
                // In normal mode an associated project without a context is opened here to test
                // access; a null result flags the dialog that the user lacks permission to the
                // associated project.
                if (modelContext == null || modelContext.SelectedProject == null)
                {
                    if (! string.IsNullOrEmpty(projID))
                    {
                        if (P360OpenProjectDialogViewModel.OpenPnIdProject(projID, false) == null)
                        {
                            PnIDModeler.ClientApp.ProjectSelectionViewModel.HasPermissionToAssociatedProject = false;
                        }
                    }
                }
            }
 
            projSelDialog.ShowDialog();

            // Continues only when the dialog was confirmed with a project selected; any other
            // outcome goes straight to the restore at the end.
            if ((PnIDModeler.ClientApp.ProjectSelectionViewModel.DialogResult == true) &&
                (PnIDModeler.ClientApp.ProjectSelectionViewModel.SelectedProject != null))
            {
                Autodesk.ProcessPower.P360.Data.ProjectInfo projSel = PnIDModeler.ClientApp.ProjectSelectionViewModel.SelectedProject;

                bool bFileAssociated = ! string.IsNullOrEmpty(projID);

                if (bFileAssociated)
                {
                    // Choosing the already-associated project with a live context only shows the
                    // dockable pane, leaving the context untouched.
                    if (projID == projSel.Id)
                    {
                        if (modelContext != null && modelContext.SelectedProject != null)
                        {
                            //opened the same highlighted project, just show the windows and return
                            DockableWindowUtils.ShowDockableWindow(GlobalInfo.s_UIApplication);

                            return Result.Succeeded;
                        }
                    }
                    else
                    {
                        //switch P&ID project association
                        if (! PnIDModeler.ClientApp.HostApp.SwitchPnIDProject(projSel.Id, projSel.Name))
                        {
                            if (modelContext != null && modelContext.SelectedProject != null)
                            {
                                return Result.Succeeded; //just show current project
                            }
                            else
                            {
                                projSel = P360OpenProjectDialogViewModel.OpenPnIdProject(projID, false); 

                                if ( projSel == null )
                                {
                                    return Result.Succeeded; //The PnID Project is not allowed to open.
                                }  
                            }
                        }
                    }
                }

                // Remove, create and fetch give the document a fresh context for the chosen
                // project; the drawing list cache for the project key is only created if missing.
                PnIdModelerContext.removePnIDModelerContext(doc.GetHashCode());

                PnIdModelerContext.createPnIDModelerContext(doc.GetHashCode());

                PnIdModelerContext newModelerContext = PnIdModelerContext.getPnIDModelerContext(doc.GetHashCode());

                PnIDKey selProjKey = PnIDKey.NewProjectIdKey(projSel.Id);

                newModelerContext.SelectedProject = projSel;

                if(newModelerContext.getDrawingInfoList(selProjKey) == null)
                {
                   newModelerContext.createDrawingInfoListCache(selProjKey);
                }

                try
                {
                    // The last argument is true when the document had no association before, so a
                    // first association is told apart from a switch.
                    GlobalInfo.changeAssociatedPnIdProject(doc, projSel, !bFileAssociated);

                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    PnIdMappingHelper.invokeWarningTaskDialog(Resources.ResourceMain.Error, ex.Message, string.Empty, TaskDialogCommonButtons.Close);
                }
            }

            // Reached on cancel or when the association change throws (the user is told); the
            // context captured before the dialog is restored.
            PnIdModelerContext.setPnIDModelerContext(doc.GetHashCode(), modelContext);

            return Result.Succeeded;
        }

        #region IExternalCommand Members

        /// <summary>
        /// The UI application must be stored first because invokePnIdProjectSelectionDialog reads
        /// the active document from it.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            GlobalInfo.s_UIApplication = commandData.Application;
            return invokePnIdProjectSelectionDialog();
        }

        #endregion
    }
    //PnIDModelerCommand END
}
