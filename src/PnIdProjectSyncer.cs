/*
 * Decides whether a document's stored P&ID sync status still matches the cloud project. When it
 * does not, it downloads the project's line groups and their end parts on a background worker.
 * startSyncer registers one syncer per document hash and starts it. DoWork records whether the
 * document is current; if it is not, DoWork resets the context and collects two id sets. On
 * completion the syncer switches the modeler page, raises a model change event with those sets
 * when it still owns its entry, and starts a PnIdProjectFetcher to load the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.P360.Data;
using MC3DotNetWrapper;
using Newtonsoft.Json;
using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using PnIDModeler.Web;
using RevitModelingHost.RevitHelpers;
using System.ComponentModel;
using System.Windows;

namespace RevitModelingHost
{
    class PnIdProjectSyncer
    {
        /// <summary>
        /// Keyed by Document.GetHashCode(). Starting again for the same hash replaces the entry;
        /// the older syncer then finds, when it completes, that it no longer owns the entry.
        /// </summary>
        private static Dictionary<int, PnIdProjectSyncer> s_PnIdProjectSyncers = new Dictionary<int,PnIdProjectSyncer>();
        
        private readonly BackgroundWorker ProjectSyncWorker = new BackgroundWorker();

        private int DocHash;
        private int Progress;

        // for caching so we can parse after download completed
        private HashSet<string> AllLineIds { get; set; }
        /// <summary>
        /// Ids of the parts connected at line ends, gathered together with AllLineIds from the same
        /// response.
        /// </summary>
        private HashSet<string> AllLineEndIds { get; set; }

        /// <summary>
        /// Written in DoWork and read in the completion handler, which BackgroundWorker runs only
        /// after DoWork has returned.
        /// </summary>
        private bool IsSyncedWithHead;
        
        public static void startSyncer(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) return;
            PnIdProjectSyncer pnIdProjectSyncer = new PnIdProjectSyncer(doc);
            s_PnIdProjectSyncers[doc.GetHashCode()] = pnIdProjectSyncer;
            pnIdProjectSyncer.start();
        }

        public static bool isSyncing(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) return false;
            return isSyncing(doc.GetHashCode());
        }
        
        public static bool isSyncing(int docHash)
        {
            return s_PnIdProjectSyncers.ContainsKey(docHash);
        }

        /// <summary>
        /// This only requests cancellation. Because the entry is removed here, the completion
        /// handler of this syncer sees bOwnEntry as false and raises no model change event.
        /// </summary>
        public static void stopSync(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) return;
            if (!s_PnIdProjectSyncers.ContainsKey(doc.GetHashCode())) return;
            s_PnIdProjectSyncers[doc.GetHashCode()].cancel();
            s_PnIdProjectSyncers.Remove(doc.GetHashCode());
        }

        public static void removeSyncer(int docHash)
        {
            if (s_PnIdProjectSyncers.ContainsKey(docHash))
            {
                s_PnIdProjectSyncers.Remove(docHash);
            }
        }

        private PnIdProjectSyncer(Autodesk.Revit.DB.Document doc)
        {
            DocHash = doc.GetHashCode();
            ProjectSyncWorker.WorkerReportsProgress = true;
            ProjectSyncWorker.WorkerSupportsCancellation = true;
            ProjectSyncWorker.DoWork += 
                new DoWorkEventHandler(ProjectSync_DoWork);
            ProjectSyncWorker.RunWorkerCompleted += 
                new RunWorkerCompletedEventHandler(ProjectSync_RunWorkerCompleted);
            ProjectSyncWorker.ProgressChanged +=
                new ProgressChangedEventHandler(ProjectSync_ProgressChanged);
        }


        #region Project Sync Worker
        /// <summary>
        /// The capped value is pushed to the sync page only while that page is the current one;
        /// otherwise it is just stored.
        /// </summary>
        private void ProjectSync_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Progress = Math.Min(e.ProgressPercentage, 100);
            if (ClientApp.ModelerViewModel != null)
            {
                PnIdProjectSyncViewModel page = ClientApp.ModelerViewModel.CurrentPage as PnIdProjectSyncViewModel;
                if (page != null)
                {
                    page.SyncProgress = Progress;
                }
            }
        }

        /// <summary>
        /// Compare the Document PnIDDataStorage sequence number with our current data cache sequence number
        /// </summary>
        private void ProjectSync_DoWork(object sender, DoWorkEventArgs e)
        {
            if (ProjectSyncWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // Progress moves in fixed steps: 5 at the start, 20 after the check, 30 before the
            // request and 90 after parsing.
            ProjectSyncWorker.ReportProgress(5);

            // When the document is already current the worker stops here, with no reset, no
            // download and no telemetry.
            IsSyncedWithHead = isSyncedWithHead();
            if (IsSyncedWithHead)
                return;
            ProjectSyncWorker.ReportProgress(20);

            PnIdModelerContext context = PnIdModelerContext.getPnIDModelerContext(DocHash);
            if (context == null)
                return;

            // reset is reached only when the check found the document out of date or could not
            // complete.
            context.reset();

            mgMLState _mgMLState = new mgMLState(PnIDWaypoint.state_Generic);
            // The 's' format gives the sortable pattern yyyy-MM-ddTHH:mm:ss, taken here in UTC.
            mgMLAttribute _mgMLAttributeStart = new mgMLAttribute(PnIDWaypoint.att_downloadPnidDataStartTS,
                DateTime.UtcNow.GetDateTimeFormats('s')[0]);
            _mgMLState.AddAttribute(_mgMLAttributeStart);

            PnIDKey pnidKey = PnIDKey.NewProjectIdKey(context.SelectedProject.Id, null);

            if (ProjectSyncWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            ProjectSyncWorker.ReportProgress(30);

            // If the response is not of the expected type, the id sets stay null and the
            // completion handler skips the model change event. An exception from the request or
            // from JSON parsing reaches the completion handler as e.Error.
            GetAllLineGroupsAndEndPartsResponse response = new GetAllLineGroupsAndEndPartsRequest(pnidKey.ProjectId).GetResponse() as GetAllLineGroupsAndEndPartsResponse;
            if (response != null)
            {
                string sResult = response.JsonResult;
                // Both sets are built only when a response arrives. Otherwise they stay null and
                // completion pushes no model change.
                AllLineIds = new HashSet<string>();
                AllLineEndIds = new HashSet<string>();
                // Each end item may name a connected part and a pipe line group. The sets drop
                // duplicates, so three end items on one group add that group's id only once.
                foreach (LineEndItem ei in JsonConvert.DeserializeObject<IList<LineEndItem>>(sResult))
                {
                    if (ei.Properties["ConnectedPart"].HasValue)
                    {
                        AllLineEndIds.Add(ei.Properties["ConnectedPart"].ToString());
                    }
                    if (ei.Properties["PipeLineGroup"].HasValue)
                    {
                        AllLineIds.Add(ei.Properties["PipeLineGroup"].ToString());
                    }
                }
            }
            ProjectSyncWorker.ReportProgress(90);

            mgMLAttribute _mgMLAttributeEnd = new mgMLAttribute(PnIDWaypoint.att_downloadPnidDataEndTS,
                DateTime.UtcNow.GetDateTimeFormats('s')[0]);
            _mgMLState.AddAttribute(_mgMLAttributeEnd);
            PnIDWaypoint.collectADPData(_mgMLState);
        }

        /// <summary>
        /// Returns true only when the cloud item list and the document's stored status have the
        /// same count and every cloud item id is stored with an equal sequence. For example, cloud
        /// A:5, B:3 against stored A:5, B:2 gives false. A missing context, document, item list or
        /// status also gives false. As a side effect, context.ProjectInfos is replaced with the
        /// fresh cloud list.
        /// </summary>
        private bool isSyncedWithHead()
        {
            // on some UI events, we may need to refresh data from cloud
            PnIdModelerContext context = PnIdModelerContext.getPnIDModelerContext(DocHash);
            if (context == null) return false;
            Autodesk.Revit.DB.Document doc = GlobalInfo.getDocument(DocHash);
            if (doc == null) return false;
            context.ProjectInfos = CloudDocumentService.GetPlantItemInfo(context.SelectedProject.Id);
            if (context.ProjectInfos == null)
                return false;

            Dictionary<string, long> dict = PnIDDataStorageUtils.getSyncStatus(doc);

            if (dict == null)
                return false;

            if (context.ProjectInfos.Count != dict.Count)
                return false;

            foreach (ProjectItemInfo pii in context.ProjectInfos)
            {
                if (!dict.ContainsKey(pii.Id)) return false;
                if (dict[pii.Id] != pii.Sequence) return false;
            }
            return true;
        }

        private void ProjectSync_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Returns before touching the table when the context is gone.
            if (PnIdModelerContext.getPnIDModelerContext(DocHash) == null)
                return;

            // False once the sync was stopped or a syncer started since for the same document.
            bool bOwnEntry = PnIdProjectSyncer.isSyncing(DocHash) && s_PnIdProjectSyncers[DocHash] == this;

            if (e.Error != null)
            {
                mgMLState _mgMLState = new mgMLState(PnIDWaypoint.state_Generic);
                mgMLAttribute _mgMLAttributeError = new mgMLAttribute(PnIDWaypoint.att_downloadPnidError, "Download pnid error occurred");
                _mgMLState.AddAttribute(_mgMLAttributeError);
                PnIDWaypoint.collectADPData(_mgMLState);
                ClientApp.HostApp.ReportError(
                    RevitModelingHost.Resources.ResourceMain.ErrorHappendOnConnectingServer_Instruction,
                    RevitModelingHost.Resources.ResourceMain.ErrorHappendOnConnectingServer_Content);
                if (ClientApp.ModelerViewModel != null)
                {
                    // Page index 2 is shown on both error and cancellation. Index 0 is shown when
                    // the document was already current.
                    ClientApp.ModelerViewModel.SetCurrentPageByIndex(2);
                }
            }
            else if (e.Cancelled)
            {
                // The user cancelled out of this
                if (ClientApp.ModelerViewModel != null)
                {
                    ClientApp.ModelerViewModel.SetCurrentPageByIndex(2);
                }
            }
            else
            {
                // On success a fetcher is started whether or not the document was current.
                // startFetcher does nothing if the document can no longer be found.
                if (IsSyncedWithHead)
                {
                    if (ClientApp.ModelerViewModel != null)
                    {
                        ClientApp.ModelerViewModel.SetCurrentPageByIndex(0);
                    }
                }
                else if (bOwnEntry && AllLineIds != null)
                {
                    // push model change event
                    SyncPnIDProjectEventHandler.raiseNewEvent(DocHash, AllLineIds, AllLineEndIds);
                }
                // more to load in background
                PnIdProjectFetcher.startFetcher(GlobalInfo.getDocument(DocHash));
            }
            // Removes only this syncer's own entry and leaves any entry registered by a newer
            // syncer.
            if (bOwnEntry)
                removeSyncer(DocHash);
        }

        public void start()
        {
            ProjectSyncWorker.RunWorkerAsync();
        }

        public void cancel()
        {
            ProjectSyncWorker.CancelAsync();
        }

        #endregion
    }
}
