/*
 * Tracks the host's open project documents and reacts to application events on their behalf.
 * Non-family documents are registered by hash code when created or opened, and each gets a modeler
 * context keyed by that same hash code. Opening a document that stores a project id loads that
 * project and binds a fresh view model to the dockable page. Loading starts a background fetch on
 * automatic opens, and a sync when the user picked the project. Change, idle, view-activation and
 * closing events keep mapping status, caches, page selection and per-document state in step, and a
 * transfer-standards pair offers and copies the settings storage between documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics.Contracts;
using System.Data;

using System.Xml.Serialization;
using System.Xml.XPath;

using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;

using Autodesk.ProcessPower.P360.Data;
using Autodesk.ProcessPower.ProjectManagerUI;
using static RevitModelingHost.PnIDInterop;

using RevitModelingHost;

using ProjectInfo = Autodesk.ProcessPower.P360.Data.ProjectInfo;

using RevitModelingHost.ViewModels;
using RevitModelingHost.Resources;

using RevitModelingHost.RevitHelpers;

using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;


using System.Runtime.ExceptionServices;
using Autodesk.Revit;


namespace RevitModelingHost
{
    /// <summary>
    /// Every member is static, so all fields here are shared across every document and every event
    /// handler subscribed to the host application.
    /// </summary>
    public class GlobalInfo
    {
        /// <summary>
        /// Captured from the event sender on the first Idling or ViewActivated call while still
        /// null. Until then, handlers that pass it to the window helpers hand over null.
        /// </summary>
        public static UIApplication s_UIApplication = null;
        private static Document s_CurrentDoc = null;
        /// <summary>
        /// Maps Document.GetHashCode() to non-family documents. Entries are added on create or open
        /// and removed on closing.
        /// </summary>
        private static Dictionary<int, Document> s_allDocuments = new Dictionary<int, Document>();

        private static FailureDefinitionId s_miniWarningId = null;
        public static FailureDefinitionId MiniWarningId { get => s_miniWarningId; set => s_miniWarningId = value; }

        /// <summary>
        /// Returns null for a hash that was never registered or whose document has closed. Family
        /// documents are never found, because they are skipped on registration.
        /// </summary>
        internal static Document getDocument(int docHashCode)
        {
            if (s_allDocuments.ContainsKey(docHashCode))
            {
                return s_allDocuments[docHashCode];
            }
            return null;
        }

        /// <summary>
        /// Looks up the context by the document's hash code, the same key the open and close
        /// handlers use; a null document gives null instead of throwing.
        /// </summary>
        public static PnIdModelerContext GetPnIDModelerContext(Document doc)
        {
            if (doc != null)
            {
                return PnIdModelerContext.getPnIDModelerContext(doc.GetHashCode());
            }
            return null;
        }

        /// <summary>
        /// A null document is ignored silently and no context is stored.
        /// </summary>
        public static void SetPnIDModelerContext(Document doc, PnIdModelerContext context)
        {
            if (doc != null)
            {
                PnIdModelerContext.setPnIDModelerContext(doc.GetHashCode(), context);
            }
        }

        /// <summary>
        /// Called from DocumentClosing; a null document is ignored.
        /// </summary>
        public static void RemovePnIDModelerContext(Document doc)
        {
            if (doc != null)
            {
                PnIdModelerContext.removePnIDModelerContext(doc.GetHashCode());
            }
        }

        /// <summary>
        /// Only registers the document; unlike the opened handler it creates no context, so
        /// handlers that require one return early for it.
        /// </summary>
        public static void application_DocumentCreated(object sender, DocumentCreatedEventArgs e)
        {
            Document document = e.Document;
            if (document == null)
                return;
            if (document.IsFamilyDocument == true)
                return;

            // Indexer assignment overwrites an entry with the same hash instead of throwing on a
            // duplicate key.
            s_allDocuments[document.GetHashCode()] = document;
        }

        public static void application_DocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            Document document = e.Document;
            if (document == null)
                return;
            if (document.IsFamilyDocument == true)
                return;

            // Registered before the gating checks, so the document is tracked even when no project
            // gets loaded.
            s_allDocuments[document.GetHashCode()] = document;

            // Stops only when both hold: no stored project id and a hidden window. A stored id, or
            // a visible window, lets loading continue.
            if (string.IsNullOrEmpty(PnIDDataStorageUtils.GetAssociatedProjectIdData(document)) && 
                DockableWindowUtils.IsDockableWindowVisible(s_UIApplication) == false)
                return;
            // Without an entitlement no context is created, so the change and idle handlers ignore
            // this document.
            if (PnIDModeler.ClientApp.HostApp.HasEntitlement() == false)
                return;

            // The context must exist first so openAssociatedPnIdProject can fill it; passing false
            // makes it start a fetcher instead of a syncer and never force a hidden window open.
            PnIdModelerContext.createPnIDModelerContext(document.GetHashCode());

            openAssociatedPnIdProject(document, false);
        }

        /// <summary>
        /// Rewrites the project association inside one transaction: storages are cleared (keeping
        /// settings if asked) and set up again, the project is selected in the context, the drawing
        /// list is cached, and id, name and thumbnail are stored. Returns true only when the commit
        /// reports Committed, after opening the project as a user open. An empty project id, or any
        /// other commit status, returns false.
        /// </summary>
        public static bool changeAssociatedPnIdProject(Document doc, ProjectInfo projectinfo, bool bKeepSettingData)
        {
            string projectId = projectinfo.Id;
            string name = projectinfo.Name;
            if (!String.IsNullOrEmpty(projectId))
            {
                String strTransName = ResourceMain.UpdateProjectInfo;
                using (var t = new Transaction(doc, strTransName))
                {
                    t.Start();

                    // Clearing and setup both run inside the open transaction, so they commit or
                    // roll back together with the new association data.
                    PnIDDataStorageUtils.ClearDataStoragesOnPnIdProjectChanged(doc, bKeepSettingData);

                    PnIDDataStorageUtils.SetupDataStoragesOnDocumentOpened(doc);

                    // Precondition: a context already exists for doc, because it is used below
                    // without a null check.
                    PnIdModelerContext context = PnIdModelerContext.getPnIDModelerContext(doc.GetHashCode());
                    PnIDKey key = PnIDKey.NewProjectIdKey(projectId);
                    context.SelectedProject = projectinfo;

                    // The drawing-list cache for this project key is built only if absent, so a
                    // repeated call reuses the list already fetched.
                    if (context.getDrawingInfoList(key) == null)
                        context.createDrawingInfoListCache(key);

                    // Stays empty when the project has no drawings; otherwise the first drawing's
                    // image string is stored.
                    String thumbnailImage = "";
                    if (context.getDrawingInfoList(key) != null && context.getDrawingInfoList(key).Count > 0)
                    {
                        thumbnailImage = context.getDrawingInfoList(key)[0].ThumbnailImageString;
                    }


                    try
                    {
                        PnIDDataStorageUtils.SetAssociatedProjectInfoData(doc, projectId, name, thumbnailImage);

                        // The project is opened only after the commit, because
                        // openAssociatedPnIdProject reads the project id back from the document
                        // and must see the new one.
                        TransactionStatus transacStatus = t.Commit();
                        if (transacStatus == TransactionStatus.Committed)
                        {
                            openAssociatedPnIdProject(doc, true);
                            return true;
                        }

                    }
                    catch (Exception e)
                    {
                        // Exceptions from storing or committing propagate to the caller; leaving
                        // the using block then disposes the transaction.
                        throw e;
                    }
                }

            }



            return false;
        }

        /// <summary>
        /// Reads the project id stored in doc and opens that project. Returns null when doc is
        /// null, when login is missing or expired while an id is stored, when no id is stored, or
        /// when the open call returns null. Past the early returns, a new ESWViewModel replaces the
        /// current one and is bound to the dockable page either way.
        /// </summary>
        public static ProjectInfo openAssociatedPnIdProject(Document doc, bool bUserOpen = true)
        {
            if (doc == null)
                return null;

            ProjectInfo openProjectInfo = null;

            String projectId = PnIDDataStorageUtils.GetAssociatedProjectIdData(doc);

            var instance = AdWebServicesBase.GetInstance();

            // A missing or expired login only aborts when there is a stored id. With no id the
            // method still resets the view model and shows page 2.
            if (instance.IsLoggedIn() == false || instance.IsLoginExpired())
            {
                if(!String.IsNullOrEmpty(projectId))
                    return null;
            }

            if(!String.IsNullOrEmpty(projectId))
                openProjectInfo = P360OpenProjectDialogViewModel.OpenPnIdProject(projectId, false);

            PnIDModeler.ClientApp.ModelerViewModel = new ESWViewModel();
            if (openProjectInfo != null)
            {
                // The context can be absent on some paths, so it is created on demand here.
                PnIdModelerContext context = PnIdModelerContext.getPnIDModelerContext(doc.GetHashCode());
                if (context == null)
                    context = PnIdModelerContext.createPnIDModelerContext(doc.GetHashCode());
                ((ModelingViewModel)PnIDModeler.ClientApp.ModelerViewModel).SelectedProject = openProjectInfo;
                context.SelectedProject = openProjectInfo;
                DockableMainWindow.DockableMainPage.DataContext = PnIDModeler.ClientApp.ModelerViewModel;
                // A user open jumps to page 3 and starts a full syncer. An automatic open
                // (document opened, or changed by an association mismatch) only starts a fetcher.
                if (bUserOpen)
                {
                    if (PnIDModeler.ClientApp.ModelerViewModel != null)
                    {
                        PnIDModeler.ClientApp.ModelerViewModel.SetCurrentPageByIndex(3);
                    }
                    PnIdProjectSyncer.startSyncer(doc);
                }
                else
                    PnIdProjectFetcher.startFetcher(doc);
                // A user open shows a hidden window. A visible window is refreshed on either kind
                // of open. An automatic open with a hidden window leaves it hidden.
                bool bShowWindow = DockableWindowUtils.IsDockableWindowVisible(s_UIApplication);
                if (bUserOpen && !bShowWindow)
                {
                    DockableWindowUtils.ShowDockableWindow(s_UIApplication);
                }
                else if (bShowWindow)
                    PnIDModeler.ClientApp.InvalidateView();
            }
            else
            {
                // Page index 2 is the one shown whenever no project is available, matching
                // ReloadViewer and DocumentClosing.
                PnIDModeler.ClientApp.ModelerViewModel.SetCurrentPageByIndex(2);
                DockableMainWindow.DockableMainPage.DataContext = PnIDModeler.ClientApp.ModelerViewModel;
            }

            return openProjectInfo;
        }

        /// <summary>
        /// Prompts only when not logged in or the session has expired. Returns Cancelled if that
        /// prompt fails, otherwise Succeeded, including when already logged in.
        /// </summary>
        public static Autodesk.Revit.UI.Result loginServer()
        {
            var adWebServicesBase = Autodesk.Revit.AdWebServicesBase.GetInstance();
            var adWebServicesBaseUI = Autodesk.Revit.AdWebServicesBaseUI.GetInstance();
            if (adWebServicesBase.IsLoggedIn() == false || adWebServicesBase.IsLoginExpired())
            {
                if (adWebServicesBaseUI.Login() == false)
                    return Autodesk.Revit.UI.Result.Cancelled;
            }
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Offers the settings item in the transfer-standards dialog only for a non-family target.
        /// The source must have a settings DataStorage and at least one system, object or property
        /// mapping entry. In every other case no external item is set.
        /// </summary>
        public static void application_TransferringSettings(object sender, TransferringProjectStandardsEventArgs e)
        {

            Document doc = e.TargetDocument;
            if (doc == null)
                return;
            if (doc.IsFamilyDocument == true)
                return;

            Document docSource = e.SourceDocument;

            if (docSource == null)
                return;
            Schema schema = PnIDDataStorageUtils.GetPnIdSettingsSchema();
            if (schema == null)
                return;


            DataStorage data = PnIDDataStorageUtils.LookupDataStorage(docSource, schema);

            if (data == null)
                return; 

            // Any single non-empty mapping set is enough. The checks don't short-circuit, so all
            // five queries run: system, pipe, pipe accessory, mechanical and property.
            bool haveData = false;

            if (SettingsDialogViewModel.getSystemMappingData(docSource).Count > 0)
                haveData = true;


            if (SettingsDialogViewModel.getObjectMappingData(docSource, TabbedObjectMappingViewModel.MappingType.ePipe).Count > 0)
                haveData = true;
            if (SettingsDialogViewModel.getObjectMappingData(docSource, TabbedObjectMappingViewModel.MappingType.ePipeAccessory).Count > 0)
                haveData = true;
            if (SettingsDialogViewModel.getObjectMappingData(docSource, TabbedObjectMappingViewModel.MappingType.eMechanical).Count > 0)
                haveData = true;


            if (SettingsDialogViewModel.getPropertyMappingData(docSource).Count > 0)
                haveData = true;

            if (haveData == false)
                return;


            // Built once and kept in a static field, so TransferSettings can match the user's
            // selection against the same entry later.
            if (s_transferItems == null)
            {
                s_transferItems = new Dictionary<Guid, string>();
                // The fixed Guid is the item's key in the dialog and the resource string is its
                // display name; both must match for the transfer to run.
                s_transferItems.Add(new Guid("{08259E9F-24E2-4F18-842D-394408E7D8A7}"), ResourceMain.PnIdSettings);
            }

            e.SetExternalItems(s_transferItems);
        }

        /// <summary>
        /// Runs after the standards transfer. It proceeds only if a selected item equals an entry
        /// of s_transferItems, then hands the source and target documents to the transfer handler
        /// and raises its event.
        /// </summary>
        public static void application_TransferSettings(object sender, TransferredProjectStandardsEventArgs e)
        {
            Document doc = e.TargetDocument;
            if (doc == null)
                return;
            if (doc.IsFamilyDocument == true)
                return;

            IDictionary<Guid, string> transferredItems = e.GetSelectedExternalItems();

            if (transferredItems == null)
                return;

            if (transferredItems.Count < 1)
                return;

            bool bTransfer = false;
            foreach (var item in transferredItems)
            {
                // Contains on the dictionary compares key and value together. s_transferItems is
                // null if the item was never offered in this session, and then nothing transfers.
                if (s_transferItems != null && s_transferItems.Contains(item))
                {
                    bTransfer = true;
                    break;
                }
            }

            if(bTransfer == false)
                return;

            Document docSource = e.SourceDocument;
            if (docSource == null)
                return;

            var pnpCatalogs = SettingsDialogViewModel.getObjectMappingData(docSource, TabbedObjectMappingViewModel.MappingType.ePipeAccessory);

            RevitModelingHost.ViewModels.TransferPnIDSettingsEventHandler.Instance.setDocuments(docSource, doc);
            RevitModelingHost.ViewModels.TransferPnIDSettingsEventHandler.s_transferEvent.Raise();
        }

        /// <summary>
        /// On every idle cycle, for an active non-family document that has a context, the
        /// instance-mapping cache of that document is invalidated. Documents without a context cost
        /// only the lookups.
        /// </summary>
        public static void application_OnIdling(object sender, IdlingEventArgs e)
        {
            if (s_UIApplication == null)
                s_UIApplication = sender as UIApplication;
            if (s_UIApplication == null || s_UIApplication.ActiveUIDocument == null || s_UIApplication.ActiveUIDocument.Document == null)
                return;
            if (s_UIApplication.ActiveUIDocument.Document.IsFamilyDocument == true)
                return;
            PnIdModelerContext context = PnIdModelerContext.getPnIDModelerContext(s_UIApplication.ActiveUIDocument.Document.GetHashCode());
            if (context == null)
                return;

            DocumentInstancemappingData.inValidateCache(s_UIApplication.ActiveUIDocument.Document);
        }

        /// <summary>
        /// Teardown order: unregister the document, stop sync and fetch, drop the context, switch
        /// the page to index 2, and refresh a visible window.
        /// </summary>
        public static void application_DocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            Document document = e.Document;
            if (document == null)
            {
                return;
            }

            if (document.IsFamilyDocument == true)
                return;


            // Remove on a missing key returns false without throwing, so closing an unregistered
            // document is harmless here.
            s_allDocuments.Remove(document.GetHashCode());

            PnIdProjectSyncer.stopSync(document);
            PnIdProjectFetcher.stopFetch(document);
            RemovePnIDModelerContext(document);
            if (PnIDModeler.ClientApp.ModelerViewModel != null)
                PnIDModeler.ClientApp.ModelerViewModel.SetCurrentPageByIndex(2);
            
            if(DockableWindowUtils.IsDockableWindowVisible(s_UIApplication))
                PnIDModeler.ClientApp.InvalidateView();
        }

        /// <summary>
        /// Document whose view was last activated; ViewActivated compares against it to detect a
        /// switch between documents.
        /// </summary>
        private static Document m_docOfLastView = null;

        /// <summary>
        /// Clears the remembered document only when no UI document remains active. The next
        /// activation of any document then counts as a switch and rebuilds the viewer.
        /// </summary>
        public static void application_DocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            if (s_UIApplication == null || s_UIApplication.ActiveUIDocument == null)
                m_docOfLastView = null;
        }


        /// <summary>
        /// Filled by TransferringSettings and read by TransferSettings; null until the first offer.
        /// </summary>
        public static IDictionary<Guid, string> s_transferItems = null;
    
        /// <summary>
        /// Hash code to project id, recorded before each synchronization with central.
        /// </summary>
        private static Dictionary<int, String> s_associatedPnIdProject = new Dictionary<int, string>();

        /// <summary>
        /// While a project sync for this document is still running, the user is warned and
        /// synchronization with central is cancelled. Otherwise the currently stored project id is
        /// recorded under the document's hash code.
        /// </summary>
        public static void application_DocumentSyncingWithCenter(object sender, DocumentSynchronizingWithCentralEventArgs e)
        {
            Document document = e.Document;
            if (document == null)
                return;
            if (PnIdProjectSyncer.isSyncing(document))
            {
                TaskDialog td = new TaskDialog(ResourceMain.PnIDModeler)
                {
                    MainInstruction = "Revit is loading P&ID project, please try syncing with center after loading finished",
                    MainIcon = TaskDialogIcon.TaskDialogIconWarning,
                    TitleAutoPrefix = false
                };
                td.Show();
                e.Cancel();
                return;
            } 
            String oldPnIdProjectId = PnIDDataStorageUtils.GetAssociatedProjectIdData(document);
            s_associatedPnIdProject[document.GetHashCode()] = oldPnIdProjectId;
        }

        public static void application_DocumentSyncedWithCenter(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {

        }

        /// <summary>
        /// Keeps part mapping status consistent with model edits; documents without a context are
        /// ignored. A stored project id that differs from the context's selected project rebuilds
        /// the context and reopens automatically. A change to the settings storage clears status
        /// for every part of the selected project. Otherwise status is cleared for parts tied to
        /// added, modified or deleted elements and to touched instance-mapping storages, with
        /// separate undo/redo and commit paths.
        /// </summary>
        public static void application_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            Document document = e.GetDocument();
            if (document == null)
                return;
            var context = PnIdModelerContext.getPnIDModelerContext(document.GetHashCode());
            if (context == null)
                return;
            // Family documents only update the browser state; mapping work is done only for
            // project documents.
            if (document.IsFamilyDocument == true)
            {
                DockableWindowUtils.EnableOrDisableBrowser(document);
                return;
            }
            DocumentInstancemappingData docData = new DocumentInstancemappingData(document);
            PnIdMappingHelper mapHelper = new PnIdMappingHelper(document, docData);
            ICollection<ElementId> addedElemIds = e.GetAddedElementIds();
            ICollection<ElementId> modifiedElemIds = e.GetModifiedElementIds();
            ICollection<ElementId> deletedElemIds = e.GetDeletedElementIds();
            UndoOperation undoOP = e.Operation;
            String oldPnIdProjectId = PnIDDataStorageUtils.GetAssociatedProjectIdData(document);
            // A null stored id becomes empty, so it compares equal to the empty id of a context
            // with no selected project.
            oldPnIdProjectId = (oldPnIdProjectId == null) ? "" : oldPnIdProjectId;
            String activePnIdProjectId = context != null && context.SelectedProject != null ? context.SelectedProject.Id : "";
            if (oldPnIdProjectId != activePnIdProjectId)
            {
                PnIdModelerContext.removePnIDModelerContext(document.GetHashCode());
                PnIdModelerContext.createPnIDModelerContext(document.GetHashCode());
                openAssociatedPnIdProject(document, false);

                PnIDModeler.ClientApp.InvalidateView();
                return;
            }

            DockableWindowUtils.EnableOrDisableBrowser(document);

            Schema schema = PnIDDataStorageUtils.GetPnIdSettingsSchema();
            if (schema == null)
                return;

            DataStorage data = PnIDDataStorageUtils.LookupDataStorage(document, schema);
            if (data != null)
            {
                // Any add, modify or delete of the settings storage invalidates mapping status for
                // all parts. The method stops here without looking at instance mappings.
                if (addedElemIds.Contains(data.Id) || modifiedElemIds.Contains(data.Id) || deletedElemIds.Contains(data.Id))
                {
                    var allParts = context.SelectedProject != null ? context.getAllPartsByProject(PnIDKey.NewProjectIdKey(context.SelectedProject.Id)) : null;
                    if (allParts != null)
                    {
                        foreach (var part in allParts)
                        {
                            part.clearMappingStatus();
                        }
                    }
                    PnIDModeler.ClientApp.InvalidateView();
                    return;
                }
            }

            // Workshared documents start with the flag set, so deletions are processed even when
            // no instance-mapping storage was touched in this change.
            bool bHaveInstanceMapping = document.IsWorkshared; // if not have mapping info, also should check

            // Collects the instance-mapping storages hit by this change in any way; each match
            // also sets the flag.
            List<ElementId> instList = new List<ElementId>(PnIDDataStorageUtils.getAllInstanceMappingDataStorages(document).Values);
            ICollection<ElementId> affectMappingStorageIds = new List<ElementId>();
            foreach (var id in instList)
            {
                if(addedElemIds.Contains(id) || modifiedElemIds.Contains(id) || deletedElemIds.Contains(id))
                {
                    affectMappingStorageIds.Add(id);
                    bHaveInstanceMapping = true;
                } 
            }



            // Undo/redo path. When only storages were modified, status is cleared from those
            // storages alone. Otherwise deletions update mapping data and clear status by storage,
            // additions update mapping data and clear by element, and modifications clear by
            // element.
            if (undoOP != UndoOperation.TransactionCommitted)
            {
                if (deletedElemIds.Count == 0 && addedElemIds.Count == 0 && affectMappingStorageIds.Count >0) // when redo delete, need clear status cause the one time undo has been using to clear status
                {
                    mapHelper.clearPartsStatusByDataStorage(document, affectMappingStorageIds);
                }
                else
                {
                    if (deletedElemIds.Count > 0 && bHaveInstanceMapping)
                    {
                        docData.updateMappingDataFromDeletedIds(deletedElemIds);
                        mapHelper.clearPartsStatusByDataStorage(document, affectMappingStorageIds);
                    }

                    if (addedElemIds.Count > 0)
                    {
                        docData.updateMappingDataFromAddIds(addedElemIds);
                        mapHelper.clearPartsStatus(document, addedElemIds);
                    }

                    if (modifiedElemIds.Count > 0)
                    {
                        mapHelper.clearPartsStatus(document, modifiedElemIds);
                    }

                }
                PnIDModeler.ClientApp.InvalidateView();
                return;
            }
            // Normal commit path: mapping data itself is not updated here, only the parts' status
            // is cleared.
            if (undoOP == UndoOperation.TransactionCommitted)
            {
                if (addedElemIds.Count > 0)
                {
                    mapHelper.clearPartsStatus(document, addedElemIds);
                }
                if (deletedElemIds.Count > 0 && bHaveInstanceMapping)
                {
                    mapHelper.clearPartsStatusByDataStorage(document, affectMappingStorageIds);
                }

                // A modified piping system spreads to every element in its PipingNetwork, and the
                // list is deduplicated. Example: modified {S, P1} where system S's network is {P1,
                // P2, P3} gives {S, P1, P2, P3}.
                if (modifiedElemIds.Count > 0)
                {
                    ICollection<ElementId> affectedIds = new List<ElementId>();
                    foreach (var id in modifiedElemIds)
                    {
                        if (! affectedIds.Contains(id))
                            affectedIds.Add(id);
                        Element elem = document.GetElement(id);
                        if (elem == null)
                            continue;
                        if (elem.Category == null)
                            continue;
                        if (elem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipingSystem) // affect all pipe runs in the system
                        {
                            var pipingsystem = elem as PipingSystem;
                            if(pipingsystem != null)
                            {
                                foreach (Element ele in pipingsystem.PipingNetwork)
                                {
                                    if (!affectedIds.Contains(ele.Id))
                                        affectedIds.Add(ele.Id);
                                }
                            }
                        }
                    }
                    mapHelper.clearPartsStatus(document, affectedIds);
                }

                PnIDModeler.ClientApp.InvalidateView();
            }
        }

        /// <summary>
        /// Null when no UI application has been captured yet or no document is active.
        /// </summary>
        public static Document getActiveDocument()
        {
            if (s_UIApplication == null || s_UIApplication.ActiveUIDocument == null)
                return null;
            return s_UIApplication.ActiveUIDocument.Document;
        }

        /// <summary>
        /// Rebuilds the view model for doc and picks a page. It is 2 with no context or project and
        /// 3 while a sync runs. Otherwise it is 1 if a drawing is selected (else 0), and on a
        /// viewer page the panel is 1 if a line is selected (else 0). Exceptions are swallowed.
        /// </summary>
        private static void ReloadViewer(Document doc)
        {
            try
            {
                PnIDModeler.ClientApp.ModelerViewModel = new ESWViewModel();
                PnIdModelerContext context = GlobalInfo.GetPnIDModelerContext(doc);
                if (context == null || context.SelectedProject == null)
                {
                    PnIDModeler.ClientApp.ModelerViewModel.SetCurrentPageByIndex(2);
                    DockableMainWindow.DockableMainPage.DataContext = PnIDModeler.ClientApp.ModelerViewModel;
                }
                else if (PnIdProjectSyncer.isSyncing(doc))
                {
                    PnIDModeler.ClientApp.ModelerViewModel.SetCurrentPageByIndex(3);
                    DockableMainWindow.DockableMainPage.DataContext = PnIDModeler.ClientApp.ModelerViewModel;
                }
                else
                {
                    int pageIndex = (context == null || context.SelectedDrawing == null) ? 0 : 1;
                    int panelIndex = (context == null || context.SelectedLineInfo == null) ? 0 : 1;
                    PnIDModeler.ClientApp.ModelerViewModel.SetCurrentPageByIndex(pageIndex);

                    ViewerPanelViewModel viewerModel = PnIDModeler.ClientApp.ModelerViewModel.CurrentPage as ViewerPanelViewModel;
                    if (viewerModel != null)
                    {
                        viewerModel.SetCurrentPanelByIndex(panelIndex);
                    }
                    DockableMainWindow.DockableMainPage.DataContext = PnIDModeler.ClientApp.ModelerViewModel;
                }

                if (DockableWindowUtils.IsDockableWindowVisible(s_UIApplication))
                    PnIDModeler.ClientApp.InvalidateView();

            }
            catch (Exception)
            { }
            
        }

        /// <summary>
        /// Skips linked documents and hides the window for family documents. On a switch to a
        /// different document than last time, selections in the previous document's context are
        /// dropped and the page is unbound. The viewer is then rebuilt, and a visible window is
        /// refreshed even if an exception occurred.
        /// </summary>
        public static void Application_ViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
        {
            if (s_UIApplication == null)
                s_UIApplication = sender as UIApplication;

            if (e.Document.IsLinked == true)
                return;

            if (e.Document.IsFamilyDocument == true)
            {
                DockableWindowUtils.HideDockableWindow(s_UIApplication);
                return;
            }

            DockableWindowUtils.EnableOrDisableBrowser(e.Document);
            // m_docOfLastView is null at first, so the first activation always reloads; further
            // views of the same document only update the browser state.
            if (!e.Document.Equals(m_docOfLastView))
            {
                try
                {
                    PnIdModelerContext context = GetPnIDModelerContext(m_docOfLastView);
                    if ( context != null && PnIDModeler.ClientApp.ModelerViewModel != null)
                    {
                        // On the drawing selection page, drawing, line and part selections are
                        // cleared. In the viewer, a line-selection panel clears line and part, and
                        // any other panel clears only the part.
                        if (PnIDModeler.ClientApp.ModelerViewModel.CurrentPage is DrawingSelectionViewModel)
                        {
                            if(context.SelectedDrawing != null)
                                context.SelectedDrawing = null;
                            if (context.SelectedLineInfo != null)
                                context.SelectedLineInfo = null;

                            if (context.SelectedPart != null)
                                context.SelectedPart = null;
                        }
                        else
                        {
                            ViewerPanelViewModel viewerModel = PnIDModeler.ClientApp.ModelerViewModel.CurrentPage as ViewerPanelViewModel;
                            if (viewerModel != null)
                            {
                                if (viewerModel.CurrentPanel is LineSelectionViewModel)
                                {
                                    context.SelectedLineInfo = null;
                                    context.SelectedPart = null;
                                }
                                else
                                {
                                    context.SelectedPart = null;
                                }
                            }
                        }

                    }

                    // Recorded before reloading, so a reload that throws still counts this
                    // document as the last one seen.
                    m_docOfLastView = e.Document;

                    DockableMainWindow.DockableMainPage.DataContext = null;

                    ReloadViewer(e.Document);

                    if (DockableWindowUtils.IsDockableWindowVisible(s_UIApplication))
                        PnIDModeler.ClientApp.InvalidateView();
                    
                }
                catch (Exception)
                {
                    if (DockableWindowUtils.IsDockableWindowVisible(s_UIApplication))
                        PnIDModeler.ClientApp.InvalidateView();
                }


                
            }
        }
    }
}
