using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.ProcessPower.P360.Data;
using Autodesk.ProcessPower.ProjectManagerUI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using PnIDModeler.Web;
using RevitModelingHost.Resources;
using RevitModelingHost.RevitHelpers;
using Xunit;

namespace RevitModelingHost.Tests
{
    /// <summary>
    /// Linking a document to a P&amp;ID project, opening it, and the background sync and fetch.
    /// The command, the project picker and GlobalInfo.openAssociatedPnIdProject reach the WPF pane,
    /// so the tests run the work under them and start the workers as the open does.
    /// </summary>
    public class ProjectJobsTests : IDisposable
    {
        static readonly PnIDKey ProjectKey = PnIDKey.NewProjectIdKey(TestHost.ProjectId);

        /// <summary>
        /// The host's UI thread. A BackgroundWorker posts its progress and completion to the context
        /// current when it starts; without one (a console or test host) they run on thread-pool
        /// threads, in no fixed order. Here they are queued and run on the test's thread.
        /// </summary>
        sealed class UiThread : SynchronizationContext, IDisposable
        {
            readonly BlockingCollection<Action> m_posted = new BlockingCollection<Action>();
            readonly SynchronizationContext m_previous = Current;
            int m_workers;

            public UiThread() { SetSynchronizationContext(this); }
            public override void OperationStarted() { Interlocked.Increment(ref m_workers); }
            public override void OperationCompleted() { Interlocked.Decrement(ref m_workers); }
            public override void Post(SendOrPostCallback d, object state) { m_posted.Add(() => d(state)); }
            public void Dispose() { SetSynchronizationContext(m_previous); }

            /// <summary>Waits until every worker started here has posted its completion, running none of it.</summary>
            public void WaitForWorkers()
            {
                DateTime end = DateTime.Now.AddSeconds(30);
                while (Volatile.Read(ref m_workers) > 0)
                {
                    Thread.Sleep(10);
                    Assert.True(DateTime.Now < end, "the workers did not complete");
                }
            }

            /// <summary>Runs what the workers post until every worker started here (and by them) has completed.</summary>
            public void RunWorkers()
            {
                DateTime end = DateTime.Now.AddSeconds(30);
                Action posted;
                while (Volatile.Read(ref m_workers) > 0 || m_posted.Count > 0)
                {
                    if (m_posted.TryTake(out posted, 10))
                        posted();
                    Assert.True(DateTime.Now < end, "the workers did not complete");
                }
            }
        }

        /// <summary>
        /// A session whose document is registered as the add-in registers it on DocumentCreated,
        /// and a fresh pane model as the open makes. synced: linked to the sample project with its
        /// caches and instance-mapping storages; otherwise linked only, with the project selected.
        /// </summary>
        static TestHost Session(bool synced)
        {
            TestHost host = new TestHost(synced);
            if (!synced)
            {
                using (Transaction t = new Transaction(host.Doc, "Link"))
                {
                    t.Start();
                    PnIDDataStorageUtils.SetupDataStoragesOnDocumentOpened(host.Doc);
                    PnIDDataStorageUtils.SetAssociatedProjectInfoData(host.Doc, TestHost.ProjectId, "Sample Plant", "");
                    t.Commit();
                }
                PnIdModelerContext.createPnIDModelerContext(host.Doc.GetHashCode()).SelectedProject =
                    P360OpenProjectDialogViewModel.OpenPnIdProject(TestHost.ProjectId, false);
            }
            host.UIApp.UIControlledApplication.ControlledApplication.DocumentCreated += GlobalInfo.application_DocumentCreated;
            host.UIApp.RaiseDocumentCreated(host.Doc);
            ClientApp.ModelerViewModel = new ESWViewModel();
            return host;
        }

        /// <summary>The pane model is process-wide: other tests start without one.</summary>
        public void Dispose()
        {
            ClientApp.ModelerViewModel = null;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LinkingStoresTheNewProjectAndClearsTheOldLink(bool keepSettings)
        {
            TestHost host = new TestHost();
            RevitHostApp app = (RevitHostApp)ClientApp.HostApp;
            ElementId settings = PnIDDataStorageUtils.LookupDataStorage(host.Doc, PnIDDataStorageUtils.GetPnIdSettingsSchema()).Id;
            ElementId line101 = PnIDDataStorageUtils.GetDataStorageId2PnIdLineData(host.Doc)["101"];
            ProjectInfo project = P360OpenProjectDialogViewModel.OpenPnIdProject("proj-2", false);
            string thumbnail;

            // GlobalInfo.changeAssociatedPnIdProject up to its commit; its openAssociatedPnIdProject
            // then sets the pane's DataContext.
            using (Transaction t = new Transaction(host.Doc, ResourceMain.UpdateProjectInfo))
            {
                t.Start();
                PnIDDataStorageUtils.ClearDataStoragesOnPnIdProjectChanged(host.Doc, keepSettings);
                PnIDDataStorageUtils.SetupDataStoragesOnDocumentOpened(host.Doc);
                host.Context.SelectedProject = project;
                thumbnail = host.Context.createDrawingInfoListCache(PnIDKey.NewProjectIdKey(project.Id))[0].ThumbnailImageString;
                PnIDDataStorageUtils.SetAssociatedProjectInfoData(host.Doc, project.Id, project.Name, thumbnail);
                Assert.Equal(TransactionStatus.Committed, t.Commit());
            }

            Assert.Equal("proj-2", app.GetAssociatedPnIdProjectId());
            Assert.Equal("Cooling Loop", app.GetAssociatedProjectName());
            Assert.Equal(thumbnail, PnIDDataStorageUtils.GetAssociatedProjectImageData(host.Doc));
            Assert.Null(host.Doc.GetElement(line101));
            Assert.Empty(PnIDDataStorageUtils.GetDataStorageId2PnIdLineData(host.Doc));
            Assert.Equal(keepSettings, PnIDDataStorageUtils.LookupDataStorage(host.Doc, PnIDDataStorageUtils.GetPnIdSettingsSchema()).Id == settings);
            // What openAssociatedPnIdProject opens: the stored project, found on the server.
            Assert.Equal("Cooling Loop", P360OpenProjectDialogViewModel.OpenPnIdProject(app.GetAssociatedPnIdProjectId(), false).Name);
        }

        [Fact]
        public void LinkingAProjectWithoutIdChangesNothing()
        {
            TestHost host = new TestHost();

            Assert.False(GlobalInfo.changeAssociatedPnIdProject(host.Doc, new ProjectInfo("", "Nameless"), false));

            Assert.Equal(TestHost.ProjectId, PnIDDataStorageUtils.GetAssociatedProjectIdData(host.Doc));
            Assert.Equal(3, PnIDDataStorageUtils.GetDataStorageId2PnIdLineData(host.Doc).Count);
        }

        [Fact]
        public void SyncCreatesTheInstanceStoragesThenFetchesAndASecondSyncDownloadsNothing()
        {
            TestHost host = Session(false);
            PnIdModelerContext context = GlobalInfo.GetPnIDModelerContext(host.Doc);
            // A user open shows the sync page, then starts the syncer.
            ClientApp.ModelerViewModel.SetCurrentPageByIndex(3);
            PnIdProjectSyncViewModel syncPage = (PnIdProjectSyncViewModel)ClientApp.ModelerViewModel.CurrentPage;

            using (UiThread ui = new UiThread())
            {
                PnIdProjectSyncer.startSyncer(host.Doc);
                ui.RunWorkers();
            }
            host.UIApp.RaiseIdling();

            Assert.Equal(90, syncPage.SyncProgress);
            Assert.Equal(new[] { "101", "102", "201" }, PnIDDataStorageUtils.GetDataStorageId2PnIdLineData(host.Doc).Keys.OrderBy(k => k));
            Assert.Equal(new[] { "1001", "1007", "1011", "1012", "2001" }, PnIDDataStorageUtils.GetDataStorageId2PnIdEquipmentData(host.Doc).Keys.OrderBy(k => k));
            var status = PnIDDataStorageUtils.getSyncStatus(host.Doc);
            Assert.Equal(new[] { "item-dwg-1:3", "item-dwg-2:5", "item-sym:1" }, status.Select(s => s.Key + ":" + s.Value).OrderBy(s => s));
            Assert.IsType<DrawingSelectionViewModel>(ClientApp.ModelerViewModel.CurrentPage);
            var drawings = context.getDrawingInfoList(ProjectKey);
            Assert.Equal(18, context.getAllPartsByProject(ProjectKey).Count);

            using (UiThread ui = new UiThread())
            {
                PnIdProjectSyncer.startSyncer(host.Doc);
                ui.RunWorkers();
            }
            host.UIApp.RaiseIdling();

            Assert.Same(drawings, context.getDrawingInfoList(ProjectKey));
        }

        [Fact]
        public void ASyncRestartedBeforeTheStoppedOneCompletesDeliversItsData()
        {
            TestHost host = Session(false);
            string root = ProjectServer.Root;

            using (UiThread ui = new UiThread())
            {
                // The first sync finds no server; the UI thread has not yet run its completion when
                // the user stops it and starts again.
                ProjectServer.Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NoServer");
                PnIdProjectSyncer.startSyncer(host.Doc);
                ui.WaitForWorkers();
                ProjectServer.Root = root;
                PnIdProjectSyncer.stopSync(host.Doc);
                PnIdProjectSyncer.startSyncer(host.Doc);
                ui.RunWorkers();
            }
            host.UIApp.RaiseIdling();

            Assert.Equal(new[] { "101", "102", "201" }, PnIDDataStorageUtils.GetDataStorageId2PnIdLineData(host.Doc).Keys.OrderBy(k => k));
        }

        [Fact]
        public void FetchFillsTheCachesThenStoresTheDocumentsMapping()
        {
            TestHost host = Session(true);
            Pipe pipe = host.Doc.AddPipe(host.Doc.AddPipeType("Standard"), 2.0 / 12);
            // A mapping held in the document's table and not yet written.
            new DocumentInstancemappingData(host.Doc).getOrCreateSelectedMappingRow(host.Part("1002")).ElementIds.Add(pipe.Id);
            host.Context.reset();

            using (UiThread ui = new UiThread())
            {
                PnIdProjectFetcher.startFetcher(host.Doc);
                ui.RunWorkers();
            }
            Assert.Equal(18, host.Context.getAllPartsByProject(ProjectKey).Count);
            host.UIApp.RaiseIdling();

            Assert.Contains(pipe.Id, PnIDDataStorageUtils.GetInstanceMappingData(host.Doc).Keys);
        }

        [Fact]
        public void FetchReportsAServerError()
        {
            TestHost host = Session(true);
            host.Context.reset();
            ProjectServer.Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NoServer");

            using (UiThread ui = new UiThread())
            {
                PnIdProjectFetcher.startFetcher(host.Doc);
                ui.RunWorkers();
            }
            host.UIApp.RaiseIdling();

            Assert.Equal(ResourceMain.ErrorHappendOnConnectingServer_Instruction, TaskDialog.ShownDialogs.Single().MainInstruction);
        }

        [Fact]
        public void SyncWithoutAServerReportsItOnceAndLeavesTheStoragesAlone()
        {
            TestHost host = Session(false);
            ProjectServer.Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NoServer");

            using (UiThread ui = new UiThread())
            {
                PnIdProjectSyncer.startSyncer(host.Doc);
                ui.RunWorkers();
            }
            host.UIApp.RaiseIdling();

            Assert.Equal(ResourceMain.ErrorHappendOnConnectingServer_Instruction, TaskDialog.ShownDialogs.Single().MainInstruction);
            Assert.Empty(PnIDDataStorageUtils.GetDataStorageId2PnIdLineData(host.Doc));
            Assert.Null(PnIDDataStorageUtils.getSyncStatus(host.Doc));
        }

        [Fact]
        public void ClosingStopsTheSyncAndTheFetch()
        {
            TestHost host = Session(false);

            using (UiThread ui = new UiThread())
            {
                PnIdProjectSyncer.startSyncer(host.Doc);
                PnIdProjectFetcher.startFetcher(host.Doc);
                // What GlobalInfo.application_DocumentClosing does before it removes the context.
                PnIdProjectSyncer.stopSync(host.Doc);
                PnIdProjectFetcher.stopFetch(host.Doc);
                Assert.False(PnIdProjectSyncer.isSyncing(host.Doc));
                Assert.False(PnIdProjectFetcher.isFetching(host.Doc));
                ui.RunWorkers();
            }
            host.UIApp.RaiseIdling();

            Assert.Empty(PnIDDataStorageUtils.GetDataStorageId2PnIdLineData(host.Doc));
            Assert.Null(PnIDDataStorageUtils.getSyncStatus(host.Doc));
        }
    }
}
