/*
 * Exercises the settings pages' view models without WPF. Piping-system, object and property
 * mappings are built from the document and saved through PnIDDataStorageUtils inside a committed
 * transaction. They are then read back either by a fresh view model or by the static readers that
 * the placement uses. The Update...List calls fill the lists that rows take their choices from, so
 * they come before a view model is built or a row is added. The transfer tests copy mapped
 * families and pipe types into a second document and store mappings that point at the copies.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json;
using RevitModelingHost.RevitHelpers;
using RevitModelingHost.ViewModels;
using Xunit;
using MappingType = RevitModelingHost.ViewModels.TabbedObjectMappingViewModel.MappingType;

namespace RevitModelingHost.Tests
{
    /// <summary>
    /// The settings dialog's pages without the dialog (WPF): what its constructor, its save on OK
    /// and the transfer worker call, each against the document's settings storage.
    /// </summary>
    public class SettingsMappingTests
    {
        /// <summary>
        /// These are the mapping types whose lists are updated and whose mappings are saved and
        /// reloaded one type at a time.
        /// </summary>
        static readonly MappingType[] s_types = { MappingType.ePipe, MappingType.ePipeAccessory, MappingType.eMechanical };

        [Fact]
        public void PipingSystemMappingRoundTripsThroughTheSettingsStorage()
        {
            TestHost host = new TestHost();
            PipingSystemType water = host.Doc.AddPipingSystemType("Domestic Water");
            host.Doc.AddPipingSystemType("Hydronic Supply");

            // As the dialog's constructor: lists, then the stored (empty) settings.
            PipingSystemsViewModel.UpdateSystemMappingList(host.Doc);
            PipingSystemsViewModel vm = new PipingSystemsViewModel();
            vm.InitializeFromSystemMappingData(PnIDDataStorageUtils.GetSystemMappingData(host.Doc));
            // There is one row for each P&ID service, whatever is stored.
            Assert.Equal(new[] { "Process Water", "Steam" }, vm.CurrentSystemMapping.Select(m => m.PnIDServiceName));

            // Only the first service is mapped; the second keeps no system type.
            vm.CurrentSystemMapping[0].RevitSystemTypeID = water.Id;
            TestHost.Commit(host.Doc, () => PnIDDataStorageUtils.SetSystemMappingData(host.Doc, vm.getSystemMappingData()));

            // The placement reads the rows back; the unmapped service is not stored.
            SystemMapping stored = Assert.Single(SettingsDialogViewModel.getSystemMappingData(host.Doc));
            Assert.Equal("Process Water", stored.PnIDServiceName);
            Assert.Equal(water.Id, stored.RevitSystemTypeID);

            PipingSystemsViewModel reopened = new PipingSystemsViewModel();
            reopened.InitializeFromSystemMappingData(PnIDDataStorageUtils.GetSystemMappingData(host.Doc));
            // On reopening, the mapped row shows its type name and the unmapped one shows the
            // empty string.
            Assert.Equal(new[] { "Domestic Water", "" }, reopened.CurrentSystemMapping.Select(m => m.RevitSystemTypeName));
        }

        [Fact]
        public void ObjectMappingRoundTripsPerMappingTypeWithDisplayNamesFromTheProject()
        {
            TestHost host = new TestHost();
            PipeType pipeType = host.Doc.AddPipeType("Standard");
            Family valves = host.Doc.AddFamily("Valve Family", BuiltInCategory.OST_PipeAccessory);
            Family pumps = host.Doc.AddFamily("Pump Family", BuiltInCategory.OST_MechanicalEquipment);
            foreach (MappingType type in s_types)
                ObjectMappingViewModel.UpdateObjectMappingList(host.Doc, type);

            ObjectMappingViewModel vm = new ObjectMappingViewModel();
            // The display name "old name" is not kept; on reopening it is read from the project as
            // "Pipe".
            vm.PipeOMVM.CurrentObjectMapping.Add(new ObjectMapping(pipeType.Id, "Pipe", "old name", "", MappingType.ePipe, false));
            // One family for two classes, and one of them twice: both kept, the repeat stored once.
            vm.PipeAccessoryOMVM.CurrentObjectMapping.Add(new ObjectMapping(valves.Id, "GateValve", "Gate Valve", "", MappingType.ePipeAccessory, false));
            vm.PipeAccessoryOMVM.CurrentObjectMapping.Add(new ObjectMapping(valves.Id, "BallValve", "Ball Valve", "", MappingType.ePipeAccessory, false));
            vm.PipeAccessoryOMVM.CurrentObjectMapping.Add(new ObjectMapping(valves.Id, "GateValve", "Gate Valve", "", MappingType.ePipeAccessory, false));
            // An empty display name is filled in on reopening, here as "Centrifugal Pump".
            vm.EquipmentOMVM.CurrentObjectMapping.Add(new ObjectMapping(pumps.Id, "CentrifugalPump", "", "", MappingType.eMechanical, false));
            TestHost.Commit(host.Doc, () =>
            {
                foreach (MappingType type in s_types)
                    PnIDDataStorageUtils.SetObjectMappingData(host.Doc, type, vm.getObjectMappingData(type));
            });

            ObjectMappingViewModel reopened = new ObjectMappingViewModel();
            foreach (MappingType type in s_types)
                reopened.InitializeFromObjectMappingData(type, PnIDDataStorageUtils.GetObjectMappingData(host.Doc, type));
            Assert.Equal(new[] { "Pipe|Pipe|Standard" }, reopened.PipeOMVM.CurrentObjectMapping.Select(Row));
            // The accessory rows come back as BallValve then GateValve, and the repeated GateValve
            // row is gone.
            Assert.Equal(new[] { "BallValve|Ball Valve|Valve Family", "GateValve|Gate Valve|Valve Family" },
                reopened.PipeAccessoryOMVM.CurrentObjectMapping.Select(Row));
            Assert.Equal(new[] { "CentrifugalPump|Centrifugal Pump|Pump Family" }, reopened.EquipmentOMVM.CurrentObjectMapping.Select(Row));
            // The static reader also sees exactly two accessory rows.
            Assert.Equal(2, SettingsDialogViewModel.getObjectMappingData(host.Doc, MappingType.ePipeAccessory).Count);
        }

        [Fact]
        public void ARowAddedOnAFreshDocumentGetsItsClassAndIsFoundByThePlacement()
        {
            TestHost host = new TestHost();
            Family valves = host.Doc.AddFamily("Valve Family", BuiltInCategory.OST_PipeAccessory);
            ObjectMappingViewModel.UpdateObjectMappingList(host.Doc, MappingType.ePipeAccessory);
            ObjectMappingViewModel vm = new ObjectMappingViewModel();
            vm.PipeAccessoryOMVM.AddRowCommand.Execute(null);

            // As the grid's combo boxes: the chosen item's key.
            ObjectMapping row = vm.PipeAccessoryOMVM.CurrentObjectMapping.Single();
            // The grid's combo boxes bind by key, so the key is looked up from the display value
            // Gate Valve.
            row.PnIDClassName = row.PnIDClasses.Single(c => c.Value == "Gate Valve").Key;
            // Only one family is in the list, so its key is the one taken.
            row.RevitFamilyID = row.RevitFamilies.Keys.Single();
            TestHost.Commit(host.Doc, () => PnIDDataStorageUtils.SetObjectMappingData(host.Doc, MappingType.ePipeAccessory, vm.getObjectMappingData(MappingType.ePipeAccessory)));

            MappingType type;
            // The placement's lookup by class name finds the saved row, and its out parameter
            // gives the mapping type.
            ObjectMapping found = Assert.Single(PnIdPlacingEventHandler.getObjectMappingByPnIdClassName(host.Doc, "GateValve", out type));
            Assert.Equal(valves.Id + " Gate Valve", found.RevitFamilyID + " " + found.PnIDDisplayName);
        }

        static string Row(ObjectMapping m)
        {
            // Class, display name and family name are joined by "|" so that whole rows can be
            // compared as strings.
            return m.PnIDClassName + "|" + m.PnIDDisplayName + "|" + m.RevitFamilyName;
        }

        [Fact]
        public void RowsWithoutClassNameOrFamilyAreNotStored()
        {
            TestHost host = new TestHost();
            Family pumps = host.Doc.AddFamily("Pump Family", BuiltInCategory.OST_MechanicalEquipment);
            TabbedObjectMappingViewModel tab = new ObjectMappingViewModel().EquipmentOMVM;
            // Neither the blank added row nor the row with a family but an empty class name is
            // kept.
            tab.AddRowCommand.Execute(null);
            tab.CurrentObjectMapping.Add(new ObjectMapping(pumps.Id, "", "", "", MappingType.eMechanical, false));

            Assert.Empty(tab.getMappingData());
        }

        [Fact]
        public void PropertyMappingReadsBackAsSavedWithTheSharedTextParametersOfItsCategory()
        {
            TestHost host = new TestHost();
            SharedParameterElement valveTag = host.Doc.AddSharedParameter(Guid.NewGuid(), "Valve Tag", ParameterType.Text, true, BuiltInCategory.OST_PipeAccessory);
            // Service is bound to both categories, so it is offered on both the accessory and the
            // equipment rows.
            SharedParameterElement service = host.Doc.AddSharedParameter(Guid.NewGuid(), "Service", ParameterType.Text, true, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_MechanicalEquipment);
            SharedParameterElement equipmentTag = host.Doc.AddSharedParameter(Guid.NewGuid(), "Equipment Tag", ParameterType.Text, true, BuiltInCategory.OST_MechanicalEquipment);
            IDictionary<int, string> stored = new Dictionary<int, string>
            {
                { (int)MappingType.eMechanical, JsonConvert.SerializeObject(new[] { new PropertyMappingForJson(equipmentTag.GuidValue, "Tag"), new PropertyMappingForJson(service.GuidValue, "Service") }) },
                { (int)MappingType.ePipeAccessory, JsonConvert.SerializeObject(new[] { new PropertyMappingForJson(valveTag.GuidValue, "Tag") }) },
            };
            TestHost.Commit(host.Doc, () => PnIDDataStorageUtils.SetPropertyMappingData(host.Doc, stored));

            List<PropertyMapping> rows = SettingsDialogViewModel.getPropertyMappingData(host.Doc).ToList();
            // Rows follow the stored entries: each type in dictionary order, and within a type in
            // saved order, with parameter names read from the guids.
            Assert.Equal(new[] { "eMechanical Tag Equipment Tag", "eMechanical Service Service", "ePipeAccessory Tag Valve Tag" },
                rows.Select(r => r.MappingType + " " + r.PnIDPropertyName + " " + r.RevitPropertyName));
            // A row's choices are the shared text parameters bound to its type's category.
            Assert.Equal(new[] { "Equipment Tag", "Service" }, rows[0].RevitPropertyNames.Values);
            Assert.Equal(new[] { "Service", "Valve Tag" }, rows[2].RevitPropertyNames.Values);
        }

        [Fact]
        public void StoredPropertyMappingsReplaceTheRowsOfTheirTypeAndAnEmptyListLeavesThem()
        {
            TestHost host = new TestHost();
            // Its constructor builds a WPF view (ListCollectionView): the two default Tag rows it adds are set here.
            PropertyMappingViewModel vm = (PropertyMappingViewModel)FormatterServices.GetUninitializedObject(typeof(PropertyMappingViewModel));
            vm.CurrentPropertyMapping = new ObservableCollection<PropertyMapping> { new PropertyMapping(MappingType.eMechanical, "Tag", Guid.Empty), new PropertyMapping(MappingType.ePipeAccessory, "Tag", Guid.Empty) };
            // A default row has no parameter yet: the page shows no parameter name.
            Assert.Equal(new[] { "", "" }, vm.CurrentPropertyMapping.Select(r => r.RevitPropertyName));
            // The two default rows are saved as they are and read back below into the same view
            // model.
            TestHost.Commit(host.Doc, () => PnIDDataStorageUtils.SetPropertyMappingData(host.Doc, vm.getPropertyMappingData()));

            foreach (KeyValuePair<int, string> stored in PnIDDataStorageUtils.GetPropertyMappingData(host.Doc))
                vm.InitializeFromPropertyMappingData(stored.Key, stored.Value);
            // Loading a type's stored rows replaces that type's rows, so the defaults come back
            // once and are not doubled.
            Assert.Equal(new[] { "eMechanical Tag", "ePipeAccessory Tag" }, vm.CurrentPropertyMapping.Select(r => r.MappingType + " " + r.PnIDPropertyName));

            vm.InitializeFromPropertyMappingData((int)MappingType.eMechanical, JsonConvert.SerializeObject(new[] { new PropertyMappingForJson(Guid.NewGuid(), "Tag"), new PropertyMappingForJson(Guid.NewGuid(), "Service") }));
            // The new mechanical rows replace the old mechanical row and are appended after the
            // accessory row that remains.
            Assert.Equal(new[] { "ePipeAccessory Tag", "eMechanical Tag", "eMechanical Service" }, vm.CurrentPropertyMapping.Select(r => r.MappingType + " " + r.PnIDPropertyName));
        }

        [Fact]
        public void OnlyInstanceBoundTextParametersAreOffered()
        {
            TestHost host = new TestHost();
            host.Doc.AddSharedParameter(Guid.NewGuid(), "Valve Tag", ParameterType.Text, true, BuiltInCategory.OST_PipeAccessory);
            host.Doc.AddSharedParameter(Guid.NewGuid(), "Valve Weight", ParameterType.Number, true, BuiltInCategory.OST_PipeAccessory);
            host.Doc.AddSharedParameter(Guid.NewGuid(), "Valve Type Mark", ParameterType.Text, false, BuiltInCategory.OST_PipeAccessory);

            PropertyMapping row = new PropertyMapping(MappingType.ePipeAccessory, "Tag", Guid.Empty);
            // The Number parameter and the type-bound parameter are both left out.
            Assert.Equal(new[] { "Valve Tag" }, row.RevitPropertyNames.Values);
            // The pipe type gets no list at all: null, not an empty list.
            Assert.Null(new PropertyMapping(MappingType.ePipe, "Tag", Guid.Empty).RevitPropertyNames);
        }

        [Fact]
        public void TransferCopiesMappedFamiliesAndPipeTypesIntoTheTargetAndMapsThem()
        {
            TestHost host = new TestHost();
            PipeType pipeType = host.Doc.AddPipeType("Standard");
            Family valves = host.Doc.AddFamily("Valve Family", BuiltInCategory.OST_PipeAccessory);
            host.Doc.AddFamilySymbol(valves, "DN50");
            host.Doc.AddFamilySymbol(valves, "DN80");
            ObjectMappingViewModel source = new ObjectMappingViewModel();
            source.PipeOMVM.CurrentObjectMapping.Add(new ObjectMapping(pipeType.Id, "Pipe", "Pipe", "", MappingType.ePipe, false));
            source.PipeAccessoryOMVM.CurrentObjectMapping.Add(new ObjectMapping(valves.Id, "GateValve", "Gate Valve", "", MappingType.ePipeAccessory, false));
            source.PipeAccessoryOMVM.CurrentObjectMapping.Add(new ObjectMapping(valves.Id, "BallValve", "Ball Valve", "", MappingType.ePipeAccessory, false));
            Document target = host.UIApp.Application.CreateDocument("Target.rvt", "/models/Target.rvt", false);

            // As the transfer worker: storages, copy, save, in one transaction of the target.
            TestHost.Commit(target, () =>
            {
                // The storages are set up first, in the same transaction, before the saves below
                // write into them.
                PnIDDataStorageUtils.SetupDataStoragesOnDocumentOpened(target);
                // Transfer copies the mapped items into the target and returns a tab whose
                // getMappingData refers to the target's ids.
                PnIDDataStorageUtils.SetObjectMappingData(target, MappingType.ePipe, source.PipeOMVM.Transfer(host.Doc, target).getMappingData());
                PnIDDataStorageUtils.SetObjectMappingData(target, MappingType.ePipeAccessory, source.PipeAccessoryOMVM.Transfer(host.Doc, target).getMappingData());
            });

            // The family mapped by two rows is copied only once, and both rows point at the copy.
            Family copiedFamily = new FilteredElementCollector(target).OfClass(typeof(Family)).Cast<Family>().Single();
            Assert.Equal("Valve Family", copiedFamily.Name);
            Assert.Equal(new[] { copiedFamily.Id, copiedFamily.Id },
                SettingsDialogViewModel.getObjectMappingData(target, MappingType.ePipeAccessory).Select(m => m.RevitFamilyID));
            ObjectMapping pipe = Assert.Single(SettingsDialogViewModel.getObjectMappingData(target, MappingType.ePipe));
            Assert.Equal("Standard", target.GetElement(pipe.RevitFamilyID).Name);
            // The pipe row points at a copied PipeType that keeps the name Standard.
            Assert.IsType<PipeType>(target.GetElement(pipe.RevitFamilyID));
        }

        [Fact]
        public void ASecondTransferKeepsTheMappingsOnTheTargetsOwnSameNameFamily()
        {
            TestHost host = new TestHost();
            Family valves = host.Doc.AddFamily("Valve Family", BuiltInCategory.OST_PipeAccessory);
            host.Doc.AddFamilySymbol(valves, "DN50");
            TabbedObjectMappingViewModel source = new ObjectMappingViewModel().PipeAccessoryOMVM;
            source.CurrentObjectMapping.Add(new ObjectMapping(valves.Id, "GateValve", "Gate Valve", "", MappingType.ePipeAccessory, false));
            Document target = host.UIApp.Application.CreateDocument("Target.rvt", "/models/Target.rvt", false);
            TestHost.Commit(target, () => PnIDDataStorageUtils.SetupDataStoragesOnDocumentOpened(target));

            // The second transfer finds the same-name family left by the first and maps to it
            // instead of copying the family again.
            for (int i = 0; i < 2; i++)
                TestHost.Commit(target, () => PnIDDataStorageUtils.SetObjectMappingData(target, MappingType.ePipeAccessory, source.Transfer(host.Doc, target).getMappingData()));

            Family own = new FilteredElementCollector(target).OfClass(typeof(Family)).Cast<Family>().Single();
            // A single family in the target, and a single row pointing at it, show that nothing
            // was copied twice.
            Assert.Equal(own.Id, Assert.Single(SettingsDialogViewModel.getObjectMappingData(target, MappingType.ePipeAccessory)).RevitFamilyID);
        }
    }
}
