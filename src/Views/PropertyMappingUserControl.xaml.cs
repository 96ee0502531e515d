using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using PnIDModeler;

namespace RevitModelingHost.Views
{
  public partial class PropertyMappingUserControl : UserControl
  {
    public PropertyMappingUserControl()
    {
      InitializeComponent();
    }

    private void AddRowButton_Click(object sender, RoutedEventArgs e)
    {
      // By the time this function is called, the added row, which is automatically brought into view,
      // will have already done the datatemplate changing and will have the correct tag.
      ScrollLastRowIntoView();
    }

    private void RefreshRowsButton_Click(object sender, RoutedEventArgs e)
    {
      // By the time this function is called, the refreshed row, which is automatically brought into view,
      // will have already done the datatemplate changing and will have the correct tag.
      ScrollLastRowIntoView();
    }

    /// <summary>
    /// The collapsed TextBlock's Tag holds the index of the row that was added or refreshed. A null
    /// Tag or an index out of range throws, and that exception is swallowed so the scroll step just
    /// doesn't happen.
    /// </summary>
    private void ScrollLastRowIntoView()
    {
      try
      {
        int modifiedItemIndex = (int)DummyButtonForRouting.Tag;

        // An empty grid has no row to scroll to.
        if (this.MainDataGrid.Items.Count > 0)
        {
          this.MainDataGrid.ScrollIntoView(MainDataGrid.Items[modifiedItemIndex]);
        }
      }
      catch
      {
      }
    }

    // We handle the DummyButtonForRouting for scrolling added or refreshed rows into view.
    private void DummyButtonForRouting_SourceUpdated(object sender, DataTransferEventArgs e)
    {
      // Binding updates on the hidden TextBlock fire this handler when its Tag changes, so the
      // scroll follows the latest index.
      ScrollLastRowIntoView();
    }

    private void DummyButtonForRouting_TargetUpdated(object sender, DataTransferEventArgs e)
    {
      ScrollLastRowIntoView();
    }

    private void TextBlock_PreviewKeyUp(object sender, KeyEventArgs e)
    {
      // Key handling is shared with the settings dialog so that its behavior matches.
      RevitPnIDModelerSettingsDialog.TextBlockPreviewKeyUp(sender, e);
    }
  }
}
