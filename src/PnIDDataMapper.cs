/*
 * Keeps, for each Revit document, a table that links PnID parts to Revit element ids, and updates
 * it when given the ids of added, modified or deleted elements. DocumentInstancemappingData loads
 * the table from the document through getInstanceMappingData. It keeps the table in a static cache
 * keyed by the document's hash code and writes it back through saveInstanceMappingData, which
 * stores each element's link as an InstanceMappingInfo JSON string. The change handlers
 * updateMappingDataFromAddIds, updateMappingDataFromDeletedIds and isMappingInstanceModified
 * return booleans, and two of them also report true whenever the parts list panel is showing.
 * SaveMappingDataEventHandler calls saveData inside a transaction; saveData then clears the cache
 * entry so the next instance reloads from the document.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

using Autodesk.ProcessPower.P360.Data;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using RevitModelingHost.RevitHelpers;
using PnIDModeler;
using PnIDModeler.ViewModels;
using PnIDModeler.Models;

namespace RevitModelingHost
{
    /// <summary>
    /// Payload serialized to JSON for each mapped element id by saveInstanceMappingData and parsed
    /// back by the PnIdRevitMappingTable constructor; key, tag and end type are all a row needs to
    /// be rebuilt.
    /// </summary>
    public class InstanceMappingInfo
    {
        public InstanceMappingInfo(PnIDKey pnidKey, string pnpTag, PartInfoViewModel.PartEndType endtype)
        {
            this.PnIdKey = pnidKey;
            this.PnIDTag = pnpTag;
            this.PartEndType = endtype;
        }

        public PnIDKey PnIdKey { get; set; }

        public string PnIDTag { get; set; }

        public PartInfoViewModel.PartEndType PartEndType { get; set; }
    }

    /// <summary>
    /// Wraps one document's mapping table; instances created for the same document hash share the
    /// cached table object, so edits made through one are seen by the others until the cache entry
    /// is cleared.
    /// </summary>
    public class DocumentInstancemappingData
    {
        /// <summary>
        /// Shared by all instances; a null value marks an invalidated entry, which initialize
        /// treats as absent and reloads.
        /// </summary>
        private static Dictionary<int, PnIdRevitMappingTable> m_tableCache = new Dictionary<int, PnIdRevitMappingTable>();
        private PnIdRevitMappingTable m_PnIdRevitMappingTable = null;
        private Document m_doc = null;
        

        public DocumentInstancemappingData(Document doc)
        {
            m_doc = doc;
            this.initialize();
        }

        /// <summary>
        /// Reuses the cached table when there is one; otherwise it loads from the document, uses an
        /// empty table when loading returns null (for example a family document), and caches the
        /// result. With a null document the table stays null, and most other methods then return
        /// early.
        /// </summary>
        public void initialize()
        {
            if (m_doc == null)
                return;
            if (m_tableCache.ContainsKey(m_doc.GetHashCode()) && m_tableCache[m_doc.GetHashCode()] !=null)
            {
                m_PnIdRevitMappingTable = m_tableCache[m_doc.GetHashCode()];
                return;
            }
            m_PnIdRevitMappingTable = getInstanceMappingData(m_doc);
            if (m_PnIdRevitMappingTable == null)
            {
                m_PnIdRevitMappingTable = new PnIdRevitMappingTable();
            }
            m_tableCache[m_doc.GetHashCode()] = m_PnIdRevitMappingTable;
        }

        public PnIdRevitMappingTable getData()
        {
            return m_PnIdRevitMappingTable;
        }

        public bool reCalculatePipeInstanceMapping()
        {
            return true;
        }

        /// <summary>
        /// Writes the table to the document, then nulls the cache entry so the next initialize for
        /// this document reloads what was stored; if the write throws, the cache line is not
        /// reached and the entry is left as it was.
        /// </summary>
        public void saveData()
        {
            saveInstanceMappingData(m_doc, m_PnIdRevitMappingTable);
            m_tableCache[m_doc.GetHashCode()] = null;
        }

        /// <summary>
        /// Marks the entry stale without removing it; setting through the indexer also adds the key
        /// if it is missing.
        /// </summary>
        public static void inValidateCache(Document doc)
        {
            m_tableCache[doc.GetHashCode()] = null;
        }

        /// <summary>
        /// Get the mapping row of the selected project that holds the element
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public PnIdRevitMappingRow GetMappingRowByRevitInstanceId(ElementId id)
        {
            // The modeler context is needed because rows of other projects can hold the same
            // element id; only a row whose key's ProjectId matches the selected project is
            // returned.
            if (id == null || m_PnIdRevitMappingTable == null || PnIDModeler.Models.PnIdModelerContext.getPnIdModelerContext() == null)
            {
                return null;
            }
            PnIdRevitMappingRow result = null;
            string projectId = PnIdModelerContext.getPnIdModelerContext().SelectedProject.Id;

            // Rows live in a HashSet, so if several rows of the project contain the id, which one
            // comes back depends on set order.
            foreach (PnIdRevitMappingRow pnIDMappingRow in m_PnIdRevitMappingTable.GetAllRows())
            {
                if (pnIDMappingRow.ElementIds.Contains(id))
                {
                    if (pnIDMappingRow.PnIDKey.ProjectId == projectId)
                    {
                        result = pnIDMappingRow;
                        break;
                    }
                }
            }
            return result;
        }

        public bool updateMappingDataFromDeletedIds(ICollection<ElementId> deleteIds)
        {
            // Nothing to do for an empty id list or empty table; deleteIds must not be null, since
            // its Count is read without a check.
            if (m_PnIdRevitMappingTable == null || deleteIds.Count < 1 || m_PnIdRevitMappingTable.GetAllRows().Count < 1)
            {
                return false;
            }
            bool result = false;
            
            // Keys are only collected here and removed after both loops, because removing from the
            // HashSet while it is being enumerated would throw.
            List<PnIDKey> removedRows = new List<PnIDKey>();
            foreach (PnIdRevitMappingRow mappingRow in m_PnIdRevitMappingTable.GetAllRows())
            {
                foreach (ElementId deleteId in deleteIds)
                {
                    if (mappingRow != null)
                    {
                        if (mappingRow.ElementIds != null && mappingRow.ElementIds.Remove(deleteId))
                        {
                            result = true;
                        }
                        // This check runs once per deleted id, so a row that was empty before the
                        // call is also dropped, and a key can be queued more than once. Example:
                        // deleting ids {5, 7} from a row holding {5} queues its key on both
                        // passes; the second removal finds nothing and returns false. Ignored rows
                        // are kept even with no elements, so their ignored state survives a save.
                        if (mappingRow.ElementIds == null || mappingRow.ElementIds.Count < 1)
                        {
                            if (!mappingRow.IsIgnored)
                            {
                                removedRows.Add(mappingRow.PnIDKey);
                            }
                        }
                    }
                }
            }
            foreach (PnIDKey removedPnIdKey in removedRows)
            {
                m_PnIdRevitMappingTable.RemoveRowByPnIdKey(removedPnIdKey);
            }
            
            // When no mapped element was removed, the result is still true while the parts list is
            // the viewer page's current panel.
            if (!result && ClientApp.ModelerViewModel != null && ClientApp.ModelerViewModel.CurrentPage != null)
            {
                ViewerPanelViewModel workAreaModel = ClientApp.ModelerViewModel.CurrentPage as ViewerPanelViewModel;
                if (workAreaModel != null && workAreaModel.CurrentPanel != null && workAreaModel.CurrentPanel is PartsListViewModel)
                {
                    return true;
                }
            }

            return result;
        }

        public bool areTwoPipesParallel(Pipe pipe1, Pipe pipe2)
        {
            if (pipe1 == null || pipe1.ConnectorManager == null || pipe2 == null || pipe2.ConnectorManager == null)
            {
                return false;
            }
            if (pipe1.ConnectorManager.Connectors == null || pipe2.ConnectorManager.Connectors == null)
            {
                return false;
            }
            // Only pipes whose connector managers hold exactly two connectors are compared; any
            // other count gives false.
            if (pipe1.ConnectorManager.Connectors.Size != 2 || pipe2.ConnectorManager.Connectors.Size != 2)
            {
                return false;
            }
            // Each pipe's direction runs from its second connector origin to its first, in the
            // connector set's enumeration order; with exactly two connectors, index 0 and the else
            // branch cover both.
            XYZ origin0 = new XYZ(0,0,0);
            XYZ origin1 = new XYZ(0,0,0);
            int index = 0;
            foreach (Connector cn in pipe1.ConnectorManager.Connectors)
            {
                if (index == 0)
                {
                    origin0 = cn.Origin;
                }
                else
                {
                    origin1 = cn.Origin;
                }
                index++;
            }
            // the pipe0 direction
            XYZ direction0 = origin0.Subtract(origin1).Normalize();
            // origin0 and origin1 are reused for the second pipe; the size check guarantees both
            // are reassigned.
            index = 0;
            foreach (Connector cn in pipe2.ConnectorManager.Connectors)
            {
                if (index == 0)
                {
                    origin0 = cn.Origin;
                }
                else
                {
                    origin1 = cn.Origin;
                }
                index++;
            }
            XYZ direction1 = origin0.Subtract(origin1).Normalize();
            // The tolerance 1.0e-8 is handed to Utils.IsParallelTo; connector order fixes each
            // vector's sign, so whether opposite directions count as parallel is up to that
            // helper.
            return Utils.IsParallelTo(direction0, direction1, 1.0e-8);
        }

        public bool isMappingInstanceModified(ICollection<ElementId> modifyIds)
        {
            if (m_PnIdRevitMappingTable == null || modifyIds.Count < 1)
            {
                return false;
            }
            // Only pipes, pipe fittings, pipe accessories, mechanical equipment and plumbing
            // fixtures are considered, so modified ids of other categories, or of elements the
            // document no longer returns, are dropped first.
            List<ElementId> idsForPipeFittingEquipmentValve = new List<ElementId>();
            idsForPipeFittingEquipmentValve.Add(new ElementId(BuiltInCategory.OST_PipeCurves));
            idsForPipeFittingEquipmentValve.Add(new ElementId(BuiltInCategory.OST_PipeFitting));
            idsForPipeFittingEquipmentValve.Add(new ElementId(BuiltInCategory.OST_PipeAccessory));
            idsForPipeFittingEquipmentValve.Add(new ElementId(BuiltInCategory.OST_MechanicalEquipment));
            idsForPipeFittingEquipmentValve.Add(new ElementId(BuiltInCategory.OST_PlumbingFixtures));

            List<ElementId> modifyIdsCate = new List<ElementId>();
            foreach (ElementId idMod in modifyIds)
            {
                Element curElem = m_doc.GetElement(idMod);
                if (curElem != null && curElem.Category != null && idsForPipeFittingEquipmentValve.Contains(curElem.Category.Id))
                {
                    modifyIdsCate.Add(idMod);
                }
            }
            if (modifyIdsCate.Count < 1)
            {
                return false;
            }

            bool rowFound = false;
            // 1. size changed,  if table have an intersection with modified id, it means the element has relationship with mapping table
            foreach (PnIdRevitMappingRow pnIDMappingRow in m_PnIdRevitMappingTable.GetAllRows())
            {
                if (pnIDMappingRow == null)
                {
                    continue;
                }
                if (pnIDMappingRow.ElementIds.Count < 1)
                {
                    continue;
                }
                foreach (ElementId curId in modifyIdsCate)
                {
                    if (pnIDMappingRow.ElementIds.Contains(curId))
                    {
                        return true;
                    }
                }
            }

            // When no mapped element was touched, the result is still true while the parts list
            // panel is showing, otherwise false.
            if (ClientApp.ModelerViewModel != null && ClientApp.ModelerViewModel.CurrentPage != null)
            {
                ViewerPanelViewModel workAreaModel = ClientApp.ModelerViewModel.CurrentPage as ViewerPanelViewModel;
                if (workAreaModel != null && workAreaModel.CurrentPanel != null && workAreaModel.CurrentPanel is PartsListViewModel)
                {
                    return true;
                }
            }
            return rowFound;
        }

        public bool updateMappingDataFromAddIds(ICollection<ElementId> addIds)
        {
            if (m_doc == null)
            {
                return false;
            }
            // addIds must not be null; an empty collection returns false before any work.
            if (addIds.Count == 0)
            {
                return false;
            }

            bool result = false;
            
            if (addIds.Count > 0)
            {
                // Same category filter as isMappingInstanceModified; FamilySymbol elements, which
                // are types rather than placed instances, are excluded as well.
                List<ElementId> idsForPipeFittingEquipmentValve = new List<ElementId>();
                idsForPipeFittingEquipmentValve.Add(new ElementId(BuiltInCategory.OST_PipeCurves));
                idsForPipeFittingEquipmentValve.Add(new ElementId(BuiltInCategory.OST_PipeFitting));
                idsForPipeFittingEquipmentValve.Add(new ElementId(BuiltInCategory.OST_PipeAccessory));
                idsForPipeFittingEquipmentValve.Add(new ElementId(BuiltInCategory.OST_MechanicalEquipment));
                idsForPipeFittingEquipmentValve.Add(new ElementId(BuiltInCategory.OST_PlumbingFixtures));

                List<ElementId> pipesIds = new List<ElementId>();
                List<ElementId> fittingsIds = new List<ElementId>();
                List<ElementId> accessoryIds = new List<ElementId>();
                List<ElementId> equipmentIds = new List<ElementId>();
                List<ElementId> fixtureIds = new List<ElementId>();
                // Each kept id goes into the list for its category; pipe accessories land in the
                // final else, as the only category left.
                foreach (ElementId idAdd in addIds)
                {
                    Element curElem = m_doc.GetElement(idAdd);
                    if (curElem != null && curElem.Category != null && idsForPipeFittingEquipmentValve.Contains(curElem.Category.Id) && !(curElem is FamilySymbol))
                    {
                        if (curElem.Category.Id == new ElementId(BuiltInCategory.OST_PipeCurves))
                        {
                            pipesIds.Add(idAdd);
                        }
                        else if (curElem.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting))
                        {
                            fittingsIds.Add(idAdd);
                        }
                        else if (curElem.Category.Id == new ElementId(BuiltInCategory.OST_MechanicalEquipment))
                        {
                            equipmentIds.Add(idAdd);
                        }
                        else if (curElem.Category.Id == new ElementId(BuiltInCategory.OST_PlumbingFixtures))
                        {
                            fixtureIds.Add(idAdd);
                        }
                        else
                        {
                            accessoryIds.Add(idAdd);
                        }
                    }
                }

                // 2.1 doing the mapping if added element is selected
                PartRowType partType = PartRowType.None;
                PnIdRevitMappingRow selectedMappingRow = null;
                // The row to fill belongs to the part currently being placed through
                // PnIdPlacingEventHandler. getOrCreateSelectedMappingRow adds that row if it is
                // missing, even when none of the added ids end up used. Without such a part,
                // partType stays None and nothing is mapped.
                if (PnIdPlacingEventHandler.s_eHandler != null && PnIdPlacingEventHandler.s_eHandler.PartViewModel != null && PnIdPlacingEventHandler.s_eHandler.PartViewModel.PartRow != null)
                {
                    selectedMappingRow = getOrCreateSelectedMappingRow(PnIdPlacingEventHandler.s_eHandler.PartViewModel);
                    partType = PnIdPlacingEventHandler.s_eHandler.PartViewModel.RowType;
                }
                // Fittings and plumbing fixtures are sorted into lists, but neither branch below
                // maps them.
                if (pipesIds.Count > 0 || fittingsIds.Count > 0 || accessoryIds.Count > 0 || equipmentIds.Count > 0 || fixtureIds.Count > 0)
                {
                    // A line part takes only the first added pipe, so when one operation adds
                    // several pipes, a single one is linked.
                    if (partType == PartRowType.Line)
                    {
                        if (pipesIds.Count > 0)
                        {
                            selectedMappingRow.addElementId(pipesIds[0]);
                            result = true;
                        }
                        pipesIds.Clear();
                    }
                    else if (partType == PartRowType.Valve || partType == PartRowType.Equipment)
                    {
                        // A valve maps from pipe accessories and equipment from mechanical
                        // equipment. The loop links at most one element and stops at once if the
                        // row already holds elements, so a placed valve or equipment part gains no
                        // second element here.
                        List<ElementId> idsFromCate = null;
                        if (partType == PartRowType.Valve)
                        {
                            idsFromCate = accessoryIds;
                        }
                        else if (partType == PartRowType.Equipment)
                        {
                            idsFromCate = equipmentIds;
                        }
                        foreach (ElementId curId in idsFromCate)
                        {
                            if (selectedMappingRow.ElementIds != null && selectedMappingRow.ElementIds.Count > 0)
                            {
                                break;
                            }
                            result = true;
                            selectedMappingRow.addElementId(curId);

                            // RemoveMisOrderMapping decides whether the new link stands; when it
                            // returns false the row's mapping is cleared and the method returns
                            // false.
                            PnIdMappingHelper helper = new PnIdMappingHelper(m_doc, this);
                            result = helper.RemoveMisOrderMapping(PnIdPlacingEventHandler.s_eHandler.PartViewModel, curId);
                            if (result)
                            {
                                break;
                            }
                            else
                            {
                                selectedMappingRow.clearMapping();
                                break;
                            }
                        }
                    }
                }
            }
            return result;
        }

        public PnIdRevitMappingRow getMappingRowByPartInfo(PartInfoViewModel partRow)
        {
            PnIdRevitMappingRow result = null;
            if (m_PnIdRevitMappingTable == null)
            {
                return null;
            }

            // The key is built the same way as in getOrCreateSelectedMappingRow (part id with the
            // current context, then LineId), so a row created there is found here; with no row for
            // that key the result is null.
            PnIDKey pnidKey = PnIDKey.NewPartIdKey(partRow.PartRow.Id, PnIdModelerContext.getPnIdModelerContext());
            pnidKey.LineId = partRow.LineId;
            result = m_PnIdRevitMappingTable.GetRow(pnidKey);
 
            return result;
        }

        public PnIdRevitMappingRow getOrCreateSelectedMappingRow(PartInfoViewModel partRow)
        {
            PnIdRevitMappingRow selectedMappingRow = null;
            // A missing table is replaced by an empty one, and the lookup is skipped because an
            // empty table cannot hold the row.
            if (m_PnIdRevitMappingTable == null)
            {
                m_PnIdRevitMappingTable = new PnIdRevitMappingTable();
            }
            else
            {
                PnIDKey pnidKey = PnIDKey.NewPartIdKey(partRow.PartRow.Id, PnIdModelerContext.getPnIdModelerContext());
                pnidKey.LineId = partRow.LineId;
                selectedMappingRow = m_PnIdRevitMappingTable.GetRow(pnidKey);
            }

            if (selectedMappingRow == null)
            {
                selectedMappingRow = new PnIdRevitMappingRow();
                selectedMappingRow.PartEndType = partRow.EndType;
                PnIDKey pnidKey = PnIDKey.NewPartIdKey(partRow.PartRow.Id, PnIdModelerContext.getPnIdModelerContext());
                pnidKey.LineId = partRow.LineId;
                selectedMappingRow.PnIDKey = pnidKey;
                // Tag is copied only when the part's properties hold a non-null Tag; a non-string
                // value gives a null tag through the as cast.
                if (((IDictionary<string, object>)partRow.PartRow.Properties).ContainsKey("Tag") && ((IDictionary<string, object>)partRow.PartRow.Properties)["Tag"] != null)
                {
                    selectedMappingRow.PnIDTag = ((IDictionary<string, object>)partRow.PartRow.Properties)["Tag"] as string;
                }
                // AddRow replaces any row with the same key, though the lookup above has just
                // found none.
                m_PnIdRevitMappingTable.AddRow(selectedMappingRow);
            }
            return selectedMappingRow;
        }

        /// <summary>
        /// Returns null for a null or family document; otherwise builds the table from the stored
        /// per-element mapping strings and the stored ignored-part strings.
        /// </summary>
        public static PnIdRevitMappingTable getInstanceMappingData(Document doc)
        {
            if (doc == null)
            {
                return null;
            }
            if (doc.IsFamilyDocument)
            {
                return null;
            }

            return new PnIdRevitMappingTable(PnIDDataStorageUtils.GetInstanceMappingData(doc), PnIDDataStorageUtils.GetIgnoredStatus(doc));
        }

        public static void saveInstanceMappingData(Document doc, PnIdRevitMappingTable pnIDRevitMappingData)
        {
            if (doc == null || pnIDRevitMappingData == null)
            {
                return;
            }
            if (doc.IsFamilyDocument)
            {
                return;
            }
            try
            {
                // Both collections are rebuilt from the current rows only.
                IDictionary<ElementId, string> mappingData = new Dictionary<ElementId, string>();
                IList<string> ignoredPnIDParts = new List<string>();
                foreach (PnIdRevitMappingRow pnIDRevitMappingRow in pnIDRevitMappingData.GetAllRows())
                {
                    foreach (ElementId id in pnIDRevitMappingRow.ElementIds)
                    {
                        // Every element of a row gets the same JSON of the row's key, tag and end
                        // type; an element id held by two rows keeps the value from whichever row
                        // the HashSet enumerates last.
                        InstanceMappingInfo pnIDMappingInfo = new InstanceMappingInfo(pnIDRevitMappingRow.PnIDKey, pnIDRevitMappingRow.PnIDTag, pnIDRevitMappingRow.PartEndType);
                        mappingData[id] = JsonConvert.SerializeObject(pnIDMappingInfo);
                    }
                    // Ignored entries are deduplicated by their JSON text. For a non-ignored row
                    // its JSON is removed again, which only has an effect if an earlier ignored
                    // row serialized to identical text.
                    if (pnIDRevitMappingRow.IsIgnored)
                    {
                        InstanceMappingInfo mapData = new InstanceMappingInfo(pnIDRevitMappingRow.PnIDKey, pnIDRevitMappingRow.PnIDTag, pnIDRevitMappingRow.PartEndType);
                        if (!ignoredPnIDParts.Contains(JsonConvert.SerializeObject(mapData)))
                        {
                            ignoredPnIDParts.Add(JsonConvert.SerializeObject(mapData));
                        }
                    }
                    else
                    {
                        InstanceMappingInfo mapData = new InstanceMappingInfo(pnIDRevitMappingRow.PnIDKey, pnIDRevitMappingRow.PnIDTag, pnIDRevitMappingRow.PartEndType);
                        ignoredPnIDParts.Remove(JsonConvert.SerializeObject(mapData));
                    }
                }
                // Ignored status is written before the mapping data, so if the second call throws,
                // the first write has already happened inside the caller's transaction.
                PnIDDataStorageUtils.SetIgnoredStatus(doc, ignoredPnIDParts);

                PnIDDataStorageUtils.SetInstanceMappingData(doc, mappingData);
            }
            catch (Exception)
            {
                // The caller's transaction and cache must not take an unsaved mapping as stored.
                throw;
            }
        }

        /// <summary>
        /// Get Mapped PartsList Base on Element Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ObservableCollection<PartInfoViewModel> getMappedPartsByElementId(ElementId id)
        {
            ObservableCollection<PartInfoViewModel> mappedParts = new ObservableCollection<PartInfoViewModel>();
            PnIdRevitMappingRow pnIdMappingRow = this.GetMappingRowByRevitInstanceId(id);
            if (pnIdMappingRow != null)
            {
                // The context is looked up by this document's hash, while
                // GetMappingRowByRevitInstanceId uses the current context; with no context the
                // result is empty.
                PnIdModelerContext context = PnIdModelerContext.getPnIDModelerContext(m_doc.GetHashCode());
                if (context == null)
                {
                    return mappedParts;
                }

                // Every part of the selected project is checked against the row's PartId. Line
                // parts keep collecting, so all line entries with that id are returned, while the
                // first match of any other type ends the search.
                ObservableCollection<PartInfoViewModel> parts = context.getAllPartsByProject(PnIDKey.NewProjectIdKey(context.SelectedProject.Id, null));
                if (parts != null)
                {
                    foreach ( var part in parts)
                    {
                        if (part.PartRow.Id == pnIdMappingRow.PnIDKey.PartId)
                        {
                            mappedParts.Add(part);
                            if (part.RowType != PartRowType.Line)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return mappedParts;
        }
    }
}
