/*
 * Base class for the settings view models; it raises PropertyChanged for a named property.
 */
using PnIDModeler.Models;
using RevitModelingHost.Resources;
using RevitModelingHost.RevitHelpers;
using System.ComponentModel;
using static RevitModelingHost.ViewModels.ObjectMappingViewModel;

namespace RevitModelingHost.ViewModels
{
    /// <summary>
    /// Base class for all ViewModels
    /// </summary>
    public class SettingsViewModel : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        public void RaisePropertyChanged(string propertyName)
        {
            // Copying the event into a local first means the null test and the call use the same
            // subscriber list.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
