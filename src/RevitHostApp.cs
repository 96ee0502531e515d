/*
 * Implements IHostApp, the interface through which the P&ID modeler browser reaches Revit. Actions
 * that change the model or the UI are not done here. Placing, mapping, clearing, ignoring, showing
 * parts, reporting errors, updating mapping storage and opening the project dialog are all pushed
 * as commands onto BrowserCommandRouter. Queries for part status, connection and match status
 * build a new DocumentInstancemappingData and PnIdMappingHelper over the active document on each
 * call, so nothing is cached between them. Entitlement is the only cached state, held in
 * _hasEntitlement until ResetEntitlement. Associated project id, name and image are read from
 * PnIDDataStorageUtils.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using PnIDModeler;
using PnIDModeler.ViewModels;
using RevitModelingHost.ViewModels;
using RevitModelingHost.RevitHelpers;
using PnIDModeler.Models;
using System.Threading.Tasks;
using Autodesk.Revit;
using Autodesk.Revit.DB.Collaborate.Interface;
using System.Windows.Media.Imaging;
using RevitModelingHost.Resources;
using System;
using Autodesk.ProcessPower.P360.Data;

namespace RevitModelingHost
{
    public class RevitHostApp : IHostApp
    {
        /// <summary>
        /// A three-state cache: -1 means not yet checked, 1 means entitled and 0 means not
        /// entitled. A value of -1 makes the next HasEntitlement query the service.
        /// </summary>
        private int _hasEntitlement = -1;

        public static int AddinIdForUPI { get; set; }

        public static SettingsDialogViewModel SettingsViewModel { get; set; }

        public RevitHostApp()
        {
            IsRevitClosing = false;
        }

        public bool IsRevitClosing { get; set; }

        public bool IsAppClosing()
        {
            return IsRevitClosing;
        }

        public void PlacePart(PartInfoViewModel partInfo, int Index = -1)
        {
            // Placement is refused while ShowAdditionalPartsEventHandler.s_showAdditional is true,
            // which ShowAdditionalPartsOfPipePart sets before pushing its command. Parts marked
            // ignored in the mapping data are also never pushed.
            if (partInfo != null && !ShowAdditionalPartsEventHandler.s_showAdditional)
            {
                DocumentInstancemappingData docMapping = new DocumentInstancemappingData(GlobalInfo.getActiveDocument());
                PnIdMappingHelper mappingHelper = new PnIdMappingHelper(GlobalInfo.getActiveDocument(), docMapping);
                if (!mappingHelper.isIgnored(partInfo))
                    BrowserCommandRouter.push(new PlacePartCommand(partInfo, Index));
            }
        }

        public void MapPart(PartInfoViewModel partInfo)
        {
            if (partInfo != null)
                BrowserCommandRouter.push(new MapPartCommand(partInfo));
        }

        public void ClearMap(PartInfoViewModel partInfo)
        {
            if (partInfo != null)
                BrowserCommandRouter.push(new ClearMappingCommand(partInfo));
        }

        public void IgnorePart(PartInfoViewModel partRow, bool bIgnore)
        {
            if (partRow != null)
                BrowserCommandRouter.push(new IgnorePartCommand(partRow, bIgnore));
        }

        public int getCurrentRevitDocHashCode()
        {
            Document doc = GlobalInfo.getActiveDocument();
            // The hash of the active Document object is returned, or 0 without one.
            // UpdateInstanceMappingStorage resolves such a hash back through
            // GlobalInfo.getDocument.
            if (doc != null)
                return doc.GetHashCode();
            return 0;
        }

        public PartStatus GetPartStatus(PartInfoViewModel partInfo)
        {
            Document doc = GlobalInfo.getActiveDocument();
            DocumentInstancemappingData docMapping = new DocumentInstancemappingData(doc);
            // Without a document or stored mapping data, every part reads as not placed, even
            // before the ignored state is checked.
            if (doc == null || docMapping.getData() == null)
                return PartStatus.eNotPlaced;

            PnIdMappingHelper mappingHelper = new PnIdMappingHelper(doc, docMapping);
            // Ignored takes priority over mapped, connected and mismatch states.
            if (mappingHelper.isIgnored(partInfo))
                return PartStatus.eIgnored;

            bool bMapped = mappingHelper.isMapped(partInfo);
            if (partInfo.RowType == PartRowType.PipePart)
            {
                List<Autodesk.Revit.DB.ElementId> connectingids = new List<Autodesk.Revit.DB.ElementId>();
                // A pipe part connected in the model counts as placed even without a mapping
                // entry. This call passes false as the last argument, whereas IsPartConnected
                // passes true.
                bool bIsPartConnected = mappingHelper.isPartConnected(partInfo, partInfo.Index, out connectingids, true, 0, false);
                if ((!bMapped) && (!bIsPartConnected))
                {
                    return PartStatus.eNotPlaced;
                }
                else
                {
                    List<PnIDModeler.PnIdRevitPropertyMapping> propMatchStatus = GetPartMatchStatus(partInfo);
                    // A null or empty match list leaves nothing to compare, so the part reads as
                    // placed and mapped.
                    if (propMatchStatus == null || propMatchStatus.Count < 1)
                        return PartStatus.ePlacedAndMapped;

                    // A single mismatching property is enough to report eHasMisMatchedProperty.
                    foreach (PnIDModeler.PnIdRevitPropertyMapping m in propMatchStatus)
                    {
                        if (m.PropertyMismatch)
                            return PartStatus.eHasMisMatchedProperty;
                    }

                    return PartStatus.ePlacedAndMapped;
                }
            }
            else
            {
                // Non-pipe parts count as placed only through their mapping, never through
                // connection.
                if (bMapped)
                {
                    List<PnIDModeler.PnIdRevitPropertyMapping> propMatchStatus = GetPartMatchStatus(partInfo);
                    if (propMatchStatus == null || propMatchStatus.Count < 1)
                        return PartStatus.ePlacedAndMapped;

                    foreach (PnIDModeler.PnIdRevitPropertyMapping m in propMatchStatus)
                    {
                        if (m.PropertyMismatch)
                            return PartStatus.eHasMisMatchedProperty;
                    }

                    return PartStatus.ePlacedAndMapped;
                }
                else
                {
                    return PartStatus.eNotPlaced;
                }
            }
        }

        /// <summary>
        /// Returns false only without a document, row or mapping data, or for a pipe part that is
        /// mapped but not connected. Non-pipe parts and unmapped pipe parts always read as
        /// connected.
        /// </summary>
        public bool IsPartConnected(PartInfoViewModel partInfo)
        {
            Row row = partInfo.PartRow;
            int index = partInfo.Index;
            if (GlobalInfo.getActiveDocument() == null || row == null)
                return false;

            DocumentInstancemappingData docMapping = new DocumentInstancemappingData(GlobalInfo.getActiveDocument());
            if (docMapping.getData() == null)
                return false;

            PnIdMappingHelper mappingHelper = new PnIdMappingHelper(GlobalInfo.getActiveDocument(), docMapping);
            if (partInfo.RowType == PartRowType.PipePart)
            {
                List<ElementId> connectingids = new List<ElementId>();
                bool bIsPartConnected = mappingHelper.isPartConnected(partInfo, index, out connectingids, true, 0, true);
                if (bIsPartConnected)
                    return true;

                // An unmapped pipe part is not reported as disconnected.
                if (!mappingHelper.isMapped(partInfo))
                    return true;

                // Reached only when the part is mapped and not connected, so the value here is
                // false.
                return bIsPartConnected;
            }
            else
            {
                return true;
            }
        }

        public List<PnIDModeler.PnIdRevitPropertyMapping> GetPartMatchStatus(PartInfoViewModel partInfo)
        {
            DocumentInstancemappingData docMapping = new DocumentInstancemappingData(GlobalInfo.getActiveDocument());
            PnIdMappingHelper mappingHelper = new PnIdMappingHelper(GlobalInfo.getActiveDocument(), docMapping);
            return mappingHelper.getPartMatchStatus(partInfo);
        }

        /// <summary>
        /// Check the pipe part in PID drawing, check it contains Additional Part Mappings or not
        /// </summary>
        /// <param name="partInfo"></param>
        /// <returns></returns>
        public bool DoesPipePartContainAdditionalParts(PartInfoViewModel partInfo, int Index, out List<string> additionalPartNames)
        {
            // The out list is set first, so callers get an empty list rather than null when the
            // method returns false early.
            additionalPartNames = new List<string>();

            if (GlobalInfo.getActiveDocument() == null || partInfo == null)
                return false;

            bool ret = false;
            try
            {
                DocumentInstancemappingData docMapping = new DocumentInstancemappingData(GlobalInfo.getActiveDocument());
                PnIdMappingHelper mappingHelper = new PnIdMappingHelper(GlobalInfo.getActiveDocument(), docMapping);

                ret = mappingHelper.doesPipePartContainAdditionalParts(partInfo, Index, out additionalPartNames);
            }
            catch (System.Exception x)
            {
                throw x;
            }
            return ret;
        }

        /// <summary>
        /// According to the GUID of PartInfo and the mapping data in Document, show elements which mapped by selected PartInfo in Revit document
        /// </summary>
        /// <param name="partInfo"></param>
        public void ShowAdditionalPartsOfPipePart(PartInfoViewModel partInfo, int Index)
        {
            if (partInfo != null)
            {
                // The flag is set before the command is queued, so a PlacePart call arriving
                // meanwhile is ignored.
                ShowAdditionalPartsEventHandler.s_showAdditional = true;
                BrowserCommandRouter.push(new ShowAdditionalPartsCommand(partInfo, Index));
            }
        }

        /// <summary>
        /// This method is to show the ends of a disconnected part 
        /// </summary>
        /// <param name="partInfo"></param>
        /// <param name="Index"></param>
        public void ShowEndsOfDisconnectedPart(PartInfoViewModel partInfo, int Index)
        {
            if (partInfo != null)
            {
                BrowserCommandRouter.push(new ShowEndsOfDisconnectedPartCommand(partInfo, Index));
            }
        }

        public int getAddinIdForUPI()
        {
            return AddinIdForUPI;
        }

        public void ReportError(string mainInstruction, string mainContent = "")
        {
            BrowserCommandRouter.push(new ReportErrorCommand(mainInstruction, mainContent));
        }

        public void UpdateInstanceMappingStorage(int docHash)
        {
            // A hash that matches no document pushes nothing.
            Document doc = GlobalInfo.getDocument(docHash);
            if (doc != null)
            {
                BrowserCommandRouter.push(new UpdateInstanceMappingCommand(doc));
            }
        }

        public PnIdModelerContext getCurrentPnIdModelerContext()
        {
            if (GlobalInfo.getActiveDocument() == null)
                return null;

            return GlobalInfo.GetPnIDModelerContext(GlobalInfo.getActiveDocument());
        }

        public string GetAssociatedPnIdProjectId()
        {
            if (GlobalInfo.getActiveDocument() == null)
                return null;
            return PnIDDataStorageUtils.GetAssociatedProjectIdData(GlobalInfo.getActiveDocument());
        }

        /// <summary>
        /// Only asks the user for confirmation and returns the answer; nothing here switches the
        /// project.
        /// </summary>
        public bool SwitchPnIDProject(string projectId, string projectName)
        {
            if (GlobalInfo.getActiveDocument() == null)
                return false;

            using (TaskDialog confirmationDialog = new TaskDialog(ResourceMain.SwitchPnIDProjectWarningTitle))
            {
                confirmationDialog.TitleAutoPrefix = false;
                confirmationDialog.MainInstruction = ResourceMain.SwitchPnIDProjectInstruction;
                confirmationDialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
                confirmationDialog.CommonButtons = TaskDialogCommonButtons.Cancel;
                confirmationDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, ResourceMain.SwitchPnIDProjectMain1, ResourceMain.SwitchPnIDProjectSupporting1);
                confirmationDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, ResourceMain.SwitchPnIDProjectMain2, ResourceMain.SwitchPnIDProjectSupporting2);
                TaskDialogResult tResult = confirmationDialog.Show();

                // Only the second command link confirms the switch; the first link, Cancel and
                // closing the dialog all return false.
                if (tResult == TaskDialogResult.CommandLink2)
                {
                    return true;
                }
            }

            return false;
        }

        public void invokeOpenProjectDialog(bool bOpenAssociatedProject)
        {
            BrowserCommandRouter.push(new InvokeOpenProjectDialogCommand(bOpenAssociatedProject));
        }

        public string GetAssociatedProjectName()
        {
            if (GlobalInfo.getActiveDocument() == null)
                return null;

            return PnIDDataStorageUtils.GetAssociatedProjectNameData(GlobalInfo.getActiveDocument());
        }

        public BitmapImage GetAssociatedProjectImage()
        {
            if (GlobalInfo.getActiveDocument() == null)
                return null;

            // The image is stored as a string in the document's data and turned into a
            // BitmapImage; a null or empty string gives a null image.
            string projectImage = PnIDDataStorageUtils.GetAssociatedProjectImageData(GlobalInfo.getActiveDocument());

            if (!string.IsNullOrEmpty(projectImage))
            {
                return PnIDDataStorageUtils.convertStringToBitmapImage(projectImage);
            }

            return null;
        }

        public void ResetEntitlement()
        {
            _hasEntitlement = -1;
        }

        public bool HasEntitlement()
        {
            AdWebServicesBase adWebServices = AdWebServicesBase.GetInstance();
            // Login is checked on every call before the cache, so a logged-out or expired session
            // returns false without touching _hasEntitlement.
            if (!adWebServices.IsLoggedIn() || adWebServices.IsLoginExpired())
            {
                return false;
            }

            if (_hasEntitlement == -1)
            {
                try
                {
                    // ContinueWith turns a faulted or cancelled access check into false, so
                    // reading Result yields a plain bool. Reading Result blocks the calling thread
                    // until the check finishes.
                    Task<bool> task = ManagementClientWrapper.HasProjectAccess().ContinueWith(t => !t.IsFaulted && !t.IsCanceled && t.Result);
                    _hasEntitlement = task.Result ? 1 : 0;
                }
                catch (Exception)
                {
                    // Any other exception is cached as not entitled, and it stays that way until
                    // ResetEntitlement sets -1 again.
                    _hasEntitlement = 0;
                }
            }

            return (_hasEntitlement == 1);
        }

        public bool IsDockableWindowVisible()
        {
            return DockableWindowUtils.IsDockableWindowVisible(GlobalInfo.s_UIApplication);
        }

        public void LaunchHelp(string productName, Guid helpPageGuid)
        {
            Utils.LaunchHelp(productName, helpPageGuid);
        }

        public void LaunchRevitHelp(string contextId)
        {
            Utils.LaunchRevitHelp(contextId);
        }

        public void PnidJournalComment(string callersName, string message)
        {
            // The journal line is built as label, caller and message, for example caller "Browser"
            // and message "opened" give "P&ID Modeler: Browser: opened". Passing true asks Revit
            // to timestamp the entry.
            GlobalInfo.s_UIApplication.Application.WriteJournalComment("P&ID Modeler: " + callersName + ": " + message, true);
        }
    }
}
