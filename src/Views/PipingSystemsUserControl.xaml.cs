/*
 * Code-behind for the piping systems grid. It scrolls MainDataGrid to a row index carried in
 * DummyButtonForRouting's Tag whenever that button's binding updates or a row is added. Tab key
 * releases go to the shared cell-editing helper, and a key press jumps to the first row whose
 * service name starts with the pressed key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using RevitModelingHost;
using RevitModelingHost.ViewModels;

namespace RevitModelingHost.Views
{
    /// <summary>
    /// Interaction logic for PipingSystemsUserControl.xaml
    /// </summary>
    public partial class PipingSystemsUserControl : System.Windows.Controls.UserControl
    {
        public PipingSystemsUserControl()
        {
            InitializeComponent();
        }
        private void ScrollLastRowIntoView()
        {

            try
            {
                // The target row index comes from the Tag, not from the item count; a missing or
                // non-int Tag or an out-of-range index throws, and the catch swallows it.
                int rowIndex = (int)DummyButtonForRouting.Tag;
                if (MainDataGrid.Items.Count > 0)
                {
                    MainDataGrid.ScrollIntoView(MainDataGrid.Items[rowIndex]);
                }

            } catch
            {
                // user off on a different view
            }

        }

        /// <summary>
        /// Binding updates on the hidden button act as a signal to scroll again, whichever
        /// direction the value moved.
        /// </summary>
        private void DummyButtonForRouting_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            ScrollLastRowIntoView();
        }

        private void DummyButtonForRouting_TargetUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            ScrollLastRowIntoView();
        }

        private void AddRowButton_Click(object sender, RoutedEventArgs e)
        {
            ScrollLastRowIntoView();
        }

        private void TextBlock_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            RevitPnIDModelerSettingsDialog.TextBlockPreviewKeyUp(sender, e);
        }

        private void MainDataGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Key names are compared as text: a letter key gives one letter such as "P", so rows
            // match by initial letter, while other keys give longer names such as "Enter".
            var key = e.Key.ToString();

            // Keys typed inside a combo box list are left to the combo box.
            if (e.OriginalSource is ComboBoxItem)
            {
                return;
            }

            foreach (var option in MainDataGrid.Items)
            {
                var d = option as SystemMapping;

                if (d.PnIDServiceFullName.ToString().ToUpper().StartsWith(key))
                {
                    // Scrolling to the end first brings the target row to the top when it is
                    // scrolled into view; updating layout after that realises its container, so
                    // the target row's container can be found and focused.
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
}
