using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;

namespace RevitModelingHost.ViewModels
{
	/// <summary>
	/// The piping systems page: one row per diagram line service, each mapped to a Revit piping
	/// system type.
	/// </summary>
	public class PipingSystemsViewModel : SettingsViewModel
	{
		/// <summary>
		/// Piping system types of the settings' document and the services of its diagram project;
		/// rebuilt by UpdateSystemMappingList.
		/// </summary>
		static IDictionary<ElementId, string> s_PipingSystemTypes = new Dictionary<ElementId, string>();
		static List<string> s_PnIDServices = new List<string>();

		ObservableCollection<SystemMapping> _CurrentSystemMapping = new ObservableCollection<SystemMapping>();
		int _BrowseToIndex;

		public PipingSystemsViewModel()
		{
			AddRowCommand = new RelayCommand(new Action<object>(this.AddSystemMapping));
			RemoveRowCommand = new RelayCommand(new Action<object>(this.RemoveSystemMapping));
		}

		public ICommand AddRowCommand { get; private set; }
		public ICommand RemoveRowCommand { get; private set; }

		/// <summary>
		/// The row the view scrolls to.
		/// </summary>
		public int BrowseToIndex
		{
			get { return this._BrowseToIndex; }
			set
			{
				this._BrowseToIndex = value;
				this.RaisePropertyChanged("BrowseToIndex");
			}
		}

		public static IDictionary<ElementId, string> PipingSystemTypes
		{
			get { return s_PipingSystemTypes; }
		}

		public ObservableCollection<SystemMapping> CurrentSystemMapping
		{
			get { return this._CurrentSystemMapping; }
			set
			{
				this._CurrentSystemMapping = value;
				this.RaisePropertyChanged("CurrentSystemMapping");
			}
		}

		/// <summary>
		/// Stored pairs are keyed by piping system type id with the service as value. Every known
		/// service gets a row, mapped or not; stored services no longer in the project keep theirs.
		/// </summary>
		public void InitializeFromSystemMappingData(IDictionary<ElementId, string> mappingData)
		{
			this._CurrentSystemMapping.Clear();
			foreach (string service in s_PnIDServices)
			{
				ElementId systemTypeId = mappingData.Where(kvp => kvp.Value == service).Select(kvp => kvp.Key).FirstOrDefault();
				this._CurrentSystemMapping.Add(new SystemMapping(service, systemTypeId ?? ElementId.InvalidElementId, false));
			}
			foreach (var kvp in mappingData)
			{
				if (kvp.Key != ElementId.InvalidElementId && !string.IsNullOrEmpty(kvp.Value) && !s_PnIDServices.Contains(kvp.Value))
					this._CurrentSystemMapping.Add(new SystemMapping(kvp.Value, kvp.Key, false));
			}
		}

		/// <summary>
		/// Rows are one per service, so adding lists again, unmapped, the services whose rows were
		/// removed; the view then scrolls to the last row.
		/// </summary>
		void AddSystemMapping(object obj)
		{
			foreach (string service in s_PnIDServices)
			{
				if (!this._CurrentSystemMapping.Any(m => m.PnIDServiceName == service))
					this._CurrentSystemMapping.Add(new SystemMapping(service, ElementId.InvalidElementId, false));
			}
			this.BrowseToIndex = this._CurrentSystemMapping.Count - 1;
		}

		/// <summary>
		/// The command parameter is the row index; a removed row is not saved.
		/// </summary>
		void RemoveSystemMapping(object obj)
		{
			int index = (int)obj;
			if (index >= 0 && index < this._CurrentSystemMapping.Count)
				this._CurrentSystemMapping.RemoveAt(index);
		}

		/// <summary>
		/// Rows without a piping system type or a service are left out.
		/// </summary>
		public IDictionary<ElementId, string> getSystemMappingData()
		{
			IDictionary<ElementId, string> dataToSave = new Dictionary<ElementId, string>();
			foreach (SystemMapping mapping in this._CurrentSystemMapping)
			{
				if (mapping.RevitSystemTypeID != null && mapping.RevitSystemTypeID != ElementId.InvalidElementId && !string.IsNullOrEmpty(mapping.PnIDServiceName))
					dataToSave[mapping.RevitSystemTypeID] = mapping.PnIDServiceName;
			}
			return dataToSave;
		}

		/// <summary>
		/// Transfer piping system settings to other model: each mapped piping system type is
		/// copied into toDoc, where a type of the same name is kept instead (UseDestinationTypes),
		/// and the row is rebuilt with the id in toDoc. Rows without a type are carried over as they are.
		/// </summary>
		public void Transfer(Document fromDoc, Document toDoc, ref SettingsDialogViewModel toSettingsVM)
		{
			if (fromDoc == null || toDoc == null)
				return;

			toSettingsVM.PipingSystemsVM.CurrentSystemMapping.Clear();
			foreach (SystemMapping mapping in this._CurrentSystemMapping)
			{
				if (mapping.RevitSystemTypeID == null || mapping.RevitSystemTypeID == ElementId.InvalidElementId || fromDoc.GetElement(mapping.RevitSystemTypeID) == null)
				{
					toSettingsVM.PipingSystemsVM.CurrentSystemMapping.Add(mapping);
					continue;
				}

				CopyPasteOptions options = new CopyPasteOptions();
				options.SetDuplicateTypeNamesHandler(new DTHandler(DuplicateTypeAction.UseDestinationTypes));
				ICollection<ElementId> copiedIds = ElementTransformUtils.CopyElements(fromDoc, new List<ElementId> { mapping.RevitSystemTypeID }, toDoc, Transform.Identity, options);
				foreach (ElementId id in copiedIds)
				{
					if (toDoc.GetElement(id) is PipingSystemType)
					{
						toSettingsVM.PipingSystemsVM.CurrentSystemMapping.Add(new SystemMapping(mapping.PnIDServiceName, id, false));
						break;
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds the piping system types offered and the services listed, from the document and
		/// the diagram data already fetched for it. A null document leaves both empty.
		/// </summary>
		public static void UpdateSystemMappingList(Document doc)
		{
			IDictionary<ElementId, string> systemTypes = new Dictionary<ElementId, string>();
			List<string> services = new List<string>();
			if (doc != null)
			{
				foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).ToElements().OrderBy(e => e.Name))
					systemTypes[e.Id] = e.Name;

				PnIdModelerContext context = PnIdModelerContext.getPnIDModelerContext(doc.GetHashCode());
				if (context != null && context.SelectedProject != null)
				{
					PnIDKey projectKey = PnIDKey.NewProjectIdKey(context.SelectedProject.Id);
					ObservableCollection<DrawingInfoViewModel> drawings = context.getDrawingInfoList(projectKey);
					if (drawings != null)
					{
						foreach (DrawingInfoViewModel drawing in drawings)
						{
							ObservableCollection<LineInfoViewModel> lines = context.getLineInfoList(new PnIDKey(projectKey.ProjectId, drawing.DrawingId, null, null, null));
							if (lines == null)
								continue;
							foreach (LineInfoViewModel line in lines)
							{
								if (!string.IsNullOrEmpty(line.Service) && !services.Contains(line.Service))
									services.Add(line.Service);
							}
						}
					}
				}
			}
			services.Sort(StringComparer.CurrentCulture);
			s_PipingSystemTypes = systemTypes;
			s_PnIDServices = services;
		}
	}
}
