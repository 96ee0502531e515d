/*
 * Code-behind for a settings control with three browse buttons. Each one opens a folder picker and
 * copies the chosen folder into its matching text box.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;

using PnIDModeler;

namespace RevitModelingHost.Views
{
  public partial class ContentUserControl : UserControl { 
    public ContentUserControl()
    {
      InitializeComponent();
    }

    private void DefaultPipingPathBrowseButton_Click(object sender, RoutedEventArgs e)
    {
      System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
      // The dialog result is not checked. The text box takes whatever SelectedPath holds when the
      // dialog closes, whichever button was used to close it.
      dialog.ShowDialog();
      this.DefaultPipingPath.Text = dialog.SelectedPath;
    }

    private void DefaultEquipmentPathBrowseButton_Click(object sender, RoutedEventArgs e)
    {
      System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
      dialog.ShowDialog();
      this.DefaultEquipmentPath.Text = dialog.SelectedPath;
    }

    private void DefaultPipeAccessoryPathBrowseButton_Click(object sender, RoutedEventArgs e)
    {
      System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
      dialog.ShowDialog();
      this.DefaultPipeAccessoryPath.Text = dialog.SelectedPath;
    }
  }
}
