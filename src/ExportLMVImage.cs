using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Forms;
using System.Xml.Serialization;
using PnIDModeler.ViewModels;
using PnIDModeler;
using System.Data.SqlTypes;
using System.Windows;

namespace RevitModelingHost
{
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ExportLMVImage : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                                    ref string message, ElementSet elements)
        {
            // The suffix keeps this capture's default name apart from the panel capture's for the
            // same page, e.g. "Proj-Dwg1" becomes "Proj-Dwg1-LMV.png".
            string projectName = ExportUtil.GetDefaultExportFileName();
            if (string.IsNullOrEmpty(projectName))
                projectName = "PnIdModeler-LMV.png";
            else
                projectName += "-LMV.png";

            ExportUtil.ExportUIImage(ESW_ViewerPanel.getBrowserView(), projectName);
            
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    public class ExportUtil
    {
        /// <summary>
        /// Renders the element at its current on-screen size and device DPI, then asks where to
        /// save it. A null element does nothing, and cancelling the dialog writes nothing.
        /// </summary>
        public static void ExportUIImage(FrameworkElement frameworkElement, string defaultImageFileName)
        {
            if(frameworkElement != null)
            {
                // Casting truncates fractional sizes, so 300.7 becomes 300.
                int height = (int)frameworkElement.ActualHeight;
                int width = (int)frameworkElement.ActualWidth;

                // PresentationSource.FromVisual returns null for an element that is not in a
                // displayed visual tree, so the element is assumed to be shown.
                Matrix m = PresentationSource.FromVisual(frameworkElement).CompositionTarget.TransformToDevice;
                // Converts the device transform to DPI: a 1.5 scale gives 144 DPI, which keeps the
                // image from being blurred or cropped on scaled displays.
                double dpiX = m.M11 * 96;
                double dpiY = m.M22 * 96;

                /************
                PixelFormat [WPF-CSharp]
                    http://msdn.microsoft.com/en-us/library/system.windows.media.pixelformats.aspx
                    Each member of the PixelFormats class specifies the number of bits per pixel and indicates whether the pixel format is indexed. An indexed format indicates the pixel value is an index to an entry in a palette. A non-indexed format means the pixel value directly represents a color. One member specifies whether the bitmap has an alpha channel and whether the alpha is premultiplied. A premultiplied-format means there is a performance optimization because the 32-bit pixel value format is already multiplied by the alpha value.  
                    Each format is named arbitrarily Format + BitsPerPixel + BGR/RGB or bitmap-type. Some formats end with P or Pre. A format name that ends with P denotes a pixel format that has an alpha channel with premultiplied alpha. A format that does not end with P denotes a pixel format that either doesn't have an alpha channel, has an alpha channel that is not premultiplied, or is an indexed format. Format1bppIndexed is the only format that ends with Pre. The Pre suffix was not applied because the name would exceed the maximum 32 character limitation.
                ************/

                // Create a render bitmap of the element's size in device pixels and push the
                // surface to it.
                RenderTargetBitmap renderTarget =
                    new RenderTargetBitmap((int)(width * m.M11),
                                           (int)(height * m.M22),
                                           dpiX,
                                           dpiY,
                                           PixelFormats.Pbgra32);
                // The capture is taken before the save dialog opens, so it shows the element as it
                // was when the command ran.
                renderTarget.Render(frameworkElement);

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "Image files (*.png;*.gif;*.jpg)|*.png;*.gif;*.jpg|All files (*.*)|*.*";
                saveFileDialog.FileName = defaultImageFileName;

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string fileName = saveFileDialog.FileName;
                    // Extensions are matched in lower case, so ".PNG" selects the PNG encoder.
                    string extension = Path.GetExtension(fileName).ToLower();

                    BitmapEncoder encoder;

                    switch (extension)
                    {
                        case ".gif":
                            encoder = new GifBitmapEncoder();
                            break;

                        case ".png":
                            encoder = new PngBitmapEncoder();
                            break;

                        case ".jpg":
                            encoder = new JpegBitmapEncoder();
                            break;

                        // Extensions not handled above, ".jpeg" included, get PNG data whatever
                        // the file name says.
                        default:
                            encoder = new PngBitmapEncoder();
                            break;
                    }

                    encoder.Frames.Add(BitmapFrame.Create(renderTarget));

                    // Save the captured screenshot in the file.
                    using (Stream stm = File.Create(fileName))
                    {
                        encoder.Save(stm);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a base name from the active page without an extension. For the drawing page this
        /// is the view model's project name; for the line page, project plus drawing (e.g.
        /// "Proj-Dwg1"); for the parts page, project, drawing and line tag. It returns "" when the
        /// pane or view model is missing.
        /// </summary>
        public static string GetDefaultExportFileName()
        {
            string projectName = "";

            ESWMainPage ESWMainPage = PnIDInterop.DockableMainWindow.DockableMainPage;

            if (ESWMainPage != null)
            {
                ESWViewModel viewModel = ESWMainPage.DataContext as ESWViewModel;

                if (viewModel != null)
                {
                    DrawingSelectionViewModel ESW_DrawingSelectionPanel = viewModel.CurrentPage as DrawingSelectionViewModel;
                    // Assigned before the page checks so that any viewer sub-panel other than
                    // lines or parts falls back to the plain project name.
                    projectName = viewModel.ProjectName;

                    if (ESW_DrawingSelectionPanel == null)
                    {
                        ViewerPanelViewModel ESW_ViewerPanel = viewModel.CurrentPage as ViewerPanelViewModel;

                        if (ESW_ViewerPanel != null)
                        {
                            LineSelectionViewModel ESW_LineSelectionPanel = ESW_ViewerPanel.CurrentPanel as LineSelectionViewModel;

                            if (ESW_LineSelectionPanel != null)
                            {
                                projectName = ESW_LineSelectionPanel.ProjectName + "-" + ESW_LineSelectionPanel.SelectedDrawing.DrawingName;
                            }
                            else
                            {
                                PartsListViewModel ESW_PartsListPanel = ESW_ViewerPanel.CurrentPanel as PartsListViewModel;

                                if (ESW_PartsListPanel != null)
                                {
                                    projectName = ESW_PartsListPanel.ProjectName + "-" + ESW_PartsListPanel.SelectedDrawing.DrawingName + "-" + ESW_PartsListPanel.SelectedLine.LineTag;
                                }
                            }
                        }
                    }
                }
            }

            return projectName;
        }
    }
}
