/*
 * Settings dialog that switches its content screen by the option picked in mListViewOption. Each
 * item's Uid is mapped to a SettingsMappingType and passed to the SettingsDialogViewModel. When
 * loaded, the dialog strips its minimize and maximize buttons through Win32 style calls, which
 * need the window handle. It also supplies the static Tab-key helper that the grid user controls
 * use to start editing a cell.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.WPFFramework;
using RevitModelingHost.ViewModels;
using System.Windows.Input;
using Key = System.Windows.Input.Key;

namespace RevitModelingHost.Views
{
    /// <summary>
    /// Interaction logic for RevitPnIDModelerSettingsDialog.xaml
    /// </summary>
    public partial class RevitPnIDModelerSettingsDialog : ChildWindow
    {
        /// <summary>
        /// Win32 user32 imports used to read and rewrite the window style bits and to refresh the
        /// frame.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr lwndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        extern static IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        public RevitPnIDModelerSettingsDialog()
        {
            InitializeComponent();

            
            // The list starts with the first option selected; its SelectionChanged handler changes
            // the screen only if DataContext is already a SettingsDialogViewModel.
            mListViewOption.SelectedIndex = 0;
        }

        /// <summary>
        /// On Tab release, walks from the TextBlock to its templated ContentPresenter, then to the
        /// enclosing DataGridCell, and puts that cell into edit mode; if any link is missing,
        /// nothing happens.
        /// </summary>
        public static void TextBlockPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                var text = sender as TextBlock;
                if (text != null && text.TemplatedParent != null)
                {
                    var control = text.TemplatedParent as ContentPresenter;
                    if (control != null)
                    {
                        var cell = control.Parent as DataGridCell;
                        if (cell != null)
                        {
                            cell.IsEditing = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Window style index and bit masks for GetWindowLong/SetWindowLong, and flags for
        /// SetWindowPos.
        /// </summary>
        const int GWL_STYLE = -16;
        const int WS_MAXIMIZEBOX = 0x10000;
        const int WS_MINIMIZEBOX = 0x20000;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_FRAMECHANGED = 0x0020; // The frame changed: send WM_NCCALCSIZE

        /// <summary>
        /// Clears or sets the maximize and minimize bits together. For example, with mask 0x10000 |
        /// 0x20000 = 0x30000, a style containing 0x30000 loses exactly those bits when disabling.
        /// SetWindowPos with no-move, no-size and frame-changed redraws the caption without moving
        /// or resizing the window.
        /// </summary>
        private void DisableMaximizeBox(bool isDisable)
        {
            int iOldStyle;     
            const uint SwpFlags = SWP_NOMOVE | SWP_NOSIZE | SWP_FRAMECHANGED;

            // Get the window handle from WPF
            IntPtr hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            // Get the current window style
            iOldStyle = GetWindowLong(hWnd, GWL_STYLE);

            // Disable/Enable maximize and minimize button
            if (isDisable)
            {
                iOldStyle = iOldStyle & ~WS_MAXIMIZEBOX;
                iOldStyle = iOldStyle & ~WS_MINIMIZEBOX;
            }
            else
            {
                iOldStyle = iOldStyle | WS_MAXIMIZEBOX;
                iOldStyle = iOldStyle | WS_MINIMIZEBOX;
            }

            // Set the new window style
            SetWindowLong(hWnd, GWL_STYLE, iOldStyle);

            // Update the window non-client area to the new style
            SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0, SwpFlags);
        }

        /// <summary>
        /// By Loaded the window has a handle, which DisableMaximizeBox needs from
        /// WindowInteropHelper.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DisableMaximizeBox(true);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void mListViewOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = mListViewOption.SelectedItem as ListViewItem;

            if (item != null)
            {
                String strUID = item.Uid.ToString();
                if (!String.IsNullOrEmpty(strUID))
                {
                    var vm = DataContext as SettingsDialogViewModel;
                    if ( vm != null )
                    {
                        // A Uid that matches none of the cases leaves eInvalid, which is still
                        // passed on to UpdateContentScreen.
                        SettingsDialogViewModel.SettingsMappingType mappingType = SettingsDialogViewModel.SettingsMappingType.eInvalid;
                        switch (strUID)
                        {
                            case "uidPipingSystems":
                                mappingType = SettingsDialogViewModel.SettingsMappingType.ePipingSystems;                            
                                break;
                            case "uidObjectMapping":
                                mappingType = SettingsDialogViewModel.SettingsMappingType.eObjectMapping;                            
                                break;
                            case "uidPropertyMapping":
                                mappingType = SettingsDialogViewModel.SettingsMappingType.ePropertyMapping;
                                break;
                            
                        }
                        vm.UpdateContentScreen(mappingType);
                    }

                }

            }
        }

        /// <summary>
        /// Opens the Revit help page for this dialog by its help topic id.
        /// </summary>
        private void Hyperlink_RequestHelp(object sender, RoutedEventArgs e)
        {
            Utils.LaunchRevitHelp("HID_MEP_PNID_SETTINGS");
        }
    }
}
