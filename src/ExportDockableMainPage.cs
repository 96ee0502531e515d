using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Forms;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using PnIDModeler.ViewModels;
using PnIDModeler;
using System.Data.SqlTypes;

namespace RevitModelingHost
{
    /// <summary>
    /// Read-only command, so nothing here may change the Revit model; it only reads the docked
    /// panel's view models and writes files to disk.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ExportDockableMainPageXml : IExternalCommand
    {
        /// <summary>
        /// Implement this method as an external command for Revit.
        /// </summary>
        /// <param name="commandData">An object that is passed to the external application 
        /// which contains data related to the command, 
        /// such as the application object and active view.</param>
        /// <param name="message">A message that can be set by the external application 
        /// which will be displayed if a failure or cancellation is returned by 
        /// the external command.</param>
        /// <param name="elements">A set of elements to which the external application 
        /// can add elements that are to be highlighted in case of failure or cancellation.</param>
        /// <returns>Return the status of the external command. 
        /// A result of Succeeded means that the API external method functioned as expected. 
        /// Cancelled can be used to signify that the user cancelled the external operation 
        /// at some point. Failure should be returned if the application is unable to proceed with 
        /// the operation.</returns>
        public Result Execute(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {
            // Null until the dockable pane has been created, in which case the command does
            // nothing and still reports success.
            ESWMainPage ESWMainPage = PnIDInterop.DockableMainWindow.DockableMainPage;

            if(ESWMainPage != null)
            {
                ESWViewModel viewModel =  ESWMainPage.DataContext as ESWViewModel;

                if(viewModel != null)
                {
                    // The export depends on which page the panel is showing: the drawing list, or
                    // the viewer with either its line list or its parts list. Any other page
                    // exports nothing.
                    DrawingSelectionViewModel ESW_DrawingSelectionPanel = viewModel.CurrentPage as DrawingSelectionViewModel;

                    if(ESW_DrawingSelectionPanel != null)
                    {
                        // Only the default name; the user can change it in the dialog before
                        // anything is written.
                        string fileName = ESW_DrawingSelectionPanel.ProjectName + ".xml";

                        SaveFileDialog saveFileDialog = new SaveFileDialog();
                        saveFileDialog.Filter = "XML files(*.xml)|*.xml|All files(*.*)|*.*";
                        saveFileDialog.FileName = fileName;

                        if (saveFileDialog.ShowDialog() == DialogResult.OK)
                        {
                            fileName = saveFileDialog.FileName;

                            XmlSerializer DrawingInfoSerializer = new XmlSerializer(typeof(ObservableCollection<DrawingInfoViewModelExporter>));
                            XmlSerializer LineInfoSerializer = new XmlSerializer(typeof(ObservableCollection<LineInfoViewModelExporter>));

                            // FileMode.Create truncates an existing file of the same name rather
                            // than appending to it.
                            Stream fileStream = new FileStream(fileName, FileMode.Create,
                                                               FileAccess.Write, FileShare.ReadWrite);

                            // With no search text the full drawing list is written. With a search
                            // active, the filtered drawings and then the matching lines are
                            // serialized one after the other under one root element, so the file
                            // holds one XML document.
                            if (string.IsNullOrEmpty(SearchText.getSearchText()))
                            {
                                DrawingInfoSerializer.Serialize(fileStream, ESW_DrawingSelectionPanel.DrawingsListExporter);
                            }
                            else
                            {
                                using (XmlWriter writer = XmlWriter.Create(fileStream, new XmlWriterSettings { Indent = true }))
                                {
                                    writer.WriteStartElement("SearchResult");
                                    DrawingInfoSerializer.Serialize(writer, ESW_DrawingSelectionPanel.DrawingCollectionExporter);
                                    LineInfoSerializer.Serialize(writer, ESW_DrawingSelectionPanel.LineCollectionExporter);
                                    writer.WriteEndElement();
                                }
                            }

                            // The stream is closed only on this path; an exception from Serialize
                            // leaves it open.
                            fileStream.Close();
                        }
                    }
                    else
                    {
                        ViewerPanelViewModel ESW_ViewerPanel = viewModel.CurrentPage as ViewerPanelViewModel;

                        if(ESW_ViewerPanel != null)
                        {
                            LineSelectionViewModel ESW_LineSelectionPanel = ESW_ViewerPanel.CurrentPanel as LineSelectionViewModel;
                            if (ESW_LineSelectionPanel != null)
                            {
                                // SelectedDrawing is dereferenced without a check, so this panel
                                // is assumed to always have a drawing selected.
                                string fileName = ESW_LineSelectionPanel.ProjectName + "-" + ESW_LineSelectionPanel.SelectedDrawing.DrawingName + ".xml";

                                SaveFileDialog saveFileDialog = new SaveFileDialog();
                                saveFileDialog.Filter = "XML files(*.xml)|*.xml|All files(*.*)|*.*";
                                saveFileDialog.FileName = fileName;

                                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                                {
                                    fileName = saveFileDialog.FileName;

                                    XmlSerializer LineInfoSerializer = new XmlSerializer(typeof(ObservableCollection<LineInfoViewModelExporter>));
                                    Stream fileStream = new FileStream(fileName, FileMode.Create,
                                                               FileAccess.Write, FileShare.ReadWrite);
                                    
                                    LineInfoSerializer.Serialize(fileStream, ESW_LineSelectionPanel.LineCollectionExporter);

                                    fileStream.Close();
                                }
                            }
                            else
                            {
                                PartsListViewModel ESW_PartsListPanel = ESW_ViewerPanel.CurrentPanel as PartsListViewModel;

                                if(ESW_PartsListPanel != null)
                                {
                                    // SelectedDrawing and SelectedLine are both dereferenced
                                    // without a check, so the parts list is assumed to have both a
                                    // drawing and a line selected.
                                    string fileName = ESW_PartsListPanel.ProjectName + "-" + ESW_PartsListPanel.SelectedDrawing.DrawingName + "-" + ESW_PartsListPanel.SelectedLine.LineTag + ".xml";

                                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                                    saveFileDialog.Filter = "XML files(*.xml)|*.xml|All files(*.*)|*.*";
                                    saveFileDialog.FileName = fileName;

                                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                                    {
                                        fileName = saveFileDialog.FileName;

                                        XmlSerializer PartsListPanelSerializer = new XmlSerializer(typeof(ObservableCollection<PartInfoViewModelExporter>));
                                        Stream fileStream = new FileStream(fileName, FileMode.Create,
                                                                   FileAccess.Write, FileShare.ReadWrite);

                                        PartsListPanelSerializer.Serialize(fileStream, ESW_PartsListPanel.PartsListExporter);

                                        fileStream.Close();
                                    }
                                }
                            }
                        }
                    }
                }
            }   

            // Cancelling a dialog or finding no exportable page still returns Succeeded.
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ExportDockableMainPageImage : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                                    ref string message, ElementSet elements)
        {
            ESWMainPage ESWMainPage = PnIDInterop.DockableMainWindow.DockableMainPage;

            if (ESWMainPage != null)
            {
                // An empty name means no recognised page was found; a fixed fallback name is used
                // instead.
                string projectName = ExportUtil.GetDefaultExportFileName();
                if (string.IsNullOrEmpty(projectName))
                    projectName = "PnIdModelerDockablePaneUI.png";
                else
                    projectName += ".png";

                ExportUtil.ExportUIImage(ESWMainPage, projectName);
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
