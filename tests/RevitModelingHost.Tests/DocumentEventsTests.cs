/*
 * These tests drive the add-in's event handlers through TestHost. Each test builds a host with a
 * project document, subscribes a GlobalInfo or add-in handler to a host event, raises that event
 * through host.UIApp, and then checks the document's mapping data, its data storages, part
 * statuses or a static handler field. Handlers that reach the WPF pane are skipped, and the logic
 * under them, such as DocumentInstancemappingData and PnIdMappingHelper, is called directly
 * instead. Some state is static and outlives a test, such as PnIdPlacingEventHandler.s_eHandler
 * and TransferPnIDSettingsEventHandler.s_transferEvent, so tests that touch it set it up or
 * restore it themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using RevitModelingHost.RevitHelpers;
using RevitModelingHost.ViewModels;
using Xunit;
using MappingType = RevitModelingHost.ViewModels.TabbedObjectMappingViewModel.MappingType;

namespace RevitModelingHost.Tests
{
    /// <summary>
    /// The document and application events OnStartup subscribes, raised by the host, and the two
    /// updaters. DocumentOpened, DocumentClosing, DocumentChanged and PipePropertyUpdater.Execute
    /// reach DockableWindowUtils (the WPF pane) and do not load under Mono: the logic under them is
    /// run directly.
    /// </summary>
    public class DocumentEventsTests
    {
        /// <summary>
        /// The host's UI thread while it is busy: the project workers' completions wait, so a
        /// started syncer or fetcher stays registered.
        /// </summary>
        sealed class BusyUiThread : SynchronizationContext, IDisposable
        {
            /// <summary>
            /// The field initializer runs before the constructor body installs this context, so
            /// this captures the thread's earlier context and Dispose puts it back.
            /// </summary>
            readonly SynchronizationContext m_previous = Current;
            public BusyUiThread() { SetSynchronizationContext(this); }
            /// <summary>
            /// Every posted callback is dropped, so work that completes back on this context never
            /// runs while the using block is open.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { }
            public void Dispose() { SetSynchronizationContext(m_previous); }
        }

        [Fact]
        public void CreatedProjectDocumentIsTrackedByHashAndAFamilyDocumentIsLeftQuietly()
        {
            TestHost host = new TestHost();
            Document family = host.UIApp.Application.CreateDocument("Valve.rfa", "/families/Valve.rfa", true);
            // The handler is subscribed only after the family document exists, so it sees both
            // documents only through the two explicit raises below.
            host.UIApp.UIControlledApplication.ControlledApplication.DocumentCreated += GlobalInfo.application_DocumentCreated;

            host.UIApp.RaiseDocumentCreated(host.Doc);
            host.UIApp.RaiseDocumentCreated(family);

            // The project document is found again by its hash code, while the family document,
            // created with the third argument true, is never added.
            Assert.Same(host.Doc, GlobalInfo.getDocument(host.Doc.GetHashCode()));
            Assert.Null(GlobalInfo.getDocument(family.GetHashCode()));
        }

        [Fact]
        public void AddedElementsJoinThePartBeingPlacedAndDeletedOnesLeaveTheirRow()
        {
            // Under DocumentChanged (undo/redo) and PipePropertyUpdater.
            TestHost host = new TestHost();
            PartInfoViewModel pipePart = host.Part("1002");
            PipeType pipeType = host.Doc.AddPipeType("Standard");
            Pipe first = host.Doc.AddPipe(pipeType, 2.0 / 12);
            Pipe second = host.Doc.AddPipe(pipeType, 2.0 / 12);
            // This static field is how the code under test learns which part is being placed, and
            // it stays set after this test ends.
            PnIdPlacingEventHandler.s_eHandler = new PnIdPlacingEventHandler { PartViewModel = pipePart };
            DocumentInstancemappingData data = new DocumentInstancemappingData(host.Doc);

            // A pipe run takes only the first of the pipes added at once.
            Assert.True(data.updateMappingDataFromAddIds(new[] { first.Id, second.Id }));
            Assert.Equal(new[] { first.Id }, data.getMappingRowByPartInfo(pipePart).ElementIds);

            // Deleting the row's only element removes the whole row rather than leaving it empty,
            // so the lookup gives null.
            Assert.True(data.updateMappingDataFromDeletedIds(new[] { first.Id }));
            Assert.Null(data.getMappingRowByPartInfo(pipePart));
        }

        [Fact]
        public void TouchedElementsAndMappingStoragesClearTheirPartsStatuses()
        {
            // Under DocumentChanged: clearPartsStatus for touched elements, clearPartsStatusByDataStorage
            // for changed instance-mapping storages.
            TestHost host = new TestHost();
            PipeType pipeType = host.Doc.AddPipeType("Standard");
            Pipe mapped = host.Doc.AddPipe(pipeType, 2.0 / 12);
            Pipe unmapped = host.Doc.AddPipe(pipeType, 1.0 / 12);
            TestHost.Commit(host.Doc, () =>
            {
                // The row is saved inside a committed transaction, and the helper below is built
                // from a new DocumentInstancemappingData, so it works from the saved storage.
                DocumentInstancemappingData data = new DocumentInstancemappingData(host.Doc);
                data.getOrCreateSelectedMappingRow(host.Part("1002")).ElementIds.Add(mapped.Id);
                data.saveData();
            });
            PnIdMappingHelper helper = new PnIdMappingHelper(host.Doc, new DocumentInstancemappingData(host.Doc));

            // Only the mapped pipe belongs to a part, so part "1002" is cleared exactly once, and
            // the unmapped pipe clears nothing.
            helper.clearPartsStatus(host.Doc, new[] { mapped.Id, unmapped.Id });
            Assert.Equal(1, host.Part("1002").StatusClearCount);
            Assert.Equal(0, host.Part("1006").StatusClearCount);

            ElementId lineStorage = PnIDDataStorageUtils.getAllInstanceMappingDataStorages(host.Doc)[PnIDKey.NewLineIdKey("101")];
            // Clearing by the storage of line "101" is expected to reach part "1006" only; part
            // "1008" must stay at zero.
            helper.clearPartsStatusByDataStorage(host.Doc, new[] { lineStorage });
            Assert.Equal(1, host.Part("1006").StatusClearCount);
            Assert.Equal(0, host.Part("1008").StatusClearCount);
        }

        [Fact]
        public void IdlingDropsTheCachedMappingTable()
        {
            TestHost host = new TestHost();
            host.UIApp.UIControlledApplication.Idling += GlobalInfo.application_OnIdling;
            PartInfoViewModel valve = host.Part("1003");
            // The row is created but never saved, yet a second instance still finds it, which
            // shows the table is cached between instances until Idling drops it.
            new DocumentInstancemappingData(host.Doc).getOrCreateSelectedMappingRow(valve);
            Assert.NotNull(new DocumentInstancemappingData(host.Doc).getMappingRowByPartInfo(valve));

            host.UIApp.RaiseIdling();

            // The unsaved row is gone: the table is read again from the storage.
            Assert.Null(new DocumentInstancemappingData(host.Doc).getMappingRowByPartInfo(valve));
        }

        [Fact]
        public void SyncWithCentralIsCancelledWhileTheProjectLoads()
        {
            TestHost host = new TestHost();
            host.UIApp.UIControlledApplication.ControlledApplication.DocumentSynchronizingWithCentral += GlobalInfo.application_DocumentSyncingWithCenter;
            // This baseline sync succeeds because no syncer has been started yet.
            Assert.True(host.UIApp.SynchronizeWithCentral(host.Doc));

            using (new BusyUiThread())
            {
                // Under BusyUiThread the syncer's completion is never delivered, so it stays
                // registered while the sync is attempted, and the handler cancels the sync and
                // shows exactly one dialog.
                PnIdProjectSyncer.startSyncer(host.Doc);
                try
                {
                    Assert.False(host.UIApp.SynchronizeWithCentral(host.Doc));
                    Assert.Contains("loading P&ID project", TaskDialog.ShownDialogs.Single().MainInstruction);
                }
                finally
                {
                    // This runs in finally so that a failing assertion does not leave the syncer
                    // registered for later tests.
                    PnIdProjectSyncer.stopSync(host.Doc);
                }
            }
        }

        [Fact]
        public void ReloadedFamilyKeepsItsClassUnderTheNewId()
        {
            TestHost host = new TestHost();
            Family valves = host.Doc.AddFamily("Gate Valve", BuiltInCategory.OST_PipeAccessory);
            TestHost.Commit(host.Doc, () => TestHost.MapClass(host.Doc, MappingType.ePipeAccessory, valves, "GateValve"));
            RevitPnIDIteropRibbonPanel addIn = new RevitPnIDIteropRibbonPanel();
            host.UIApp.UIControlledApplication.ControlledApplication.FamilyLoadingIntoDocument += addIn.AppFamilyLoadingIntoDocument;
            host.UIApp.UIControlledApplication.ControlledApplication.FamilyLoadedIntoDocument += addIn.AppFamilyLoadedIntoDocument;

            // A new family element with the same name, and so a new id, is added before the
            // events, as the host does when it reloads a family.
            Family reloaded = host.Doc.AddFamily("Gate Valve", BuiltInCategory.OST_PipeAccessory);
            // The events are raised in the host's order, loading first and then loaded, with the
            // old and new family ids.
            host.UIApp.RaiseFamilyLoadingIntoDocument(host.Doc, "Gate Valve");
            host.UIApp.RaiseFamilyLoadedIntoDocument(host.Doc, "Gate Valve", valves.Id, reloaded.Id);

            // The class stored under the old family id must now be found under the reloaded
            // family's id.
            Assert.Equal(TestHost.ClassJson("GateValve"), PnIDDataStorageUtils.GetObjectMappingData(host.Doc, MappingType.ePipeAccessory)[reloaded.Id]);
        }

        [Fact]
        public void TransferOffersSettingsOnlyFromASourceHoldingThemAndRaisesTheCopy()
        {
            TestHost host = new TestHost();
            Document target = host.UIApp.Application.CreateDocument("Target.rvt", "/models/Target.rvt");
            host.UIApp.UIControlledApplication.TransferringProjectStandards += GlobalInfo.application_TransferringSettings;
            host.UIApp.UIControlledApplication.TransferredProjectStandards += GlobalInfo.application_TransferSettings;
            // The event is static and may already have been created by an earlier test, so it is
            // created only when it is missing.
            if (TransferPnIDSettingsEventHandler.s_transferEvent == null)
                TransferPnIDSettingsEventHandler.create();

            // With no class mapped in the source, nothing is offered for transfer.
            Assert.Empty(host.UIApp.RaiseTransferringProjectStandards(host.Doc, target));

            Family valves = host.Doc.AddFamily("Gate Valve", BuiltInCategory.OST_PipeAccessory);
            TestHost.Commit(host.Doc, () => TestHost.MapClass(host.Doc, MappingType.ePipeAccessory, valves, "GateValve"));
            IDictionary<Guid, string> offered = host.UIApp.RaiseTransferringProjectStandards(host.Doc, target);
            // Once a class is mapped, exactly one item is offered, under a fixed GUID.
            Assert.Equal(new Guid("08259E9F-24E2-4F18-842D-394408E7D8A7"), offered.Keys.Single());

            host.UIApp.RaiseTransferredProjectStandards(host.Doc, target, offered);
            try
            {
                // Already queued for the next idle by the handler.
                Assert.Equal(ExternalEventRequest.Pending, TransferPnIDSettingsEventHandler.s_transferEvent.Raise());
            }
            finally
            {
                // Its Execute builds the settings dialog's view model (WPF): drop it unrun.
                TransferPnIDSettingsEventHandler.s_transferEvent.Dispose();
                // The event is created again so that later tests find one that has not been
                // disposed.
                TransferPnIDSettingsEventHandler.create();
            }
        }
    }
}
