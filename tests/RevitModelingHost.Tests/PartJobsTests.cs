/*
 * Drives each part job the browser starts on RevitHostApp (place, map by pick, clear, ignore,
 * show) and checks what reaches the document. Every job only queues an external event, and nothing
 * happens until RaiseIdling runs it. So each test calls the job, idles, then checks the recorded
 * placement requests, posted commands, dialogs, selection and stored mapping rows. Mappings made
 * beforehand go through TestHost.Commit so they sit in a committed transaction. Static state such
 * as PnIdPlacingEventHandler.s_eHandler carries a placement from one idle to the next, until the
 * drawn element is mapped.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using RevitModelingHost.RevitHelpers;
using Xunit;
using MappingType = RevitModelingHost.ViewModels.TabbedObjectMappingViewModel.MappingType;

namespace RevitModelingHost.Tests
{
    /// <summary>
    /// The browser's jobs on one part (place, map to picked elements, clear, ignore, show), called
    /// on RevitHostApp as the browser calls them; the host runs the queued events when it idles.
    /// </summary>
    public class PartJobsTests
    {
        // What the browser calls (the session's host app).
        static RevitHostApp Browser { get { return (RevitHostApp)ClientApp.HostApp; } }

        [Fact]
        public void PlacingAPipePreparesItsMappedTypeSystemAndSizeAndMapsThePipeTheUserDraws()
        {
            TestHost host = new TestHost();
            Document doc = host.Doc;
            // Standard is added first, so choosing Copper shows that the type comes from the class
            // mapping and not from the order of types.
            doc.AddPipeType("Standard");
            PipeType copper = doc.AddPipeType("Copper");
            // Hydronic Supply is never mapped; only Domestic Cold Water is mapped, to the Process
            // Water service, and that is the system the placement prepares.
            doc.AddPipingSystemType("Hydronic Supply");
            PipingSystemType water = doc.AddPipingSystemType("Domestic Cold Water");
            TestHost.Commit(doc, () =>
            {
                TestHost.MapClass(doc, MappingType.ePipe, copper, "Pipe");
                PnIDDataStorageUtils.SetSystemMappingData(doc, new Dictionary<ElementId, string> { { water.Id, "Process Water" } });
            });
            PartInfoViewModel pipePart = host.Part("1002");

            // Pipe parts are placed with a second argument of 0; the valve placements below leave
            // it out.
            Browser.PlacePart(pipePart, 0);
            host.UIApp.RaiseIdling();

            // Exactly one placement request is made, and it is for the mapped Copper type.
            Assert.Same(copper, host.UIApp.PlacementRequests.Single());
            Assert.Equal(water.Id, UIPlumbingUtils.PreparedSystemTypeId);
            // 2.0 / 12 is two inches in Revit's internal feet, and the check is to six decimal
            // places.
            Assert.Equal(2.0 / 12, UIPlumbingUtils.PreparedDiameter, 6);
            // The handler keeps the part between idles, so that the pipe the user draws next can
            // be mapped to it.
            Assert.Same(pipePart, PnIdPlacingEventHandler.s_eHandler.PartViewModel);

            // The user draws the pipe. PipePropertyUpdater, which maps it in the program, reaches
            // the WPF pane, so what it runs for the new pipe is run here.
            Pipe drawn = null;
            TestHost.Commit(doc, () =>
            {
                drawn = doc.AddPipe(copper, 2.0 / 12);
                DocumentInstancemappingData data = new DocumentInstancemappingData(doc);
                // updateMappingDataFromAddIds returns true when it takes the new id, and saveData
                // then writes it inside the open transaction.
                Assert.True(data.updateMappingDataFromAddIds(new[] { drawn.Id }));
                data.saveData();
            });
            // This second idle finishes the placement: the row holds the drawn pipe and the
            // handler lets go of its part.
            host.UIApp.RaiseIdling();

            Assert.Equal(new[] { drawn.Id }, Stored(host, pipePart).ElementIds);
            Assert.Null(PnIdPlacingEventHandler.s_eHandler.PartViewModel);
        }

        [Fact]
        public void PlacingAValveInAWorksharedModelPostsItsMappedTypeAndTheDrawnValveIsMappedAndTagged()
        {
            TestHost host = new TestHost();
            Document doc = host.Doc;
            // The model is workshared before placing, and the drawn valve must still be mapped and
            // tagged at the next idle.
            doc.IsWorkshared = true;
            Family gate = doc.AddFamily("Gate Valve", BuiltInCategory.OST_PipeAccessory);
            doc.AddFamilySymbol(gate, "1\" Gate");
            // Of the gate family's two types, only the 2 inch one matches part 1003's size, and it
            // is the one requested.
            FamilySymbol gate2 = doc.AddFamilySymbol(gate, "2\" Gate");
            // The ball valve family also has a 2 inch type but no class mapping, so it is never
            // chosen.
            doc.AddFamilySymbol(doc.AddFamily("Ball Valve", BuiltInCategory.OST_PipeAccessory), "2\" Ball");
            // GateValve itself is not mapped: its base class Valve is.
            TestHost.Commit(doc, () => { TestHost.MapClass(doc, MappingType.ePipeAccessory, gate, "Valve"); TestHost.MapTag(doc); });
            PartInfoViewModel valve = host.Part("1003");

            Browser.PlacePart(valve);
            host.UIApp.RaiseIdling();
            Assert.Same(gate2, host.UIApp.PlacementRequests.Single());

            FamilyInstance drawn = null;
            // No mapping call is made after the drawing: the next idle maps the new instance and
            // writes V-101 through the tag mapping set by MapTag.
            TestHost.Commit(doc, () => drawn = doc.AddFamilyInstance(gate2));
            host.UIApp.RaiseIdling();

            Assert.Equal(new[] { drawn.Id }, Stored(host, valve).ElementIds);
            Assert.Equal("V-101", drawn.get_Parameter(TestHost.TagParam).AsString());
            Assert.Null(PnIdPlacingEventHandler.s_eHandler.PartViewModel);
        }

        [Fact]
        public void AnInstrumentIsPlacedAsTheFirstTeeFitting()
        {
            TestHost host = new TestHost();
            Document doc = host.Doc;
            Family gauge = doc.AddFamily("Gauge", BuiltInCategory.OST_PipeAccessory);
            doc.AddFamilySymbol(gauge, "1/2\" Gauge");
            // The third argument gives the fitting's part type. The elbow is created first, so
            // requesting the tee shows that the choice goes by part type and not by order.
            doc.AddFamilySymbol(doc.AddFamily("Elbow", BuiltInCategory.OST_PipeFitting, (int)PartType.Elbow), "Elbow");
            FamilySymbol tee = doc.AddFamilySymbol(doc.AddFamily("Tee", BuiltInCategory.OST_PipeFitting, (int)PartType.Tee), "Tee");
            TestHost.Commit(doc, () => TestHost.MapClass(doc, MappingType.ePipeAccessory, gauge, "Instrument"));

            Browser.PlacePart(host.Part("1010"));
            host.UIApp.RaiseIdling();

            // The gauge family is mapped to Instrument, yet the request is for the tee fitting.
            Assert.Same(tee, host.UIApp.PlacementRequests.Single());
        }

        [Fact]
        public void WithoutAnObjectMappingTheUserIsWarnedAndTheHostsOwnPlacingCommandIsPosted()
        {
            TestHost host = new TestHost();
            // A pipe type exists but no class is mapped, so the placement has no type to choose.
            host.Doc.AddPipeType("Standard");

            Browser.PlacePart(host.Part("1002"), 0);
            host.UIApp.RaiseIdling();

            Assert.Equal(Resources.ResourceMain.InstanceMappingWarningTitle, TaskDialog.ShownDialogs.Single().Title);
            // The host's own Pipe command is posted in its place, after the warning, and no
            // placement request is made.
            Assert.Same(RevitCommandId.LookupPostableCommandId(PostableCommand.Pipe), host.UIApp.PostedCommands.Single());
            Assert.Empty(host.UIApp.PlacementRequests);
        }

        [Fact]
        public void APlacedPartIsShownAndSelectedInsteadOfPlacedAgain()
        {
            TestHost host = new TestHost();
            // DrawLine101 has already mapped the pump, both pipes and the valve, so parts 1001 and
            // 1002 count as placed.
            Element[] run = DrawLine101(host);
            UIDocument uidoc = host.UIApp.ActiveUIDocument;

            // A mapped equipment part, then a pipe part whose ends are connected.
            Browser.PlacePart(host.Part("1001"));
            host.UIApp.RaiseIdling();
            // What is shown and what is selected are the same list of ids.
            Assert.Equal(new[] { run[0].Id }, uidoc.ShownElements.Last());
            Assert.Equal(new[] { run[0].Id }, uidoc.Selection.GetElementIds());

            Browser.PlacePart(host.Part("1002"), 0);
            host.UIApp.RaiseIdling();
            // For a pipe part, the whole path between its ends is shown, including the unmapped
            // strainer run[2] between its two mapped pipes.
            ElementId[] path = { run[1].Id, run[2].Id, run[3].Id };
            Assert.Equal(path, uidoc.ShownElements.Last());
            Assert.Equal(path, uidoc.Selection.GetElementIds());

            // Because both parts were found placed, neither a placement request nor a posted
            // command was made.
            Assert.Empty(host.UIApp.PlacementRequests);
            Assert.Empty(host.UIApp.PostedCommands);
        }

        [Fact]
        public void MappingByPickMapsTheAllowedPickAndWritesTheTagIntoIt()
        {
            TestHost host = new TestHost();
            Document doc = host.Doc;
            Pipe pipe = doc.AddPipe(doc.AddPipeType("Standard"), 2.0 / 12);
            FamilyInstance gate = TestHost.AddInstance(doc, "Gate Valve", BuiltInCategory.OST_PipeAccessory);
            TestHost.Commit(doc, () => TestHost.MapTag(doc));
            PartInfoViewModel valve = host.Part("1003");

            // The pipe does not pass the valve row's filter; the user's click on it is not taken.
            host.UIApp.ActiveUIDocument.Selection.QueuePick(pipe.Id);
            // Picks are consumed in queue order: the pipe pick is refused by the filter, and the
            // gate pick is accepted.
            host.UIApp.ActiveUIDocument.Selection.QueuePick(gate.Id);
            // MapPart only queues the job; the picks are taken when the idle runs it.
            Browser.MapPart(valve);
            host.UIApp.RaiseIdling();

            Assert.Equal(new[] { gate.Id }, Stored(host, valve).ElementIds);
            // The tag is written into the picked instance through the parameter that MapTag maps.
            Assert.Equal("V-101", gate.get_Parameter(TestHost.TagParam).AsString());
        }

        [Fact]
        public void MappingByPickAsksBeforeReplacingAMappingAndBeforeTakingAnElementFromAnotherPart()
        {
            TestHost host = new TestHost();
            Document doc = host.Doc;
            // MapTaggedValve leaves part 1003 mapped to a valve tagged V-101, which is returned
            // here.
            FamilyInstance first = host.MapTaggedValve();
            FamilyInstance other = TestHost.AddInstance(doc, "Ball Valve", BuiltInCategory.OST_PipeAccessory);
            PartInfoViewModel valve = host.Part("1003"), otherValve = host.Part("1009");
            host.Map(otherValve, other);

            // Two answers are queued for the two questions (replacing 1003's mapping, and taking
            // the ball valve from 1009); CommandLink1 goes on both times.
            TaskDialog.QueueAnswer(TaskDialogResult.CommandLink1);
            TaskDialog.QueueAnswer(TaskDialogResult.CommandLink1);
            host.UIApp.ActiveUIDocument.Selection.QueuePick(other.Id);
            Browser.MapPart(valve);
            host.UIApp.RaiseIdling();

            Assert.Equal(2, TaskDialog.ShownDialogs.Count);
            Assert.Equal(new[] { other.Id }, Stored(host, valve).ElementIds);
            // Once its only element is taken, part 1009 has no stored row at all, so the result is
            // null and not an empty row.
            Assert.Null(Stored(host, otherValve));
            // The valve that was replaced loses its tag, which becomes the empty string.
            Assert.Equal("", first.get_Parameter(TestHost.TagParam).AsString());
            Assert.Equal("V-101", other.get_Parameter(TestHost.TagParam).AsString());
        }

        [Fact]
        public void MappingABranchValveOntoTheRunOfThePipeBeforeItKeepsTheMappingOfTheValveAfterIt()
        {
            TestHost host = new TestHost();
            Document doc = host.Doc;
            // Line 201 in the model: boiler B-201, pipe 2002, a strainer, valve V-202, heat exchanger.
            Element[] run =
            {
                TestHost.AddInstance(doc, "Boiler", BuiltInCategory.OST_MechanicalEquipment), doc.AddPipe(doc.AddPipeType("Standard"), 3.0 / 12),
                TestHost.AddInstance(doc, "Strainer", BuiltInCategory.OST_PipeAccessory), TestHost.AddInstance(doc, "Gate Valve", BuiltInCategory.OST_PipeAccessory),
                TestHost.AddInstance(doc, "Heat Exchanger", BuiltInCategory.OST_MechanicalEquipment),
            };
            // Connector 1 of each element joins connector 0 of the next, so the five elements form
            // one run.
            for (int i = 0; i + 1 < run.Length; i++)
                TestHost.Connectors(run[i])[1].ConnectTo(TestHost.Connectors(run[i + 1])[0]);
            PartInfoViewModel branchValve = host.Part("2003"), nextValve = host.Part("2004");
            host.Map(host.Part("2001"), run[0]);
            host.Map(host.Part("2002"), run[1]);
            host.Map(nextValve, run[3]);

            // The branch valve V-201 is picked on the strainer, inside pipe 2002's run; the user
            // goes on despite the wrong order.
            TaskDialog.QueueAnswer(TaskDialogResult.CommandLink1);
            host.UIApp.ActiveUIDocument.Selection.QueuePick(run[2].Id);
            Browser.MapPart(branchValve);
            host.UIApp.RaiseIdling();

            // Exactly one dialog is shown, the mapping conflict, and it is answered by the single
            // queued CommandLink1.
            Assert.Equal(Resources.ResourceMain.MappingConflict, TaskDialog.ShownDialogs.Single().Title);
            Assert.Equal(new[] { run[2].Id }, Stored(host, branchValve).ElementIds);
            // Part 2004 keeps run[3] even though run[2], before it on the run, went to the branch
            // valve.
            Assert.Equal(new[] { run[3].Id }, Stored(host, nextValve).ElementIds);
        }

        [Fact]
        public void StoredMappingEntriesThatReadAsNothingAreSkipped()
        {
            TestHost host = new TestHost();
            FamilyInstance gate = TestHost.AddInstance(host.Doc, "Gate Valve", BuiltInCategory.OST_PipeAccessory);
            FamilyInstance ball = TestHost.AddInstance(host.Doc, "Ball Valve", BuiltInCategory.OST_PipeAccessory);
            PnIDKey key = new PnIDKey(TestHost.ProjectId, "dwg-1", "101", "1003", null);
            string info = JsonConvert.SerializeObject(new InstanceMappingInfo(key, "V-101", PartInfoViewModel.PartEndType.None));

            // The ball entry holds null and the extra list entry is the empty string; neither
            // yields a row or an id, so only the gate's serialized info becomes a row.
            PnIdRevitMappingTable table = new PnIdRevitMappingTable(
                new Dictionary<ElementId, string> { { gate.Id, info }, { ball.Id, null } }, new List<string> { "" });

            Assert.Equal(new[] { gate.Id }, table.GetAllRows().Single().ElementIds);
        }

        [Fact]
        public void IgnoringAPartWhoseLineLostItsMappingStorageReportsTheFailure()
        {
            TestHost host = new TestHost();
            PartInfoViewModel valve = host.Part("1003");
            TestHost.Commit(host.Doc, () => host.Doc.Delete(new[] { PnIDDataStorageUtils.GetDataStorageId2PnIdLineData(host.Doc)["101"] }));

            Browser.IgnorePart(valve, true);
            host.UIApp.RaiseIdling();

            // The failure is reported as an error dialog, and no row is written for the part.
            Assert.Equal(Resources.ResourceMain.Error, TaskDialog.ShownDialogs.Single().Title);
            Assert.Null(Stored(host, valve));
        }

        [Fact]
        public void ClearingAMappedPartRemovesItsStoredRowAndTagAndAnUnmappedPartOnlyHasItsStatusReset()
        {
            TestHost host = new TestHost();
            FamilyInstance gate = host.MapTaggedValve();
            PartInfoViewModel valve = host.Part("1003"), unmapped = host.Part("1009");

            // Both clears are queued before a single idle, which runs them both.
            Browser.ClearMap(valve);
            Browser.ClearMap(unmapped);
            host.UIApp.RaiseIdling();

            Assert.Null(Stored(host, valve));
            Assert.Equal("", gate.get_Parameter(TestHost.TagParam).AsString());
            // The unmapped part only has its status reset, which StatusClearCount counts once.
            Assert.Equal(1, unmapped.StatusClearCount);
        }

        [Fact]
        public void ClearingTheStartRowOfATankThatEndsAnotherLineClearsOnlyThatRow()
        {
            TestHost host = new TestHost();
            PartInfoViewModel end101 = host.Context.getEndPart("1007").Single(), start102 = host.Context.getStartPart("1007").Single();
            host.Map(end101, TestHost.AddInstance(host.Doc, "Tank", BuiltInCategory.OST_MechanicalEquipment));
            host.Map(start102, TestHost.AddInstance(host.Doc, "Vessel", BuiltInCategory.OST_MechanicalEquipment));

            // Clearing the start row leaves the row for the same part on the other line untouched.
            Browser.ClearMap(start102);
            host.UIApp.RaiseIdling();

            Assert.NotNull(Stored(host, end101));
            Assert.Null(Stored(host, start102));
        }

        [Fact]
        public void MappingByPickAsksBeforeTakingAnElementFromTheSamePartOnAnotherLine()
        {
            TestHost host = new TestHost();
            FamilyInstance tank = TestHost.AddInstance(host.Doc, "Tank", BuiltInCategory.OST_MechanicalEquipment);
            host.Map(host.Context.getEndPart("1007").Single(), tank);

            host.UIApp.ActiveUIDocument.Selection.QueuePick(tank.Id);
            Browser.MapPart(host.Context.getStartPart("1007").Single());
            host.UIApp.RaiseIdling();

            Assert.Equal(Resources.ResourceMain.InstanceMappingWarningTitle, TaskDialog.ShownDialogs.Single().Title);
        }

        [Fact]
        public void AnIgnoredPartLosesItsMappingAndIsNotPlacedUntilItIsUnignored()
        {
            TestHost host = new TestHost();
            Document doc = host.Doc;
            FamilyInstance gate = host.MapTaggedValve();
            PartInfoViewModel valve = host.Part("1003");

            // Ignoring clears the ids and the tag but keeps a row flagged IsIgnored.
            Browser.IgnorePart(valve, true);
            host.UIApp.RaiseIdling();
            Assert.True(Stored(host, valve).IsIgnored);
            Assert.Empty(Stored(host, valve).ElementIds);
            Assert.Equal("", gate.get_Parameter(TestHost.TagParam).AsString());

            // An ignored part is skipped without a word: no dialog and no posted command.
            Browser.PlacePart(valve);
            host.UIApp.RaiseIdling();
            Assert.Empty(TaskDialog.ShownDialogs);
            Assert.Empty(host.UIApp.PostedCommands);

            Browser.IgnorePart(valve, false);
            host.UIApp.RaiseIdling();
            // Unignoring is read back through PnIdMappingHelper over fresh mapping data.
            Assert.False(new PnIdMappingHelper(doc, new DocumentInstancemappingData(doc)).isIgnored(valve));
        }

        [Fact]
        public void ShowingSelectsTheAdditionalPartsOfAPipeAndTheEndsAroundIt()
        {
            TestHost host = new TestHost();
            Element[] run = DrawLine101(host);
            UIDocument uidoc = host.UIApp.ActiveUIDocument;

            // The strainer on the pipe run is no part of the P&ID line.
            Browser.ShowAdditionalPartsOfPipePart(host.Part("1002"), 0);
            host.UIApp.RaiseIdling();
            // Only run[2] is reported; the pipes and ends that belong to the line are left out.
            Assert.Equal(new[] { run[2].Id }, uidoc.ShownElements.Last());
            Assert.Equal(new[] { run[2].Id }, uidoc.Selection.GetElementIds());
            // The flag is reset once the show has run, so it does not carry over into the next
            // job.
            Assert.False(ShowAdditionalPartsEventHandler.s_showAdditional);

            Browser.ShowEndsOfDisconnectedPart(host.Part("1002"), 0);
            host.UIApp.RaiseIdling();
            // The ends come out valve first, then pump.
            ElementId[] ends = { run[4].Id, run[0].Id };
            Assert.Equal(ends, uidoc.ShownElements.Last());
            Assert.Equal(ends, uidoc.Selection.GetElementIds());
        }

        [Fact]
        public void AShowThatCouldNotBeQueuedDoesNotBlockPlacing()
        {
            TestHost host = new TestHost();
            host.Doc.AddPipeType("Standard");
            // In failure mode the show job cannot be queued.
            host.Doc.InFailureMode = true;
            Browser.ShowAdditionalPartsOfPipePart(host.Part("1002"), 0);
            // Failure mode is lifted before placing, so the place job has to queue normally
            // despite the show job that failed.
            host.Doc.InFailureMode = false;

            Browser.PlacePart(host.Part("1002"), 0);
            host.UIApp.RaiseIdling();

            // One command is posted, the host's Pipe command, because no class is mapped.
            Assert.Single(host.UIApp.PostedCommands);
        }

        [Fact]
        public void PlacingWithNoActiveDocumentDoesNothing()
        {
            TestHost host = new TestHost();
            // With no active document the job is dropped at the call. Restoring the document
            // before the idle therefore brings nothing back.
            host.UIApp.SetActiveDocument(null);

            Browser.PlacePart(host.Part("1003"));
            host.UIApp.SetActiveDocument(host.Doc);
            host.UIApp.RaiseIdling();

            // No placing handler was ever created.
            Assert.Null(PnIdPlacingEventHandler.s_eHandler);
            Assert.Empty(TaskDialog.ShownDialogs);
            Assert.Empty(host.UIApp.PostedCommands);
        }

        // ---- set-up: what the user did before, in the settings dialog and the model ----

        // The part's row as stored in the document.
        static PnIdRevitMappingRow Stored(TestHost host, PartInfoViewModel part)
        {
            // The cache is dropped first, so the row reflects what the idle has just written.
            DocumentInstancemappingData.inValidateCache(host.Doc);
            return new DocumentInstancemappingData(host.Doc).getMappingRowByPartInfo(part);
        }

        // Line 101 in the model, each joined to the next: pump P-101, pipe, strainer, pipe, valve
        // V-101; the pump, the two pipes (pipe part 1002) and the valve are mapped.
        static Element[] DrawLine101(TestHost host)
        {
            Document doc = host.Doc;
            PipeType type = doc.AddPipeType("Standard");
            Element[] run =
            {
                TestHost.AddInstance(doc, "Pump", BuiltInCategory.OST_MechanicalEquipment), doc.AddPipe(type, 2.0 / 12),
                TestHost.AddInstance(doc, "Strainer", BuiltInCategory.OST_PipeAccessory), doc.AddPipe(type, 2.0 / 12),
                TestHost.AddInstance(doc, "Gate Valve", BuiltInCategory.OST_PipeAccessory),
            };
            for (int i = 0; i + 1 < run.Length; i++)
                TestHost.Connectors(run[i])[1].ConnectTo(TestHost.Connectors(run[i + 1])[0]);
            host.Map(host.Part("1001"), run[0]);
            // Part 1002 gets both pipes, which leaves the strainer between them on its path but
            // unmapped.
            host.Map(host.Part("1002"), run[1], run[3]);
            host.Map(host.Part("1003"), run[4]);
            return run;
        }

    }
}
