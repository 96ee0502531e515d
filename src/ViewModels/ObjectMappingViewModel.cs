using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace RevitModelingHost.ViewModels
{
	/// <summary>
	/// The object mapping page: one tab for pipes, one for pipe accessories and one for mechanical
	/// equipment. Each call is handed to the tab of its mapping type.
	/// </summary>
	public class ObjectMappingViewModel : SettingsViewModel
	{
		/// <summary>
		/// Families, or pipe types, of the settings' document offered per mapping type; rebuilt by
		/// UpdateObjectMappingList.
		/// </summary>
		static Dictionary<TabbedObjectMappingViewModel.MappingType, IDictionary<ElementId, string>> s_RevitFamilies = new Dictionary<TabbedObjectMappingViewModel.MappingType, IDictionary<ElementId, string>>();

		public ObjectMappingViewModel()
		{
			PipeOMVM = new TabbedObjectMappingViewModel(TabbedObjectMappingViewModel.MappingType.ePipe, string.Empty);
			PipeAccessoryOMVM = new TabbedObjectMappingViewModel(TabbedObjectMappingViewModel.MappingType.ePipeAccessory, string.Empty);
			EquipmentOMVM = new TabbedObjectMappingViewModel(TabbedObjectMappingViewModel.MappingType.eMechanical, string.Empty);
		}

		public TabbedObjectMappingViewModel PipeOMVM { get; private set; }
		public TabbedObjectMappingViewModel PipeAccessoryOMVM { get; private set; }
		public TabbedObjectMappingViewModel EquipmentOMVM { get; private set; }

		TabbedObjectMappingViewModel getTab(TabbedObjectMappingViewModel.MappingType eMappingType)
		{
			switch (eMappingType)
			{
				case TabbedObjectMappingViewModel.MappingType.ePipe:
					return PipeOMVM;
				case TabbedObjectMappingViewModel.MappingType.ePipeAccessory:
					return PipeAccessoryOMVM;
				case TabbedObjectMappingViewModel.MappingType.eMechanical:
					return EquipmentOMVM;
			}
			return null;
		}

		public void InitializeFromObjectMappingData(TabbedObjectMappingViewModel.MappingType eMappingType, IDictionary<ElementId, string> mappingData)
		{
			TabbedObjectMappingViewModel tab = getTab(eMappingType);
			if (tab != null && mappingData != null)
				tab.InitializeMappingData(mappingData);
		}

		public IDictionary<ElementId, string> getObjectMappingData(TabbedObjectMappingViewModel.MappingType eMappingType)
		{
			TabbedObjectMappingViewModel tab = getTab(eMappingType);
			if (tab == null)
				return new Dictionary<ElementId, string>();
			return tab.getMappingData();
		}

		/// <summary>
		/// Copies each tab's families into toDoc; the target tabs then hold the copied rows only.
		/// </summary>
		public void TransferObjectMappingData(Document fromDoc, Document toDoc, ref SettingsDialogViewModel toSettingsVM)
		{
			if (fromDoc == null || toDoc == null)
				return;

			foreach (TabbedObjectMappingViewModel.MappingType eMappingType in new[] { TabbedObjectMappingViewModel.MappingType.ePipe, TabbedObjectMappingViewModel.MappingType.ePipeAccessory, TabbedObjectMappingViewModel.MappingType.eMechanical })
			{
				TabbedObjectMappingViewModel copied = getTab(eMappingType).Transfer(fromDoc, toDoc);
				TabbedObjectMappingViewModel target = toSettingsVM.ObjectMappingVM.getTab(eMappingType);
				target.CurrentObjectMapping.Clear();
				foreach (ObjectMapping mapping in copied.CurrentObjectMapping)
					target.CurrentObjectMapping.Add(mapping);
			}
		}

		public static IDictionary<ElementId, string> getRevitFamilies(TabbedObjectMappingViewModel.MappingType eMappingType)
		{
			IDictionary<ElementId, string> families;
			if (s_RevitFamilies.TryGetValue(eMappingType, out families))
				return families;
			return new Dictionary<ElementId, string>();
		}

		/// <summary>
		/// Rebuilds the list offered for one mapping type: the document's pipe types for pipes, its
		/// families of the pipe accessory or mechanical equipment category otherwise. A null
		/// document leaves the list empty.
		/// </summary>
		public static void UpdateObjectMappingList(Document doc, TabbedObjectMappingViewModel.MappingType eMappingType)
		{
			IEnumerable<Element> elements = new List<Element>();
			if (doc != null)
			{
				if (eMappingType == TabbedObjectMappingViewModel.MappingType.ePipe)
				{
					elements = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).ToElements();
				}
				else
				{
					ElementId categoryId = new ElementId(eMappingType == TabbedObjectMappingViewModel.MappingType.ePipeAccessory
						? BuiltInCategory.OST_PipeAccessory : BuiltInCategory.OST_MechanicalEquipment);
					elements = new FilteredElementCollector(doc).OfClass(typeof(Family)).ToElements()
						.Where(e => ((Family)e).FamilyCategoryId == categoryId);
				}
			}

			IDictionary<ElementId, string> families = new Dictionary<ElementId, string>();
			foreach (Element e in elements.OrderBy(e => e.Name))
				families[e.Id] = e.Name;
			s_RevitFamilies[eMappingType] = families;
		}
	}
}
