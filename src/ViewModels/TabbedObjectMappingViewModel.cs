/*
 * Edits the list of mappings from Revit family to P&ID class for one mapping type, saves it as
 * JSON per family, reloads it, and copies mapped families into another document. The constructor
 * records the type and path and obtains the row collection through BrowseAndGetPartFamilies, which
 * creates an empty collection when none exists. getMappingData and InitializeMappingData form the
 * save and load pair: the first groups rows by family id into JSON arrays of
 * ObjectMappingPnIdInfo, and the second expands them back into rows sorted by display name.
 * Transfer builds a separate tab whose family ids point at copies in the target document. The row
 * commands add, remove and refresh rows, and load family files into the active document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using PnIDModeler.ViewModels;
using System.Windows.Controls;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace RevitModelingHost.ViewModels
{
	public class TabbedObjectMappingViewModel : SettingsViewModel
	{
		ICommand _AddRowCommand;
		ICommand _RemoveRowCommand;

		/// <summary>
		/// While this stays eInvalid, Transfer returns null.
		/// </summary>
		MappingType _CurrentMappingType = MappingType.eInvalid;
		/// <summary>
		/// Passed to BrowseAndGetPartFamilies, which does not read it.
		/// </summary>
		string _CurrentPartFamilyPath;
		int _BrowseToIndex;

		ObservableCollection<ObjectMapping> _CurrentObjectMapping;

		/// <summary>
		/// Gets/Sets the AddRowCommand
		/// </summary>
		public ICommand AddRowCommand
		{
			get { return this._AddRowCommand; }
			set { this._AddRowCommand = value; }
		}

		/// <summary>
		/// Gets/Sets the RemoveRowCommand
		/// </summary>
		public ICommand RemoveRowCommand
		{
			get { return this._RemoveRowCommand; }
			set { this._RemoveRowCommand = value; }
		}

		public ICommand RefreshRowsCommand { get; set; }

		public ICommand LoadFamilyCommand { get; set; }



		/// <summary>
		/// Sets or gets the current object mapping type
		/// </summary>
		public TabbedObjectMappingViewModel.MappingType CurrentMappingType
		{
			get { return this._CurrentMappingType; }
			set
			{
				this._CurrentMappingType = value;
				this.RaisePropertyChanged("CurrentMappingType");
			}
		}
		/// <summary>
		/// Gets or sets the path to the current part family shared by all tabs on this view model
		/// </summary>
		public string CurrentPartFamilyPath
		{
			get { return this._CurrentPartFamilyPath; }
			set
			{
				this._CurrentPartFamilyPath = value;
				this.RaisePropertyChanged("CurrentPartFamilyPath");
			}
		}


		public int BrowseToIndex
		{
			get { return this._BrowseToIndex; }
			set
			{
				this._BrowseToIndex = value;
				this.RaisePropertyChanged("BrowseToIndex");
			}
		}

		public ObservableCollection<ObjectMapping> CurrentObjectMapping
		{
			get
			{
				return this._CurrentObjectMapping;
			}
			set
			{
				this._CurrentObjectMapping = value;
				this.RaisePropertyChanged("CurrentObjectMapping");
			}
		}

		/// <summary>
		/// The auto-property raises no change notification, so the four IsFiltering flags derived
		/// from it are not announced as changed either.
		/// </summary>
		public FilterType FilteringType { get; set; } = FilterType.NoFilter;

		public bool IsFilteringNotMapped => FilteringType == FilterType.NotMapped;
		public bool IsFilteringVolve => FilteringType == FilterType.Volve;
		public bool IsFilteringFittingReducer => FilteringType == FilterType.FittingReducer;

		public bool IsFilteringSpecialItem => FilteringType == FilterType.SpecialItem;

		/// <summary>
		/// The filter controls are shown only on the pipe accessory tab; Hidden keeps their layout
		/// space.
		/// </summary>
		public System.Windows.Visibility FilteringVisibility
		{
			get
			{
				if (CurrentMappingType != MappingType.ePipeAccessory)
					return System.Windows.Visibility.Hidden;
				return System.Windows.Visibility.Visible;
			}
		}

		/// <summary>
		/// Each valid family id maps to a JSON array of ObjectMappingPnIdInfo; rows with an invalid
		/// id or an empty class name are skipped. A later row for the same family is appended only
		/// if its PnIDTableId is not already in the stored array, and the array is deserialised and
		/// serialised again each time. For example, two rows for one family with different table
		/// ids give one key holding a two-element array.
		/// </summary>
		public IDictionary<ElementId, string> getMappingData()
		{
			IDictionary<ElementId, string> dataToSave = new Dictionary<ElementId, string>();

			foreach (var mapping in this._CurrentObjectMapping)
			{
				if (mapping.RevitFamilyID != ElementId.InvalidElementId && !string.IsNullOrEmpty(mapping.PnIDClassName))
				{
					if (dataToSave.ContainsKey(mapping.RevitFamilyID))
					{
						var infos = JsonConvert.DeserializeObject<List<ObjectMappingPnIdInfo>>(dataToSave[mapping.RevitFamilyID]);
						var mapInfo = new ObjectMappingPnIdInfo(mapping.PnIDClassName, mapping.PnIDDisplayName, mapping.PnIDClassImage);
						if (!infos.Any(info => info.PnIDTableId == mapInfo.PnIDTableId))
						{
							infos.Add(mapInfo);
							dataToSave[mapping.RevitFamilyID] = JsonConvert.SerializeObject(infos);
						}
					}
					else
					{
						List<ObjectMappingPnIdInfo> vm = new List<ObjectMappingPnIdInfo>();
						ObjectMappingPnIdInfo vmAdd = new ObjectMappingPnIdInfo(mapping.PnIDClassName, mapping.PnIDDisplayName, mapping.PnIDClassImage);
						vm.Add(vmAdd);
						dataToSave[mapping.RevitFamilyID] = JsonConvert.SerializeObject(vm);
					}
				}
			}

			return dataToSave;
		}

		/// <summary>
		/// The collection must already exist, which the constructor ensures. It is cleared, and
		/// then every valid entry becomes a row of this tab's type.
		/// </summary>
		public void InitializeMappingData(IDictionary<ElementId, string> mappingData)
		{
			this._CurrentObjectMapping.Clear();

			var pnidModelerContext = PnIDModeler.Models.PnIdModelerContext.getPnIdModelerContext();

			ObservableCollection<ObjectMapping> tempVMs = new ObservableCollection<ObjectMapping>();
			foreach (var kvp in mappingData)
			{

				if (kvp.Key != ElementId.InvalidElementId  && !string.IsNullOrEmpty(kvp.Value))
				{
					var infos = JsonConvert.DeserializeObject<List<ObjectMappingPnIdInfo>>(kvp.Value);
					foreach (var info in infos)
					{
						if (info != null)
						{
							// Replaces the stored display name with the current one from the P&ID
							// context when a name is found for the table id.
							if (info.PnIDTableId != null && pnidModelerContext != null)
							{
								var val = pnidModelerContext.GetDisplayNameByTableId(info.PnIDTableId);
								if (!string.IsNullOrEmpty(val))
									info.PnIDDisplayName = val;
							}

							var mapping = new ObjectMapping(kvp.Key, info, this.CurrentMappingType, false);
							
							tempVMs.Add(mapping);
						}
					}
				}
			}

			// Sorts across all families by display name, and rows with equal names keep their
			// input order.
			foreach(var vm in tempVMs.OrderBy(kk => kk.PnIDDisplayName))
			{
				this._CurrentObjectMapping.Add(vm);
			}
		}

		/// <summary>
		/// Transfer mapping to other model
		/// </summary>
		/// <param name="fromDoc">Coming from this model</param>
		/// <param name="toDoc">Copy the mapping to this model</param>
		public TabbedObjectMappingViewModel Transfer(Autodesk.Revit.DB.Document fromDoc, Autodesk.Revit.DB.Document toDoc)
		{
			// An eInvalid tab gives null. Otherwise the result is a new tab of the same type with
			// an empty path, holding only rows that are not auto-filled.
			if (this._CurrentMappingType == MappingType.eInvalid)
				return null;

			IList<ElementId> ids = new List<ElementId>();
			// Maps a source family id to its copy's id, so each family is copied once and later
			// rows for it reuse that copy.
			Dictionary<ElementId, ElementId> copiedOnes = new Dictionary<ElementId, ElementId>();

			TabbedObjectMappingViewModel copiedTab = new TabbedObjectMappingViewModel(this._CurrentMappingType, "");


			foreach (var mapping in this._CurrentObjectMapping)
			{
				if (mapping.IsAutoFill == false)
				{
					ICollection<ElementId> copiedIds = new List<ElementId>();
					ids.Clear();

					if (copiedOnes.ContainsKey(mapping.RevitFamilyID) == false)
					{
						var family = fromDoc.GetElement(mapping.RevitFamilyID) as Family;
						if (family != null)
						{
							// The copy set holds the family's symbols plus the family element
							// itself, without duplicates.
							var sids = family.GetFamilySymbolIds();
							if (sids != null && sids.Count > 0)
								foreach (var id in sids)
								{
									if (!ids.Contains(id))
										ids.Add(id);
								}
						}
						if (!ids.Contains(mapping.RevitFamilyID))
							ids.Add(mapping.RevitFamilyID);

						CopyPasteOptions options = new CopyPasteOptions();
						options.SetDuplicateTypeNamesHandler(new DTHandler(DuplicateTypeAction.UseDestinationTypes));
						try
						{

							copiedIds = ElementTransformUtils.CopyElements(fromDoc, ids, toDoc, Transform.Identity, options);
						}
						catch (Exception ex)
						{
							throw ex;
						}

						// The first copied element that is not a FamilySymbol, and that has no
						// category or one of these categories, becomes the row's target. If none
						// qualifies, the row is not copied and the family is not remembered, so a
						// later row for the same family copies it again.
						List<ElementId> cats = new List<ElementId>();
						cats.Add(new ElementId(BuiltInCategory.OST_PipeCurves));
						cats.Add(new ElementId(BuiltInCategory.OST_MechanicalEquipment));
						cats.Add(new ElementId(BuiltInCategory.OST_PipeAccessory));

						foreach (var id in copiedIds)
						{
							var copiedElement = toDoc.GetElement(id);
							if (copiedElement != null)
							{
								if (copiedElement.Category != null)
								{
									var catId = copiedElement.Category.Id;
									if (!cats.Contains(catId))
										continue;
								}

								if ((copiedElement is FamilySymbol) == false)
								{
									copiedOnes.Add(mapping.RevitFamilyID, copiedElement.Id);
									ObjectMapping tempMappingCopied = new ObjectMapping(copiedElement.Id, mapping.PnIDClassName, mapping.PnIDDisplayName, mapping.PnIDClassImage, this._CurrentMappingType, false);

									copiedTab.CurrentObjectMapping.Add(tempMappingCopied);
									break;
								}
							}
						}
					}
					else
					{
						var tempMappingCopied = new ObjectMapping(copiedOnes[mapping.RevitFamilyID], mapping.PnIDClassName, mapping.PnIDDisplayName, mapping.PnIDClassImage, this._CurrentMappingType, false);

						copiedTab.CurrentObjectMapping.Add(tempMappingCopied);
					}

				}
			}

			return copiedTab;
		}

		/// <summary>
		/// With forceUpdate, or when the list is missing or empty, the result of
		/// BrowseAndGetPartFamilies is assigned, which raises the CurrentObjectMapping
		/// notification.
		/// </summary>
		public void UpdateMappingsFromDisk(string path, bool forceUpdate)
		{
			this.CurrentPartFamilyPath = path;
			if (forceUpdate || this.CurrentObjectMapping == null || this.CurrentObjectMapping.Count == 0)
				this.CurrentObjectMapping = BrowseAndGetPartFamilies(path);


		}

		public TabbedObjectMappingViewModel(MappingType mappingType, string path)
		{
			this.AddRowCommand = new RelayCommand(new Action<object>(this.AddNewObjectMapping));
			this.RemoveRowCommand = new RelayCommand(new Action<object>(this.RemoveObjectMapping));
			this.RefreshRowsCommand = new RelayCommand(new Action<object>(this.RefreshObjectMapping));
			this.LoadFamilyCommand = new RelayCommand(new Action<object>(this.LoadFamily));

			this.CurrentPartFamilyPath = path;
			this.CurrentMappingType = mappingType;
			// Ensures the collection is non-null before any other member uses it.
			this.CurrentObjectMapping = BrowseAndGetPartFamilies(path);

			this.FilteringType = FilterType.NoFilter;
		}

		/// <summary>
		/// Whether an equal blank row already exists is decided by ObjectMapping's equality. If one
		/// is found, the view only moves to it.
		/// </summary>
		void AddNewObjectMapping(object obj)
		{
			var newRecord = new ObjectMapping(ElementId.InvalidElementId, string.Empty, string.Empty, string.Empty,  this.CurrentMappingType, false);
			if (this.CurrentObjectMapping.Contains(newRecord))
			{
				this.BrowseToIndex = this.CurrentObjectMapping.IndexOf(newRecord);
				return;
			}

			this.CurrentObjectMapping.Add(newRecord);
			this.RaisePropertyChanged("CurrentObjectMapping");
			this.BrowseToIndex = this.CurrentObjectMapping.Count - 1;
		}

		void RemoveObjectMapping(object obj)
		{
			// The command parameter must be a boxed int row index. An out-of-range index is
			// ignored.
			int index = (int)obj;

			if (index < 0 || index >= this.CurrentObjectMapping.Count)
				return;

			this.CurrentObjectMapping.RemoveAt(index);
			this.RaisePropertyChanged("CurrentObjectMapping");
		}

		void RefreshObjectMapping(object obj)
		{
			foreach (var element in BrowseAndGetPartFamilies(this.CurrentPartFamilyPath))
			{
				if (!this.CurrentObjectMapping.Contains(element))
				{
					this.CurrentObjectMapping.Add(element);
				}
			}
			this.RaisePropertyChanged("CurrentObjectMapping");
			// Moves the view to the last row.
			this.BrowseToIndex = this.CurrentObjectMapping.Count - 1;

		}

		/// <summary>
		/// Lets the user pick one or more .rfa files, starting in the family template folder. All
		/// of them are loaded in one transaction on the active document, and the lists for pipe,
		/// pipe accessory and mechanical are then updated. A cancelled dialog changes nothing.
		/// </summary>
		void LoadFamily(object obj)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.InitialDirectory = GlobalInfo.s_UIApplication.Application.FamilyTemplatePath;
			dlg.Filter = "rfa files (*.rfa)|*.rfa|All files (*.*)|*.*";
			dlg.FilterIndex = 1;
			dlg.RestoreDirectory = true;
			dlg.Multiselect = true;
			dlg.Title = RevitModelingHost.Resources.ResourceMain.LoadFamily;
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				using (Transaction t = new Transaction(GlobalInfo.getActiveDocument(), RevitModelingHost.Resources.ResourceMain.LoadFamily))
				{
					t.Start();

					Family family;
					foreach (var rfa in dlg.FileNames)
					{
						GlobalInfo.getActiveDocument().LoadFamily(rfa, out family);

					}
					t.Commit();
				}

				ObjectMappingViewModel.UpdateObjectMappingList(GlobalInfo.getActiveDocument(), TabbedObjectMappingViewModel.MappingType.ePipe);
				ObjectMappingViewModel.UpdateObjectMappingList(GlobalInfo.getActiveDocument(), TabbedObjectMappingViewModel.MappingType.ePipeAccessory);
				ObjectMappingViewModel.UpdateObjectMappingList(GlobalInfo.getActiveDocument(), TabbedObjectMappingViewModel.MappingType.eMechanical);

			}

		}
		/// <summary>
		/// Get the object mapping collection, creating it when missing
		/// </summary>
		/// <returns>Return the collection of object mapping information.</returns>
		ObservableCollection<ObjectMapping> BrowseAndGetPartFamilies(string rootFolder)
		{
			// Callers get this same collection instance each time, so assigning the result back to
			// CurrentObjectMapping keeps the existing rows.
			if (this._CurrentObjectMapping == null)
				this._CurrentObjectMapping = new ObservableCollection<ObjectMapping>();

			return this._CurrentObjectMapping;
		}


		/// <summary>
		/// Each value from 0 to 3 matches one IsFiltering flag; NoFilter is -1.
		/// </summary>
		public enum FilterType
		{
			NoFilter = -1,
			NotMapped = 0,
			Volve = 1,
			FittingReducer = 2,
			SpecialItem = 3,
		}

		/// <summary>
		/// The int values also serve as keys in the stored property mapping data (1 pipe accessory,
		/// 2 mechanical). eInvalid marks blank rows and a tab that Transfer will not copy.
		/// </summary>
		public enum MappingType
		{
			eInvalid = -1,
			ePipe = 0,
			ePipeAccessory = 1,
			eMechanical = 2,
		}
	}
}
