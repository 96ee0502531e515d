using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitModelingHost.ViewModels
{
	/// <summary>
	/// One row of the piping systems grid: a diagram line service mapped to a Revit piping system
	/// type.
	/// </summary>
	public class SystemMapping : SettingsViewModel
	{
		ElementId _RevitSystemTypeID;

		public SystemMapping(string pnIDServiceName, ElementId revitSystemTypeID, bool isAutoFill)
		{
			PnIDServiceName = pnIDServiceName;
			_RevitSystemTypeID = revitSystemTypeID;
			IsAutoFill = isAutoFill;
		}

		public string PnIDServiceName { get; private set; }

		/// <summary>
		/// The service as the grid shows it.
		/// </summary>
		public string PnIDServiceFullName
		{
			get { return PnIDServiceName; }
		}

		public ElementId RevitSystemTypeID
		{
			get { return this._RevitSystemTypeID; }
			set
			{
				this._RevitSystemTypeID = value;
				this.RaisePropertyChanged("RevitSystemTypeID");
				this.RaisePropertyChanged("RevitSystemTypeName");
			}
		}

		/// <summary>
		/// Name of the mapped type among those offered; empty when it is not offered.
		/// </summary>
		public string RevitSystemTypeName
		{
			get
			{
				string name;
				return _RevitSystemTypeID != null && RevitSystemTypes.TryGetValue(_RevitSystemTypeID, out name) ? name : string.Empty;
			}
		}

		/// <summary>
		/// The piping system types the grid offers.
		/// </summary>
		public IDictionary<ElementId, string> RevitSystemTypes
		{
			get { return PipingSystemsViewModel.PipingSystemTypes; }
		}

		public bool IsAutoFill { get; private set; }
	}
}
