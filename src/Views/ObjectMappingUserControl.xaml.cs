/*
 * Code-behind for the object mapping view: the constructor builds the control from its XAML
 * through InitializeComponent, and a tab selection handler reads the DataContext as an
 * ObjectMappingViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using RevitModelingHost;
using RevitModelingHost.ViewModels;
using System.Windows.Controls.Primitives;

namespace RevitModelingHost.Views
{
    /// <summary>
    /// Interaction logic for ObjectMappingUserControl.xaml
    /// </summary>
    public partial class ObjectMappingUserControl : System.Windows.Controls.UserControl
    {
        public ObjectMappingUserControl()
        {
            InitializeComponent();
        }

        private void tbc_SelectionChanged(object sender, EventArgs e)
        {
            var vm = this.DataContext as ObjectMappingViewModel;
        }
    }
}
