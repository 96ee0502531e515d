/*
 * Keeps the editable list of mappings between P&ID property names and Revit shared parameter
 * GUIDs, shows it grouped by mapping type, and converts it to and from one JSON string per type.
 * The view model owns a single observable collection. The add and remove commands, Transfer,
 * getPropertyMappingData and InitializeFromPropertyMappingData all read or change that collection,
 * and GroupedPropertyMapping is a view over it built in the constructor. PropertyMapping is one
 * row; it looks up parameter names and candidate shared parameters in the active document each
 * time they are read. PropertyMappingForJson is the flat pair that is written to JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Collections;
using System.Resources;
using System.Windows.Input;
using Newtonsoft.Json;
using PnIDModeler.ViewModels;
using Autodesk.Revit.DB;

namespace RevitModelingHost.ViewModels
{
	public class PropertyMappingViewModel : SettingsViewModel
	{

		/// <summary>
		/// Backing list behind the grouped view, the row commands and the save and load methods; in
		/// a new instance the constructor fills it with two default rows.
		/// </summary>
		private ObservableCollection<PropertyMapping> _CurrentPropertyMapping;

		public static string s_InvalidPropertyValue = "?";

		/// <summary>
		/// Grouped on each row's MappingType property, so mechanical rows and pipe accessory rows
		/// fall under separate groups.
		/// </summary>
		public ICollectionView GroupedPropertyMapping { get; private set; }


		public ICommand AddRowCommand { get; set; }

		public ICommand RemoveRowCommand { get; set; }

		public static ObservableCollection<BuiltInParameter> AvailableRevitPropertyIDs { get; private set; }

		public PropertyMappingViewModel()
		{

			this.AddRowCommand = new RelayCommand(new Action<object>(this.AddNewPropertyMapping));
			this.RemoveRowCommand = new RelayCommand(new Action<object>(this.RemovePropertyMapping));

			// The backing field is private and is not assigned before this point, so a new
			// instance always gets the two default Tag rows, one per supported type, both with an
			// empty GUID.
			if (this.CurrentPropertyMapping == null)
			{
				this.CurrentPropertyMapping = new ObservableCollection<PropertyMapping>();
				this.CurrentPropertyMapping.Add(new PropertyMapping(TabbedObjectMappingViewModel.MappingType.eMechanical, RevitModelingHost.Resources.ResourceMain.Tag, Guid.Empty));
				this.CurrentPropertyMapping.Add(new PropertyMapping(TabbedObjectMappingViewModel.MappingType.ePipeAccessory, RevitModelingHost.Resources.ResourceMain.Tag, Guid.Empty));
			}

            // The view wraps the collection created above, and it tracks row additions and
            // removals through the collection's change notifications.
            GroupedPropertyMapping = new ListCollectionView(this.CurrentPropertyMapping);
			this.GroupedPropertyMapping.GroupDescriptions.Add(new PropertyGroupDescription("MappingType"));
		}

		public ObservableCollection<PropertyMapping> CurrentPropertyMapping
		{
			get
			{
				return this._CurrentPropertyMapping;
			}
			set
			{
				this._CurrentPropertyMapping = value;
				this.RaisePropertyChanged("CurrentPropertyMapping");
			}
		}

		int _BrowseToIndex;

		public int BrowseToIndex
		{
			get
			{
				return this._BrowseToIndex;
			}
			set
			{
				this._BrowseToIndex = value;
				this.RaisePropertyChanged("BrowseToIndex");
			}
		}

		/// <summary>
		/// The command parameter must be a boxed int row index. An out-of-range index is ignored,
		/// while a non-int parameter throws on the cast.
		/// </summary>
		void RemovePropertyMapping(object obj)
		{
			int index = (int)obj;

			if (index < 0 || index >= this.CurrentPropertyMapping.Count)
				return;

			this.CurrentPropertyMapping.RemoveAt(index);
			this.RaisePropertyChanged("CurrentPropertyMapping");
		}

		/// <summary>
		/// The new row has type eInvalid, an empty name and an empty GUID. Contains uses
		/// PropertyMapping.Equals, so if such a blank row already exists, the view only moves to it
		/// and no second identical blank row is added.
		/// </summary>
		void AddNewPropertyMapping(object obj)
		{
			var newRecord = new PropertyMapping(TabbedObjectMappingViewModel.MappingType.eInvalid, string.Empty, Guid.Empty);
			if (this.CurrentPropertyMapping.Contains(newRecord))
			{
				this.BrowseToIndex = this.CurrentPropertyMapping.IndexOf(newRecord);
				return;
			}

			this.CurrentPropertyMapping.Add(newRecord);
			this.RaisePropertyChanged("CurrentPropertyMapping");
			// Points at the appended row; for example, with 2 existing rows the new row is at
			// index 2.
			this.BrowseToIndex = this.CurrentPropertyMapping.Count - 1;
		}

		/// <summary>
		/// Transfer property settings to other model
		/// </summary>
		/// <param name="fromDoc">Coming from this model</param>
		/// <param name="toDoc">Copy the settings to this model</param>
		/// <param name="toSettingsVM">Made a copy of that 'PropertyMappingVM'</param>
		public void Transfer(Autodesk.Revit.DB.Document fromDoc, Autodesk.Revit.DB.Document toDoc, ref SettingsDialogViewModel toSettingsVM)
		{
			// When either document is null the target list is left untouched; otherwise it is
			// emptied and rebuilt from this list.
			if (fromDoc == null || toDoc == null)
				return;

			toSettingsVM.PropertyMappingVM.CurrentPropertyMapping.Clear();

			foreach (var prop in this._CurrentPropertyMapping)
			{
				var sharedParam = SharedParameterElement.Lookup(toDoc, prop.RevitPropertyID);

				if (sharedParam != null)
				{
					toSettingsVM.PropertyMappingVM.CurrentPropertyMapping.Add(prop);
				}
				else
				{
					sharedParam = SharedParameterElement.Lookup(fromDoc, prop.RevitPropertyID);

					if (sharedParam != null)
					{
						IList<ElementId> ids = new List<ElementId>();
						ICollection<ElementId> copiedIds = new List<ElementId>();

						ids.Clear();
						ids.Add(sharedParam.Id);
						if (ids.Count > 0)
						{
							CopyPasteOptions options = new CopyPasteOptions();
							// On a duplicate type name during the copy, the handler is set to keep
							// the destination document's types.
							options.SetDuplicateTypeNamesHandler(new DTHandler(DuplicateTypeAction.UseDestinationTypes));
							try
							{
								copiedIds = ElementTransformUtils.CopyElements(fromDoc, ids, toDoc, Transform.Identity, options);
							}
							catch (Exception ex)
							{
								throw ex;
							}

							// Only the first copied SharedParameterElement produces a row. If none
							// of the copied ids is one, this mapping is dropped from the target
							// list.
							foreach (var id in copiedIds)
							{
								var copiedElement = toDoc.GetElement(id) as SharedParameterElement;
								if (copiedElement != null)
								{
									toSettingsVM.PropertyMappingVM.CurrentPropertyMapping.Add(new PropertyMapping(prop.MappingType, prop.PnIDPropertyName, copiedElement.GuidValue));
									break;
								}

							}
						}
					}
					else
					{
					    toSettingsVM.PropertyMappingVM.CurrentPropertyMapping.Add(prop);
					}
				}
			}
		}




		/// <summary>
		/// Returns a dictionary that maps the int value of the type (2 mechanical, 1 pipe
		/// accessory) to a JSON array of GUID and name pairs. Rows with an empty GUID, an empty
		/// name or another type are skipped. Serialising a list never yields an empty string (an
		/// empty list gives "[]"), so both keys are always present. For example, one valid
		/// mechanical row gives key 2 with a one-element array and key 1 with "[]".
		/// </summary>
		internal IDictionary<int, string> getPropertyMappingData()
		{
			IDictionary<int, string> dataToSave = new Dictionary<int, string>();
			
			string mechStr = "";
			string pipeAccessoryStr = "";

			List<PropertyMappingForJson> mechanicalList = new List<PropertyMappingForJson>();
			List<PropertyMappingForJson> pipeAccessoryList = new List<PropertyMappingForJson>();

			foreach (var mapping in CurrentPropertyMapping)
			{
				if (mapping == null || mapping.RevitPropertyID == Guid.Empty || string.IsNullOrEmpty(mapping.PnIDPropertyName))
					continue;

				PropertyMappingForJson pp = new PropertyMappingForJson(mapping.RevitPropertyID, mapping.PnIDPropertyName);

				if (mapping.MappingType == TabbedObjectMappingViewModel.MappingType.eMechanical)
				{
					mechanicalList.Add(pp);
				}
				else if(mapping.MappingType == TabbedObjectMappingViewModel.MappingType.ePipeAccessory)
				{
					pipeAccessoryList.Add(pp);

				}

			}

			mechStr = Newtonsoft.Json.JsonConvert.SerializeObject(mechanicalList);
			if (string.IsNullOrEmpty(mechStr) == false)
			{
				dataToSave.Add((int)TabbedObjectMappingViewModel.MappingType.eMechanical, mechStr);
			}

			pipeAccessoryStr = Newtonsoft.Json.JsonConvert.SerializeObject(pipeAccessoryList);
			if (string.IsNullOrEmpty(pipeAccessoryStr) == false)
			{
				dataToSave.Add((int)TabbedObjectMappingViewModel.MappingType.ePipeAccessory, pipeAccessoryStr);
			}

			return dataToSave;
		}

		/// <summary>
		/// The rows of the matching type are replaced by one row per deserialised entry; an empty
		/// list leaves them as they are.
		/// </summary>
		internal void InitializeFromPropertyMappingData(int nMappingType, string propertyData)
		{
			// The JSON must be an array of objects with SharedParamGUID and PnIDPropertyName.
			// Newtonsoft builds each entry through the PropertyMappingForJson constructor, whose
			// parameter names match those keys.
			if (string.IsNullOrEmpty(propertyData))
				return;
			
			// 2 is mechanism
			// 1 is pipe accessory
			var storedRows = JsonConvert.DeserializeObject<List<PropertyMappingForJson>>(propertyData);
			if (storedRows.Count == 0)
				return;
			// ToList takes a snapshot first, because removing from the live collection while the
			// Where query enumerates it would throw. Rows of other types keep their order, and the
			// new rows are appended at the end.
			foreach (var mapping in CurrentPropertyMapping.Where(m => (int)m.MappingType == nMappingType).ToList())
			{
				CurrentPropertyMapping.Remove(mapping);
			}
			foreach (var storedRow in storedRows)
			{
				CurrentPropertyMapping.Add(new PropertyMapping((TabbedObjectMappingViewModel.MappingType)nMappingType, storedRow.PnIDPropertyName, storedRow.SharedParamGUID));
			}

		}



	}


	/// <summary>
	/// Flat pair stored in the saved JSON. Its property names are the JSON keys, so renaming them
	/// stops earlier saved data from being read back.
	/// </summary>
	public class PropertyMappingForJson
	{
		public PropertyMappingForJson(Guid sharedParamGUID, string pnIDPropertyName)
		{
			this.SharedParamGUID = sharedParamGUID;
			this.PnIDPropertyName = pnIDPropertyName;
		}
		public Guid SharedParamGUID { get; set; }
		public string PnIDPropertyName { get; set; }
	}

	/// <summary>
	/// One editable mapping row. Equality covers type, name and GUID.
	/// </summary>
	public class PropertyMapping : SettingsViewModel, IEquatable<PropertyMapping>
	{
		string _PnIDPropertyName;
		Guid _RevitPropertyID;

		public string PnIDPropertyName
		{
			get { return this._PnIDPropertyName; }
			set { this._PnIDPropertyName = value; this.RaisePropertyChanged("PnIDPropertyName"); }
		}

		public Guid RevitPropertyID
		{
			get { return this._RevitPropertyID; }
			set
			{
				// Raises a notification only on a real change, unlike PnIDPropertyName, which
				// raises one on every set.
				if (this._RevitPropertyID != value)
				{
					this._RevitPropertyID = value;
					this.RaisePropertyChanged("RevitPropertyID");
				}
			}
		}

		public string RevitPropertyName
		{
			get
			{
				// This looks up the GUID in the active document on every read; an empty or unknown
				// GUID gives an empty name.
				SharedParameterElement sharedParameter = SharedParameterElement.Lookup(GlobalInfo.getActiveDocument(), this._RevitPropertyID);
				return sharedParameter == null ? string.Empty : sharedParameter.Name;
			}
		}

		/// <summary>
		/// Assigned only in the constructors; outside this class it is read-only through
		/// MappingType.
		/// </summary>
		TabbedObjectMappingViewModel.MappingType _MappingType;

		/// <summary>
		/// Compares the type, the name with ordinal string equality, and the GUID. Contains and
		/// IndexOf in the add command rely on this.
		/// </summary>
		public bool Equals(PropertyMapping om)
		{
			if (om == null)
				return false;

			if (this._MappingType == om._MappingType
			 && this._PnIDPropertyName == om._PnIDPropertyName
			 && this._RevitPropertyID == om._RevitPropertyID
			 )
				return true;

			return false;
		}


		/// <summary>
		/// Produces "GUID, separator, name", the form that the two-argument constructor splits. It
		/// returns an empty string if either the GUID or the name is missing.
		/// </summary>
		internal string AsString()
		{
			string res = "";
			if (this.RevitPropertyID != Guid.Empty && !string.IsNullOrEmpty(this.PnIDPropertyName))
				res = this.RevitPropertyID.ToString() + ObjectMapping._ObjectMappingSeparator + this.PnIDPropertyName;
			return res;
		}


		/// <summary>
		/// Returns the context's own collection, or null when no P&amp;ID modeler context exists.
		/// </summary>
		public ObservableCollection<string> PnIDPropertyNames
		{
			get
			{
				var pnidModelerContext = PnIDModeler.Models.PnIdModelerContext.getPnIdModelerContext();
				if (pnidModelerContext != null)
				   return pnidModelerContext.AvailablePnIDPropertyNames;
				return null;

			}
		}

		public TabbedObjectMappingViewModel.MappingType MappingType => this._MappingType;

		/// <summary>
		/// Offers text shared parameters bound to the category that matches the row type. Types
		/// other than pipe accessory and mechanical get null.
		/// </summary>
		public Dictionary<Guid, string> RevitPropertyNames
		{
			get
			{
				switch (this._MappingType)
				{
					case TabbedObjectMappingViewModel.MappingType.ePipeAccessory:
						return getSharedParamByCategory(BuiltInCategory.OST_PipeAccessory);
					case TabbedObjectMappingViewModel.MappingType.eMechanical:
						return getSharedParamByCategory(BuiltInCategory.OST_MechanicalEquipment);
				}
				return null;
			}
		}

		/// <summary>
		/// Scans every shared parameter in the active document. It keeps those bound as instance
		/// parameters to categoryId whose type is Text, and fills the result in ascending name
		/// order. If a GUID is seen twice, the last name wins.
		/// </summary>
		public Dictionary<Guid, string> getSharedParamByCategory(BuiltInCategory categoryId)
		{
			var collector = new FilteredElementCollector(GlobalInfo.getActiveDocument());
			collector.OfClass(typeof(SharedParameterElement));
			var sharedParameters = collector.Cast<SharedParameterElement>();

			Dictionary<Guid, string> allNames = new Dictionary<Guid, string>();
			foreach (SharedParameterElement e in sharedParameters)
			{
				var definition = e.GetDefinition();
				var binding = GlobalInfo.getActiveDocument().ParameterBindings[definition] as InstanceBinding;
				if (binding == null)
					continue;

				var category = GlobalInfo.getActiveDocument().Settings.Categories[categoryId];
				if (binding.Categories.Contains(category) && definition.ParameterType == ParameterType.Text)
					allNames[e.GuidValue] = e.Name;
			}

			var results = new Dictionary<Guid, string>();
			foreach (var name in allNames.OrderBy(tt => tt.Value))
				results.Add(name.Key, name.Value);

			return results;
		}

		/// <summary>
		/// A null or empty string, or fewer than two parts, leaves the row at defaults: type 0
		/// (ePipe), an empty GUID and a null name. Parts after the second are ignored, and a first
		/// part that is not a GUID makes Guid.Parse throw.
		/// </summary>
		public PropertyMapping(TabbedObjectMappingViewModel.MappingType mappingType, string pairStr)
		{
			if (pairStr == null || string.IsNullOrEmpty(pairStr))
				return;

			var parts = pairStr.Split(ObjectMapping._ObjectMappingSeparator);

			if (parts == null || parts.Count() < 2)
				return;

			this._MappingType = mappingType;
			this.RevitPropertyID = Guid.Parse(parts[0]);
			this.PnIDPropertyName = parts[1];

		}

		/// <summary>
		/// Passing Guid.Empty raises no RevitPropertyID notification, because the field already
		/// holds that value.
		/// </summary>
		public PropertyMapping(TabbedObjectMappingViewModel.MappingType mappingType, string pnIDPropertyName, Guid revitPropertyID)
		{
			this._MappingType = mappingType;
			this.PnIDPropertyName = pnIDPropertyName;
			this.RevitPropertyID = revitPropertyID;
		}
	}
}
