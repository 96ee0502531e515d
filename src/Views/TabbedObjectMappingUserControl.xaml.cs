/*
 * Code-behind for the tabbed object mapping grid. Four filter buttons toggle the view model's
 * single FilteringType value. After each toggle, refreshFilterButtons raises change notifications
 * so the grid and the button states re-read their values. Row scrolling follows an index stored in
 * DummyButtonForRouting's Tag, and typing a key jumps to the first row whose display name starts
 * with it. BindingProxy lets a XAML resource hand a bound value to other bindings.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using RevitModelingHost.ViewModels;
using System.Windows.Input;
using System.Windows.Resources;

namespace RevitModelingHost.Views
{
    /// <summary>
    /// Interaction logic for TabbedObjectMappingUserControl.xaml
    /// </summary>
    public partial class TabbedObjectMappingUserControl : UserControl
    {
        public TabbedObjectMappingUserControl()
        {
            InitializeComponent();
        }

        private void AddRowButton_Click(object sender, RoutedEventArgs e)
        {
            ScrollLastRowIntoView();
        }

        private void RefreshRowsButton_Click(object sender, RoutedEventArgs e)
        {
            ScrollLastRowIntoView();
        }

        private void ScrollLastRowIntoView()
        {
            try
            {
                // Scrolls to the index held in the Tag; any failure, such as a missing Tag or an
                // index past the end, is swallowed.
                int rowIndex = (int)DummyButtonForRouting.Tag;
                if (MainDataGrid.Items.Count > 0)
                {
                    MainDataGrid.ScrollIntoView(MainDataGrid.Items[rowIndex]);
                }

            }
            catch
            {
                // user off on a different view
            }
        }
        private void DummyButtonForRouting_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            ScrollLastRowIntoView();
        }

        private void DummyButtonForRouting_TargetUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            ScrollLastRowIntoView();
        }

        private void TextBlock_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            RevitPnIDModelerSettingsDialog.TextBlockPreviewKeyUp(sender, e);
        }

        /// <summary>
        /// Must run after FilteringType changes. It re-raises the collection, each filter flag and
        /// every row's AccessoryMappingObjVisility so that bindings pick up the new filter.
        /// </summary>
        private void refreshFilterButtons(TabbedObjectMappingViewModel vm)
        {
            vm.RaisePropertyChanged("CurrentObjectMapping");
            vm.RaisePropertyChanged("IsFilteringNotMapped");
            vm.RaisePropertyChanged("IsFilteringVolve");
            vm.RaisePropertyChanged("IsFilteringFittingReducer");
            vm.RaisePropertyChanged("IsFilteringSpecialItem");

            // Rows are notified one by one because their visibility property lives on each
            // ObjectMapping, not on the view model.
            foreach (ObjectMapping objMapping in vm.CurrentObjectMapping)
            {
                objMapping.RaisePropertyChanged("AccessoryMappingObjVisility");
            }
        }
        /// <summary>
        /// Clicking NotMapped while IsFilteringNotMapped is true sets NoFilter; otherwise it sets
        /// NotMapped, replacing whatever FilteringType held before. The other three filter handlers
        /// follow the same pattern.
        /// </summary>
        private void Filter_NotMapped_Clicked(object sender, RoutedEventArgs e)
        {
            TabbedObjectMappingViewModel vm = this.DataContext as TabbedObjectMappingViewModel;
            if (vm.IsFilteringNotMapped)
                vm.FilteringType = TabbedObjectMappingViewModel.FilterType.NoFilter;
            else
                vm.FilteringType = TabbedObjectMappingViewModel.FilterType.NotMapped;

            refreshFilterButtons(vm);
        }

        private void Filter_Volve_Clicked(object sender, RoutedEventArgs e)
        {
            TabbedObjectMappingViewModel vm = this.DataContext as TabbedObjectMappingViewModel;
            if (vm.IsFilteringVolve)
                vm.FilteringType = TabbedObjectMappingViewModel.FilterType.NoFilter;
            else
                vm.FilteringType = TabbedObjectMappingViewModel.FilterType.Volve;
            refreshFilterButtons(vm);
        }

        private void Filter_Fitting_Clicked(object sender, RoutedEventArgs e)
        {
            TabbedObjectMappingViewModel vm = this.DataContext as TabbedObjectMappingViewModel;
            if (vm.IsFilteringFittingReducer)
                vm.FilteringType = TabbedObjectMappingViewModel.FilterType.NoFilter;
            else
                vm.FilteringType = TabbedObjectMappingViewModel.FilterType.FittingReducer;
            refreshFilterButtons(vm);
        }

        private void Filter_Special_Item_Clicked(object sender, RoutedEventArgs e)
        {
            TabbedObjectMappingViewModel vm = this.DataContext as TabbedObjectMappingViewModel;
            if (vm.IsFilteringSpecialItem)
                vm.FilteringType = TabbedObjectMappingViewModel.FilterType.NoFilter;
            else
                vm.FilteringType = TabbedObjectMappingViewModel.FilterType.SpecialItem;
            refreshFilterButtons(vm);
        }

        private void MainDataGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Matching uses the key's name as text, e.g. "M" for the M key, against the
            // upper-cased display name; the first match in grid order wins and the loop stops.
            var key = e.Key.ToString();

            // Keystrokes from an open combo box list are left for the combo box to handle.
            if(e.OriginalSource is ComboBoxItem)
            {
                return;
            }

            foreach (var option in MainDataGrid.Items)
            {
                var d = option as ObjectMapping;

                if (d.PnIDDisplayName.ToString().ToUpper().StartsWith(key))
                {
                    // Scrolling to the last row first brings the target row to the top when it is
                    // scrolled into view; updating layout after that makes the target row's
                    // container exist, so ContainerFromItem below does not return null for a row
                    // that was off screen.
                    MainDataGrid.ScrollIntoView(MainDataGrid.Items[MainDataGrid.Items.Count - 1]);
                    MainDataGrid.UpdateLayout();

                    MainDataGrid.SelectedItem = option;
                    MainDataGrid.ScrollIntoView(option);
                    MainDataGrid.UpdateLayout();
                    ((DataGridRow)MainDataGrid.ItemContainerGenerator.ContainerFromItem(option)).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    break;
                }
                else
                    continue;
            }
        }
    }

    /// <summary>
    /// Freezable holder for one object in the Data dependency property; an instance declared in
    /// resources can take a binding on Data and pass that value to other bindings that refer to the
    /// resource.
    /// </summary>
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable requires this factory to create new instances when copying.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// Registered with a null default, so Data is null until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
    }
}
