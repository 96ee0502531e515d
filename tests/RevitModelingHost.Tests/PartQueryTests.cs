using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json;
using PnIDModeler;
using PnIDModeler.ViewModels;
using RevitModelingHost.RevitHelpers;
using RevitModelingHost.ViewModels;
using Xunit;
using MappingType = RevitModelingHost.ViewModels.TabbedObjectMappingViewModel.MappingType;

namespace RevitModelingHost.Tests
{
    /// <summary>
    /// The browser's questions about the parts of line 101 (pump P-101 -> pipe 1002 -> gate valve
    /// V-101 -> ...), on a document where the pump and the valve stand as family instances joined
    /// by pipes.
    /// </summary>
    public class PartQueryTests
    {
        readonly TestHost host = new TestHost();
        readonly RevitHostApp app = (RevitHostApp)ClientApp.HostApp;
        readonly PartInfoViewModel pipePart, valvePart;
        readonly FamilyInstance pump, valve;
        readonly FamilySymbol valveType;
        readonly PipeType steel;

        public PartQueryTests()
        {
            pipePart = host.Part("1002");
            valvePart = host.Part("1003");
            Document doc = host.Doc;
            pump = doc.AddFamilyInstance(doc.AddFamilySymbol(doc.AddFamily("Pump", BuiltInCategory.OST_MechanicalEquipment), "P1"));
            Family gate = doc.AddFamily("Gate Valve", BuiltInCategory.OST_PipeAccessory);
            valveType = doc.AddFamilySymbol(gate, "2\"");
            valve = doc.AddFamilyInstance(valveType);
            steel = doc.AddPipeType("Steel");
            // The settings the dialog stores: classes to family and pipe type, Tag to a parameter.
            TestHost.Commit(host.Doc, () =>
            {
                TestHost.MapClass(doc, MappingType.ePipeAccessory, gate, "GateValve");
                TestHost.MapClass(doc, MappingType.ePipe, steel, "Pipe");
                TestHost.MapTag(doc);
            });
            // The tag is set after the commit and matches part 1003's P&ID tag, so a fresh mapping
            // has no mismatch.
            valve.SetParameterValue(TestHost.TagParam, "V-101");
        }

        // Joins the elements end to end in the given order.
        static void Chain(params Element[] elements)
        {
            // Connector 1 of each element joins connector 0 of the next.
            for (int i = 0; i + 1 < elements.Length; i++)
                TestHost.Connectors(elements[i])[1].ConnectTo(TestHost.Connectors(elements[i + 1])[0]);
        }

        [Fact]
        public void UnmappedPipePartCountsAsPlacedWhenPipesJoinItsNeighbours()
        {
            Pipe pipe = host.Doc.AddPipe(steel, 2.0 / 12);
            host.Map(host.Part("1001"), pump);
            host.Map(valvePart, valve);
            // While nothing is joined, the unmapped pipe part counts as not placed, even though
            // both neighbours are mapped.
            Assert.Equal(PartStatus.eNotPlaced, app.GetPartStatus(pipePart));

            Chain(pump, pipe, valve);
            // Pipes joining the two mapped neighbours are enough for placed and mapped, with no
            // row stored for 1002.
            Assert.Equal(PartStatus.ePlacedAndMapped, app.GetPartStatus(pipePart));

            TestHost.Connectors(pipe)[1].DisconnectFrom(TestHost.Connectors(valve)[0]);
            // Breaking a single join sends the status back to not placed.
            Assert.Equal(PartStatus.eNotPlaced, app.GetPartStatus(pipePart));
        }

        [Fact]
        public void PartStatusFollowsMappingPropertiesAndIgnoring()
        {
            Assert.Equal(PartStatus.eNotPlaced, app.GetPartStatus(valvePart));

            host.Map(valvePart, valve);
            Assert.Equal(PartStatus.ePlacedAndMapped, app.GetPartStatus(valvePart));

            valveType.Name = "3\"";
            // Renaming the type to 3" makes Type Name differ from the part's 2 inch size.
            Assert.Equal(PartStatus.eHasMisMatchedProperty, app.GetPartStatus(valvePart));

            app.IgnorePart(valvePart, true);
            // Ignoring is queued, so the status reads eIgnored only after the idle.
            host.UIApp.RaiseIdling();
            Assert.Equal(PartStatus.eIgnored, app.GetPartStatus(valvePart));
        }

        [Fact]
        public void MappedPipePartWithABrokenRunIsNotConnected()
        {
            Pipe pipe = host.Doc.AddPipe(steel, 2.0 / 12);
            Chain(pump, pipe);
            host.Map(host.Part("1001"), pump);
            host.Map(valvePart, valve);
            Assert.True(app.IsPartConnected(pipePart));

            // Once the pipe is mapped, its run has to reach the valve as well before the part
            // counts as connected.
            host.Map(pipePart, pipe);
            Assert.False(app.IsPartConnected(pipePart));

            Chain(pipe, valve);
            Assert.True(app.IsPartConnected(pipePart));
        }

        [Fact]
        public void MatchStatusComparesEachMappedPropertyWithTheFirstElement()
        {
            FamilyInstance other = host.Doc.AddFamilyInstance(valveType);
            valve.SetParameterValue(TestHost.TagParam, "V-999");
            // Only the first mapped element is compared; the second instance is never read.
            host.Map(valvePart, valve, other);

            List<PnIdRevitPropertyMapping> rows = app.GetPartMatchStatus(valvePart);

            Assert.Equal(new[] { "Family Name", "Type Name", "P&ID Tag" }, rows.Select(r => r.RevitBuiltInParamId));
            Assert.Equal(new[] { "Gate Valve", "2\"", "V-999" }, rows.Select(r => r.RevitBuiltInParamActualValue));
            // Only the tag mismatches, V-999 against the part's V-101.
            Assert.Equal(new[] { false, false, true }, rows.Select(r => r.PropertyMismatch));
        }

        [Fact]
        public void MatchStatusComparesEachMappedPropertyWithItsOwnPnIDValue()
        {
            Guid sizeParam = new Guid("9e3f2a61-5c7d-4b8e-a1f0-2d6c4b8e9f13");
            host.Doc.AddSharedParameter(sizeParam, "PnID Size", ParameterType.Text, true, BuiltInCategory.OST_PipeAccessory);
            valve.SetParameterValue(sizeParam, "2\"");
            // The accessory property mapping is replaced with Tag and Size. The Size shared
            // parameter holds 2", so both properties match.
            TestHost.Commit(host.Doc, () => PnIDDataStorageUtils.SetPropertyMappingData(host.Doc, new Dictionary<int, string> {
                { (int)MappingType.ePipeAccessory, JsonConvert.SerializeObject(new[] { new PropertyMappingForJson(TestHost.TagParam, "Tag"), new PropertyMappingForJson(sizeParam, "Size") }) } }));
            host.Map(valvePart, valve);

            Assert.Equal(PartStatus.ePlacedAndMapped, app.GetPartStatus(valvePart));
        }

        [Fact]
        public void PipePartMatchComparesSizeInDocumentUnitsAndPipeType()
        {
            Pipe pipe = host.Doc.AddPipe(steel, 1.0 / 12);
            host.Map(pipePart, pipe);

            List<PnIdRevitPropertyMapping> rows = app.GetPartMatchStatus(pipePart);

            // A pipe part reports Size and its type name. A pipe of 1.0 / 12 feet reads as 1" in
            // document units, which mismatches the part's size.
            Assert.Equal(new[] { "Size", "ALL_MODEL_TYPE_NAME" }, rows.Select(r => r.RevitBuiltInParamId));
            Assert.Equal(new[] { "1\"", "Steel" }, rows.Select(r => r.RevitBuiltInParamActualValue));
            Assert.Equal(new[] { true, false }, rows.Select(r => r.PropertyMismatch));
            Assert.Equal(PartStatus.eHasMisMatchedProperty, app.GetPartStatus(pipePart));
        }

        [Fact]
        public void AccessoryOnThePipePartsPathIsReportedAsAdditional()
        {
            FamilyInstance strainer = host.Doc.AddFamilyInstance(host.Doc.AddFamilySymbol(host.Doc.AddFamily("Strainer", BuiltInCategory.OST_PipeAccessory), "Y"));
            Pipe first = host.Doc.AddPipe(steel, 2.0 / 12);
            Pipe second = host.Doc.AddPipe(steel, 2.0 / 12);
            Chain(pump, first, strainer, second, valve);
            host.Map(host.Part("1001"), pump);
            host.Map(valvePart, valve);

            List<string> names;
            Assert.True(app.DoesPipePartContainAdditionalParts(pipePart, 0, out names));
            // Each name is the type name and the family name, joined by a colon.
            Assert.Equal(new[] { "Y:Strainer" }, names);
        }

        [Fact]
        public void QueriesWithoutAnActiveDocumentAnswerEmpty()
        {
            host.Map(pipePart, host.Doc.AddPipe(steel, 2.0 / 12));
            // With no active document, every query gives its empty answer, even for a mapped part.
            host.UIApp.SetActiveDocument(null);

            Assert.Equal(PartStatus.eNotPlaced, app.GetPartStatus(pipePart));
            Assert.False(app.IsPartConnected(pipePart));
            Assert.Empty(app.GetPartMatchStatus(pipePart));
        }
    }
}
