using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;

namespace RevitModelingHost.ViewModels
{
	/// <summary>
	/// One row of the object mapping grid: a Revit family (a pipe type for pipes) mapped to one
	/// diagram class. Rows are equal when family, class and mapping type are equal.
	/// </summary>
	public class ObjectMapping : SettingsViewModel, IEquatable<ObjectMapping>
	{
		/// <summary>
		/// Separates the parts of a stored "id&lt;sep&gt;name" pair.
		/// </summary>
		public const char _ObjectMappingSeparator = '|';

		ElementId _RevitFamilyID;
		string _PnIDClassName;

		public ObjectMapping(ElementId revitFamilyId, ObjectMappingPnIdInfo info, TabbedObjectMappingViewModel.MappingType mappingType, bool isAutoFill)
			: this(revitFamilyId, info.PnIDTableId, info.PnIDDisplayName, info.PnIDClassImage, mappingType, isAutoFill)
		{
		}

		public ObjectMapping(ElementId revitFamilyId, string pnIDClassName, string pnIDDisplayName, string pnIDClassImage, TabbedObjectMappingViewModel.MappingType mappingType, bool isAutoFill)
		{
			_RevitFamilyID = revitFamilyId;
			_PnIDClassName = pnIDClassName;
			PnIDDisplayName = pnIDDisplayName;
			PnIDClassImage = pnIDClassImage;
			MappingType = mappingType;
			IsAutoFill = isAutoFill;
		}

		public ElementId RevitFamilyID
		{
			get { return this._RevitFamilyID; }
			set
			{
				this._RevitFamilyID = value;
				this.RaisePropertyChanged("RevitFamilyID");
				this.RaisePropertyChanged("RevitFamilyName");
			}
		}

		/// <summary>
		/// Name of the mapped family, or pipe type, in the active document; empty when it is not
		/// found there.
		/// </summary>
		public string RevitFamilyName
		{
			get
			{
				Document doc = GlobalInfo.getActiveDocument();
				Element elem = (doc == null || _RevitFamilyID == null) ? null : doc.GetElement(_RevitFamilyID);
				return elem == null ? string.Empty : elem.Name;
			}
		}

		/// <summary>
		/// The families, or pipe types, of this row's mapping type that the grid offers.
		/// </summary>
		public IDictionary<ElementId, string> RevitFamilies
		{
			get { return ObjectMappingViewModel.getRevitFamilies(MappingType); }
		}

		/// <summary>
		/// The diagram classes (table id, display name) of the active document's project that the
		/// grid offers.
		/// </summary>
		public ObservableCollection<KeyValuePair<string, string>> PnIDClasses
		{
			get
			{
				var pnidModelerContext = PnIDModeler.Models.PnIdModelerContext.getPnIdModelerContext();
				if (pnidModelerContext != null)
					return pnidModelerContext.AvailablePnIDClasses;
				return null;
			}
		}

		/// <summary>
		/// Chosen in the grid by table id; the display name becomes the chosen class's.
		/// </summary>
		public string PnIDClassName
		{
			get { return this._PnIDClassName; }
			set
			{
				this._PnIDClassName = value;
				this.PnIDDisplayName = PnIDModeler.Models.PnIdModelerContext.getPnIdModelerContext().GetDisplayNameByTableId(value);
				this.RaisePropertyChanged("PnIDClassName");
				this.RaisePropertyChanged("PnIDDisplayName");
			}
		}

		public string PnIDDisplayName { get; private set; }
		public string PnIDClassImage { get; private set; }
		public TabbedObjectMappingViewModel.MappingType MappingType { get; private set; }
		public bool IsAutoFill { get; private set; }

		/// <summary>
		/// The accessory column is shown only for pipe accessory rows.
		/// </summary>
		public System.Windows.Visibility AccessoryMappingObjVisility
		{
			get
			{
				if (MappingType != TabbedObjectMappingViewModel.MappingType.ePipeAccessory)
					return System.Windows.Visibility.Collapsed;
				return System.Windows.Visibility.Visible;
			}
		}

		public bool Equals(ObjectMapping om)
		{
			if (om == null)
				return false;

			return this._RevitFamilyID == om._RevitFamilyID
				&& this.PnIDClassName == om.PnIDClassName
				&& this.MappingType == om.MappingType;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ObjectMapping);
		}

		public override int GetHashCode()
		{
			return (PnIDClassName ?? string.Empty).GetHashCode() ^ (int)MappingType;
		}
	}
}
