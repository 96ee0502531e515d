/*
 * Loads P&ID project data into a document's modeler caches on a background worker, with one
 * fetcher per open Revit document keyed by the document's hash code. startFetcher registers the
 * new fetcher in a static table and starts it. The worker walks the drawings, then each drawing's
 * line groups, creating any missing drawing, line and part list caches; it also refreshes the
 * substitution file and sends counts as telemetry. On completion it reports an error or refreshes
 * the progress shown by the line selection panel, then removes its own table entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.ProcessPower.P360.Data;
using MC3DotNetWrapper;
using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using RevitModelingHost.RevitHelpers;
using System.ComponentModel;

namespace RevitModelingHost
{
    /// <summary>
    /// currently we only try to update the cache when we think it's stale
    /// however, P&ID can enable event firing to the web server
    /// in that case, ideally, we may need to refresh data on model changed event
    /// </summary>
    class PnIdProjectFetcher
    {
        /// <summary>
        /// Keyed by Document.GetHashCode(). A new fetcher for the same hash replaces the entry
        /// without cancelling the fetcher that is already running.
        /// </summary>
        private static Dictionary<int, PnIdProjectFetcher> s_PnIdProjectFetchers = new Dictionary<int, PnIdProjectFetcher>();

        private readonly BackgroundWorker ProjectFetchWorker = new BackgroundWorker();

        /// <summary>
        /// Only the hash is kept. The context and the document are looked up by it at each use, so
        /// a closed document shows up as a null lookup.
        /// </summary>
        private int DocHash;
        /// <summary>
        /// Set from ProgressChanged and capped at 100.
        /// </summary>
        private int Progress;

        public static void startFetcher(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) return;
            PnIdProjectFetcher pnIdProjectFetcher = new PnIdProjectFetcher(doc);
            // The fetcher is registered before it starts, so isFetching is already true while the
            // worker runs.
            s_PnIdProjectFetchers[doc.GetHashCode()] = pnIdProjectFetcher;
            pnIdProjectFetcher.start();
        }

        public static bool isFetching(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) return false;
            return isFetching(doc.GetHashCode());
        }

        public static bool isFetching(int docHash)
        {
            return s_PnIdProjectFetchers.ContainsKey(docHash);
        }

        /// <summary>
        /// This only requests cancellation; the worker stops at its next CancellationPending check.
        /// Because the entry is removed here, the completion handler of this fetcher finds no entry
        /// of its own to remove.
        /// </summary>
        public static void stopFetch(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null) return;
            if (!s_PnIdProjectFetchers.ContainsKey(doc.GetHashCode())) return;
            s_PnIdProjectFetchers[doc.GetHashCode()].cancel();
            s_PnIdProjectFetchers.Remove(doc.GetHashCode());
        }

        public static void removeFetcher(int docHash)
        {
            if (s_PnIdProjectFetchers.ContainsKey(docHash))
            {
                s_PnIdProjectFetchers.Remove(docHash);
            }
        }

        /// <summary>
        /// Handlers are wired once here. Each fetcher is created and started once by startFetcher.
        /// </summary>
        private PnIdProjectFetcher(Autodesk.Revit.DB.Document doc)
        {
            DocHash = doc.GetHashCode();
            ProjectFetchWorker.WorkerReportsProgress = true;
            ProjectFetchWorker.WorkerSupportsCancellation = true;
            ProjectFetchWorker.DoWork +=
                new DoWorkEventHandler(ProjectFetch_DoWork);
            ProjectFetchWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(ProjectFetch_RunWorkerCompleted);
            ProjectFetchWorker.ProgressChanged +=
                new ProgressChangedEventHandler(ProjectFetch_ProgressChanged);
        }


        #region Project Fetch Worker
        private void ProjectFetch_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Progress = Math.Min(e.ProgressPercentage, 100);
        }


        /// <summary>
        /// download substitution file while downloading the palettes
        /// </summary>
        private void downloadSubstitutionPalettes(PnIdModelerContext pmc)
        {
            // Looks up the symbol file item in the selected project. When no item is found,
            // nothing is downloaded.
            ProjectItemInfo pii = PnIDModeler.CloudDocumentService.GetProjectItem(
                pmc.SelectedProject.Id, PnIDModeler.CloudDocumentService.FILEITEM,
                PnIDModeler.CloudDocumentService.SYMBOLFILENAME);
            if (pii != null)
            {
                PnIDModeler.CloudDocumentService.DownloadPlantItem(pmc.SelectedProject, pii,
                    PnIDModeler.Utils.getSubstitutionFileName(pmc.SelectedProject.Id), true, true);
            }
        }

        /// <summary>
        /// Runs on a worker thread. Cancellation is checked before each phase, per drawing and per
        /// line group. Setting e.Cancel sends the completion handler down the cancelled path, and
        /// an exception thrown here reaches it as e.Error.
        /// </summary>
        private void ProjectFetch_DoWork(object sender, DoWorkEventArgs e)
        {
            if (ProjectFetchWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            // Returns without doing any work if the document's context is gone, for example after
            // the document was closed.
            PnIdModelerContext pmc = PnIdModelerContext.getPnIDModelerContext(DocHash);
            if (pmc == null) return;

            bool localSuccess = false;
            // If a substitution file is already on disk, the work goes on with it and the download
            // is put off until the end of this run. Otherwise the file is fetched before the
            // caches are built.
            if (File.Exists(PnIDModeler.Utils.getSubstitutionFileName(pmc.SelectedProject.Id)))
            {
                localSuccess = true;
            }
            else
            {
                downloadSubstitutionPalettes(pmc);
            }

            PnIDKey pk = PnIDKey.NewProjectIdKey(pmc.SelectedProject.Id, null); 
            if (ProjectFetchWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            // Each level is read from the cache first and created only when it is missing, so a
            // second run over a filled cache creates nothing new. Keys narrow from project to
            // drawing to line group.
            ObservableCollection<DrawingInfoViewModel> drawingInfoList = pmc.getDrawingInfoList(pk);
            if (drawingInfoList == null)
            {
                drawingInfoList = pmc.createDrawingInfoListCache(pk);
            }

            int drawingCount = drawingInfoList.Count;
            int drawingIdx = 0;
            int lineCount = 0;
            bool createPart = false;
            foreach (DrawingInfoViewModel dvm in drawingInfoList)
            {
                ProjectFetchWorker.ReportProgress((drawingIdx * 100) / drawingCount);
                if (ProjectFetchWorker.CancellationPending)
                {
                    e.Cancel = true; 
                    return;
                }

                // Drawing-level key: the same project, this drawing, and no line group.
                PnIDKey lpk = new PnIDKey(pk.ProjectId, dvm.DrawingId, null, null, null);
                ObservableCollection<LineInfoViewModel> lineInfoList = pmc.getLineInfoList(lpk);
                if (lineInfoList == null)
                {
                    lineInfoList = pmc.createLineInfoListCache(lpk);
                }

                foreach (LineInfoViewModel lvm in lineInfoList)
                {
                    lineCount++;
                    if (ProjectFetchWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    PnIDKey ppk = new PnIDKey(pk.ProjectId, dvm.DrawingId, lvm.LineId, null, null);
                    if (pmc.getInlinePartList(ppk) == null)
                    {
                        // createPart records that at least one part list was newly built during
                        // this run.
                        pmc.createPartListCache(ppk);
                        createPart = true;
                    }
                }
            }

            // Skipped when every line group already had a cached part list. The instance mapping
            // storage is therefore updated only after new parts have been loaded.
            if (createPart)
            {
                // requires part and drawing/line set completed
                ClientApp.HostApp.UpdateInstanceMappingStorage(DocHash);
            }


            // These are counted only from a completed project part list. While that list is
            // unavailable, all three counts stay zero in the telemetry.
            int pipeAccessoryPartCount = 0;
            int mechanicalPartCount = 0;
            int reducerPartCount = 0;
            ObservableCollection<PartInfoViewModel> partList =
                pmc.getAllPartsByProject(pk); // this will return null if not done
            if (partList != null)
            {
                foreach (PartInfoViewModel pvm in partList)
                {
                    PartRowType rowType = pvm.RowType;
                    if (rowType == PartRowType.ePipeAccessory)
                    {
                        pipeAccessoryPartCount++;
                    }
                    else if (rowType == PartRowType.eMechanical)
                    {
                        mechanicalPartCount++;
                    }
                    else if (rowType == PartRowType.eReducer)
                    {
                        reducerPartCount++;
                    }
                }
            }

            // Refreshes the substitution file that was taken from disk at the start of the run.
            if (localSuccess)
            {
                downloadSubstitutionPalettes(pmc);
            }            
            // Without the Revit document no telemetry is sent, although the caches have already
            // been built.
            Document revitProject = GlobalInfo.getDocument(DocHash);
            if (revitProject == null) return;

            mgMLState _mgMLState = new mgMLState(PnIDWaypoint.state_Generic);
            _mgMLState.AddAttribute(new mgMLAttribute(PnIDWaypoint.att_pnidProjectName, pmc.SelectedProject.Name));
            _mgMLState.AddAttribute(new mgMLAttribute(PnIDWaypoint.att_revitProjectName, revitProject.PathName));
            // lineCount totals the line groups across all drawings: two drawings with 3 and 4
            // groups report 7.
            _mgMLState.AddAttribute(new mgMLAttribute(PnIDWaypoint.att_pnidDrawingCount, drawingInfoList.Count));
            _mgMLState.AddAttribute(new mgMLAttribute(PnIDWaypoint.att_pnidLineGroupCount, lineCount));
            _mgMLState.AddAttribute(new mgMLAttribute(PnIDWaypoint.att_pipeAccessoryCount, pipeAccessoryPartCount));
            _mgMLState.AddAttribute(new mgMLAttribute(PnIDWaypoint.att_mechanicalEquipmentgCount, mechanicalPartCount));
            _mgMLState.AddAttribute(new mgMLAttribute(PnIDWaypoint.att_reducerCount, reducerPartCount));
            PnIDWaypoint.collectADPData(_mgMLState);
        }

        /// <summary>
        /// Runs after DoWork finishes, on the thread that started the worker when that thread has a
        /// synchronization context. It returns at once, without touching the table, when the
        /// document's context is gone.
        /// </summary>
        private void ProjectFetch_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (PnIdModelerContext.getPnIDModelerContext(DocHash) == null) // when doc closed
                return;

            if (e.Error != null)
            {
                mgMLState _mgMLState = new mgMLState(PnIDWaypoint.state_Generic);
                mgMLAttribute _mgMLAttribute = new mgMLAttribute(PnIDWaypoint.att_downloadPnidError, "Download pnid error occurred");
                _mgMLState.AddAttribute(_mgMLAttribute);
                PnIDWaypoint.collectADPData(_mgMLState);
                ClientApp.HostApp.ReportError(
                    RevitModelingHost.Resources.ResourceMain.ErrorHappendOnConnectingServer_Instruction,
                    RevitModelingHost.Resources.ResourceMain.ErrorHappendOnConnectingServer_Content);
            }
            else if( !e.Cancelled)
            {
                // The drawing and per-line progress notifications are raised only when the line
                // selection panel is the one currently shown.
                ViewerPanelViewModel vpvm = ClientApp.ModelerViewModel.CurrentPage as ViewerPanelViewModel;
                if (vpvm != null)
                {
                    LineSelectionViewModel lsvm = vpvm.CurrentPanel as LineSelectionViewModel;
                    if (lsvm != null)
                    {
                        lsvm.RaiseDrawingProgressChanged();
                        foreach (LineInfoViewModel lvm in lsvm.LinesList)
                        {
                            lvm.RaiseLineProgressChange();
                        }
                    }
                }
            }
            // A fetcher started since for the same document keeps its entry.
            if (isFetching(DocHash) && s_PnIdProjectFetchers[DocHash] == this)
                removeFetcher(DocHash);
        }

        public void start()
        {
            ProjectFetchWorker.RunWorkerAsync();
        }

        public void cancel()
        {
            ProjectFetchWorker.CancelAsync();
        }

        #endregion
    }

}
