using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;


using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

using Autodesk.ProcessPower.P360.Data;

using PnIDModeler;
using PnIDModeler.Models;
using PnIDModeler.ViewModels;

using RevitModelingHost.Resources;
using RevitModelingHost.Utilities;
using RevitModelingHost.RevitHelpers;
using RevitModelingHost.ViewModels;


using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RevitModelingHost
{
    /// <summary>
    /// Holds one document and its instance-mapping store. Every query resolves part rows through
    /// the shared modeler context and element ids through the stored document.
    /// </summary>
    class PnIdMappingHelper
    {
        /// <summary>
        /// Document that element ids are resolved in. When it is null, the connector, connection
        /// and property methods return false or empty results instead of failing.
        /// </summary>
        Document m_doc;
        /// <summary>
        /// Mapping store whose getData() table maps PnIDKey values to mapping rows, each holding
        /// the mapped Revit element ids and an ignored flag.
        /// </summary>
        DocumentInstancemappingData m_instanceMappingData;

        /// <summary>
        /// Only stores the two references. Nothing is read or validated until a query method runs.
        /// </summary>
        public PnIdMappingHelper(Document doc, DocumentInstancemappingData instanceMappingData)
        {
            m_doc = doc;
            m_instanceMappingData = instanceMappingData;
        }

        /// <summary>
        /// Looks up the mapping row for a part row and reports whether that row exists and says it
        /// is mapped. A null store, a null table, a null part row or a missing row all give false.
        /// </summary>
        public bool isMapped(PartInfoViewModel partRow)
        {
            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            if (instanceMappingData == null || instanceMappingData.getData() == null)
                return false;

            PnIdRevitMappingTable mappingDataTable = instanceMappingData.getData();
            if (mappingDataTable == null)
                return false;

            if (partRow == null)
                return false;

            // The key combines the row's part id with the row's line id. isIgnored builds the same
            // key in the same way, so both methods always answer for the same mapping row.
            PnIDKey pnIdKey = PnIDKey.NewPartIdKey(partRow.PartRow.Id, PnIdModelerContext.getPnIdModelerContext());
            //Note: Only part index is assigned in the PnIdKey to distinguish an inline part and an inline group! No systemindex index assigned!
            pnIdKey.LineId = partRow.LineId;

            // GetRow may find no row for a part that was never mapped; that case falls through to
            // false.
            PnIdRevitMappingRow mappingRow = mappingDataTable.GetRow(pnIdKey);
            if (mappingRow != null && mappingRow.isMapped())
                return true;
            else
                return false;
        }

        /// <summary>
        /// Uses the same guards and key as isMapped but returns the row's IsIgnored flag. A part
        /// with no mapping row counts as not ignored. getPreAndNextPart uses this to skip
        /// neighbours, and isPartConnected uses it to treat a row as connected.
        /// </summary>
        public bool isIgnored(PartInfoViewModel partRow)
        {
            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            if (instanceMappingData == null || instanceMappingData.getData() == null)
                return false;

            PnIdRevitMappingTable mappingDataTable = instanceMappingData.getData();
            if (mappingDataTable == null)
                return false;

            if (partRow == null)
                return false;

            PnIDKey pnIdKey = PnIDKey.NewPartIdKey(partRow.PartRow.Id, PnIdModelerContext.getPnIdModelerContext());
            //Note: Only part index is assigned in the PnIdKey to distinguish an inline part and an inline group! No systemindex index assigned!
            pnIdKey.LineId = partRow.LineId;

            PnIdRevitMappingRow mappingRow = mappingDataTable.GetRow(pnIdKey);
            if (mappingRow != null && mappingRow.IsIgnored)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Reports whether an element has at least one physical connector that is not connected.
        /// The connector manager comes from a family instance's MEP model or from an MEP curve; any
        /// other element kind has no manager and yields false.
        /// </summary>
        public bool doesElementContainOpenConnector(ElementId id)
        {
            if (m_doc == null || id == null)
                return false;
            
            bool bFlag = false;
            Element elem = m_doc.GetElement(id);
            if (elem == null)
                return bFlag;

            ConnectorManager connManager = null;
            if (elem is FamilyInstance)
            {
                MEPModel mepModel = ((FamilyInstance)elem).MEPModel;
                if (mepModel != null)
                    connManager = mepModel.ConnectorManager;
            }
            else if (elem is MEPCurve)
            {
                connManager = ((MEPCurve)elem).ConnectorManager;
            }

            if (connManager != null && connManager.Connectors.Size > 0)
            {
                foreach (Connector conn in connManager.Connectors)
                {
                    // The connector type is masked with Physical, so a connector counts when its
                    // type shares any bit with Physical. The loop stops at the first such
                    // connector that is not connected.
                    if (((int)conn.ConnectorType & (int)ConnectorType.Physical) != 0 && !conn.IsConnected)
                    {
                        bFlag = true;
                        break;
                    }
                }
            }

            return bFlag;
        }

        /// <summary>
        /// Resolves the row's mapping row through the store and checks its mapped elements for open
        /// connectors. Rows with the none type or with no mapped elements report false.
        /// </summary>
        public bool doesPartContainOpenConnector(PartInfoViewModel partRow, int nIndex)
        {
            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            if (m_doc == null || instanceMappingData == null ||  instanceMappingData.getData() == null)
                return false;

            PnIdRevitMappingRow mappingRow = instanceMappingData.getOrCreateSelectedMappingRow(partRow);
            // A row with no mapped element ids has nothing to test, so it reports no open
            // connector rather than an unknown state.
            if (mappingRow == null || mappingRow.ElementIds.Count < 1)
                return false;

            bool bFlag = false;
            PartRowType rowType = partRow.RowType;
            if (rowType == PartRowType.eNoneType)
            {
                return false;
            }
            else if (rowType != PartRowType.eMultiPipeType)
            {
                  // For single-component rows only the first id in the collection's enumeration
                  // order is examined.
                  bFlag = doesElementContainOpenConnector(mappingRow.ElementIds.ToArray()[0]);
            }
            else
            {
                // For multi-pipe rows each resolvable mapped element is tested. The result is true
                // when at least one of them has an open connector.
                List<ElementId> connIds = new List<ElementId>();
                foreach (ElementId id in mappingRow.ElementIds)
                {
                    Element elem = m_doc.GetElement(id);
                    if (elem != null)
                    {
                        ElementId catID = elem.Category.Id;
                        if (doesElementContainOpenConnector(id))
                        {
                            connIds.Add(id);
                        }
                    }
                }
                if (connIds.Count > 0)
                    bFlag = true;
            }

            return bFlag;
        }

        /// <summary>
        /// Returns the position of a part row in its line's list (start, inline parts, end), or -1
        /// if it is not there. Several multi-pipe entries can share one part id, so nPipeSubIndex
        /// chooses which of them is meant. Example: for the list [S, P7, V, P7, E] with a
        /// multi-pipe row of id 7 and nPipeSubIndex 1, the entry at 1 raises the counter to 1 and
        /// the entry at 3 matches, so 3 is returned.
        /// </summary>
        public int getPartRowIndex(PartInfoViewModel partRow, int nPipeSubIndex)
        {
            List<PartInfoViewModel> arrayListPartRows  = getAllPartRowsByRowInLine(partRow);
            PartRowType rowType = partRow.RowType;

            int iPipeCount = 0;
            for (int iPart = 0; iPart < arrayListPartRows.Count; iPart++)
            {
                PartInfoViewModel part = arrayListPartRows[iPart];
                // Matching uses the underlying PartRow.Id rather than reference equality, so any
                // view-model row for the same part is accepted.
                if (part != null && part.PartRow.Id == partRow.PartRow.Id)
                {
                    if (part.RowType == PartRowType.eMultiPipeType)
                    {
                        // A non-multi-pipe row whose id matches a multi-pipe entry also only bumps
                        // the counter. The walk then continues until a non-multi-pipe entry with
                        // that id is found.
                        if (rowType == PartRowType.eMultiPipeType && nPipeSubIndex == iPipeCount)
                            return iPart;
                        else
                            iPipeCount++;
                    }
                    else
                        return iPart;
                }
            }

            return -1;
        }

        /// <summary>
        /// Builds the two id sets that set the path costs in MEPCompNode. The out set holds every
        /// element id of every mapping row in the table. The returned set holds the ids mapped to
        /// the inline component rows of currentPart's line.
        /// </summary>
        private HashSet<ElementId> getAllMappedInlineElementIds(PartInfoViewModel currentPart, out HashSet<ElementId> allMappedElementIds)
        {
            HashSet<ElementId> hashsetInlineElementIds = new HashSet<ElementId>();
            allMappedElementIds = new HashSet<ElementId>();

            Document doc = m_doc;
            if (doc == null)
                return hashsetInlineElementIds;

            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            if (doc == null || instanceMappingData == null)
                return hashsetInlineElementIds;

            // The table-wide set is filled before the line is read, so it is complete even when
            // the line has no inline rows.
            foreach (PnIdRevitMappingRow mappingRow in instanceMappingData.getData().GetAllRows())
            {
                foreach (ElementId id in mappingRow.ElementIds)
                    allMappedElementIds.Add(id);
            }

            List<PartInfoViewModel> arrayListPartRows = getAllPartRowsByRowInLine(currentPart, true);
            if (arrayListPartRows == null || arrayListPartRows.Count < 1)
                return hashsetInlineElementIds;

            foreach (PartInfoViewModel partRow in arrayListPartRows)
            {
                if (partRow != null)
                {
                    PartRowType rowType = partRow.RowType;
                    // Multi-pipe and none rows are left out, so the returned set contains only
                    // elements of inline components such as accessories, not the pipes of the
                    // line.
                    if (rowType != PartRowType.eNoneType && rowType != PartRowType.eMultiPipeType)
                    {
                        PnIdRevitMappingRow selectedMappingRow = instanceMappingData.getOrCreateSelectedMappingRow(partRow);
                        if (selectedMappingRow != null)
                        {
                            foreach (ElementId id in selectedMappingRow.ElementIds)
                            {
                                if (!hashsetInlineElementIds.Contains(id))
                                    hashsetInlineElementIds.Add(id);
                            }
                        }
                    }
                }
            }

            return hashsetInlineElementIds;
        }

        /// <summary>
        /// Builds the ordered rows of the branch the given row belongs to, using the branch key the
        /// context derives from the row. With bOnlyInline false, index 0 is the start part and the
        /// last index is the end part, even if those are null. getPreAndNextPart relies on this
        /// when it marks a row as at the end.
        /// </summary>
        private List<PartInfoViewModel> getAllPartRowsByRowInLine(PartInfoViewModel partRow, bool bOnlyInline = false)
        {
            List<PartInfoViewModel> arrayListPartRows = new List<PartInfoViewModel>();

            if (partRow == null)
                return arrayListPartRows;

            PnIdModelerContext mc = PnIdModelerContext.getPnIdModelerContext();
            if (mc == null)
                return arrayListPartRows;

            PnIDKey key = mc.getBranchKeyByPartInfo(partRow);

            PartInfoViewModel startPart = mc.getStartPart(key);
            ObservableCollection<PartInfoViewModel> inlinePartList = mc.getInlinePartList(key);
            PartInfoViewModel endPart = mc.getEndPart(key);

            // The start and end parts are added without a null check, so the list length always
            // includes both slots unless only inline rows are asked for.
            if (!bOnlyInline)
                arrayListPartRows.Add(startPart);

            if (inlinePartList != null && inlinePartList.Count > 0)
            {
                foreach (PartInfoViewModel inlinePart in inlinePartList)
                    arrayListPartRows.Add(inlinePart);
            }

            if (!bOnlyInline)
                arrayListPartRows.Add(endPart);

            return arrayListPartRows;
        }

        /// <summary>
        /// Builds the same start/inline/end layout as getAllPartRowsByRowInLine, but it finds the
        /// line by line id within the selected project and drawing instead of through a row's
        /// branch key. A null line id, store, document, context or selected project gives an empty
        /// list.
        /// </summary>
        public List<PartInfoViewModel> getAllPartRowsByLineGroup(string lineId, bool bOnlyInline = false)
        {
            List<PartInfoViewModel> arrayListPartRows = new List<PartInfoViewModel>();

            if (lineId == null)
                return arrayListPartRows;

            Document doc = m_doc;
            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            if(doc == null || instanceMappingData == null)
                return arrayListPartRows;

            PnIdModelerContext mc = PnIdModelerContext.getPnIdModelerContext();
            if (mc == null || mc.SelectedProject == null)
                return arrayListPartRows;

            // The key is made from the selected project id, the selected drawing id and the given
            // line id, with its last two components null.
            PnIDKey key = new PnIDKey(mc.SelectedProject.Id, mc.SelectedDrawing.DrawingId, lineId, null, null);

            PartInfoViewModel startPart = mc.getStartPart(key);
            ObservableCollection<PartInfoViewModel> inlinePartList = mc.getInlinePartList(key);
            PartInfoViewModel endPart = mc.getEndPart(key);

            if (!bOnlyInline)
                arrayListPartRows.Add(startPart);

            if (inlinePartList != null && inlinePartList.Count > 0)
            {
                foreach (PartInfoViewModel inlinePart in inlinePartList)
                    arrayListPartRows.Add(inlinePart);
            }

            if (!bOnlyInline)
                arrayListPartRows.Add(endPart);

            return arrayListPartRows;
        }

        /// <summary>
        /// Returns the start part of the branch that contains the row, or null when the row, the
        /// context or the start part is missing. getConnectionPathOfLineByOnePipePartRow uses it as
        /// one end of a whole-line path.
        /// </summary>
        public PartInfoViewModel getStartPartRowsByRowInLine(PartInfoViewModel partRow)
        {
            if (partRow == null)
                return null;

            PnIdModelerContext mc = PnIdModelerContext.getPnIdModelerContext();
            if (mc == null)
                return null;

            PnIDKey key = mc.getBranchKeyByPartInfo(partRow);

            PartInfoViewModel startPart = mc.getStartPart(key);

            if (startPart != null )
                return startPart;
  
            return null;
        }

        /// <summary>
        /// Mirrors getStartPartRowsByRowInLine for the end part of the row's branch.
        /// </summary>
        public PartInfoViewModel getEndPartRowsByRowInLine(PartInfoViewModel partRow)
        {
            if (partRow == null)
                return null;

            PnIdModelerContext mc = PnIdModelerContext.getPnIdModelerContext();
            if (mc == null)
                return null;

            PnIDKey key = mc.getBranchKeyByPartInfo(partRow);

            PartInfoViewModel endPart = mc.getEndPart(key);

            if (endPart != null)
                return endPart;

            return null;
        }

        /// <summary>
        /// Finds the nearest neighbours of a row that count for connection checks. It walks outward
        /// from the row's position and skips branch rows, ignored rows and, when the row itself is
        /// a multi-pipe, adjacent multi-pipe rows. The start (index 0) and end (last index) are
        /// never skipped because the checks require index &gt; 0 and &lt; Count - 1. Example: for
        /// [S, A(ignored), P, V, E] with multi-pipe P at 2, pre moves from 1 to 0 and next stays at
        /// 3, so pre is S and next is V.
        /// </summary>
        public void getPreAndNextPart(PartInfoViewModel partRow, int nIndex, out PartInfoViewModel pre, out PartInfoViewModel next, out bool isAtEnd)
        {
            pre = null;
            next = null;

            isAtEnd = false;
            List<PartInfoViewModel> arrayListPartRows = getAllPartRowsByRowInLine(partRow);
            if (arrayListPartRows == null || arrayListPartRows.Count < 1)
                return;

            PartRowType rowType = partRow.RowType;

            int nPartRowIndex = getPartRowIndex(partRow, nIndex);

            // isAtEnd is set when the row itself is the start or the end part. isPartConnected
            // then treats it as connected without searching.
            if (nPartRowIndex == 0 || nPartRowIndex == (arrayListPartRows.Count - 1))
                isAtEnd = true;

            int nPrePartRowIndex = nPartRowIndex - 1;
            int nNextPartRowIndex = nPartRowIndex + 1;

            int nTemporaryLoopCount = 0;

            // Both sides advance in the same pass. The loop goes on while either side still moved,
            // so one side that stopped does not hold back the other.
            while (nPrePartRowIndex >= 0 && nNextPartRowIndex < arrayListPartRows.Count)
            {
                bool bOperated = false;
                if (nPrePartRowIndex > 0 )
                {
                    PartRowType prePartType = arrayListPartRows[nPrePartRowIndex].RowType;
                    bool bIgnored = false;
                    // Branch rows are treated exactly like ignored rows, and isIgnored is not
                    // consulted for them.
                    if(arrayListPartRows[nPrePartRowIndex].IsBranch)
                        bIgnored = true;
                    else
                        bIgnored = isIgnored(arrayListPartRows[nPrePartRowIndex]);

                    if (bIgnored || (prePartType == PartRowType.eMultiPipeType && rowType == PartRowType.eMultiPipeType))
                    {
                        nPrePartRowIndex -= 1;
                        bOperated = true;
                    }
                }

                if (nNextPartRowIndex < arrayListPartRows.Count - 1)
                {
                    PartRowType nextPartType = arrayListPartRows[nNextPartRowIndex].RowType;

                    bool bIgnored = false;
                    if (arrayListPartRows[nNextPartRowIndex].IsBranch)
                        bIgnored = true;
                    else
                        bIgnored = isIgnored(arrayListPartRows[nNextPartRowIndex]);

                    if (bIgnored || (nextPartType == PartRowType.eMultiPipeType && rowType == PartRowType.eMultiPipeType))
                    {
                        nNextPartRowIndex += 1;
                        bOperated = true;
                    }
                }

                // Each pass moves at least one index by one, so the list length bounds the number
                // of passes. The counter check is an extra stop after Count + 1 passes.
                if (!bOperated || nTemporaryLoopCount > (arrayListPartRows.Count + 1))
                    break;

                nTemporaryLoopCount++;
            }

            // The indices checked here may already point at the start or end part, so pre or next
            // can be a line end.
            if (nPrePartRowIndex >= 0)
                pre = arrayListPartRows[nPrePartRowIndex];
            if (nNextPartRowIndex < arrayListPartRows.Count)
                next = arrayListPartRows[nNextPartRowIndex];
        }

        /// <summary>
        /// This function tells if the given part is connected to its predecessor and successor.
        /// </summary>
        /// <param name="partRow">The row to check.</param>
        /// <param name="nIndex">The index of the part within a multipipe.</param>
        /// <param name="connectedIds">Out param. The mapped elements that were used to get the connection. No entries are added, if the function returns false.</param>
        /// <param name="bCheckConnectedIds">
        ///     If this is true, only those mapped ids are taken into account for the current check, that are directly connected to their succeding element.
        ///     That means, that notes will lead to a false result for off-pages or cross-references, since they are not directly connected.
        ///     If it is false, all mapped ids of a part, together with their connected elements, are used for the connection search. In that case, also notes
        ///     will give a positive result for off-pages or cross-references.
        ///     Default is true.
        ///</param>
        /// <param name="recursionDepth">Maximum depth to search recursively for branches that do not contain any mapping.</param>
        /// <param name="valIfNoEnd">The value to return, if they are not connected, because one of the ids was null or empty.</param>
        /// <returns>True or false, depending on whether the part is connected or not.</returns>
        public bool isPartConnected(PartInfoViewModel partRow, int nIndex, out List<ElementId> connectedIds, bool bCheckConnectedIds = true, int recursionDepth = 0, bool valIfNoEnd = false)
        {
            // The out list is created first, so callers get an empty list on every early return.
            connectedIds = new List<ElementId>();

            // An ignored row is reported as connected, so it never shows up as a broken
            // connection.
            if(isIgnored(partRow))
                return true;

            // Only multi-pipe rows get a real search. Component rows return true here, and their
            // connectivity is judged through the pipes on either side.
            if (partRow.RowType != PartRowType.eMultiPipeType)
                return true;

            PartInfoViewModel prePartRow, nextPartRow;
            bool isAtEnd = false;

            getPreAndNextPart(partRow, nIndex, out prePartRow, out nextPartRow, out isAtEnd);

            // Rows at the start or end of the line have no neighbour on one side and are accepted
            // as connected.
            if (isAtEnd)
                return true;

            return areTwoPartsConnected(partRow, prePartRow, nextPartRow, out connectedIds, recursionDepth, valIfNoEnd);
        }

        /// <summary>
        /// Returns the ids that stand for a part as one end of a connection search. A component row
        /// gives only its first mapped id. A multi-pipe row gives all its mapped ids plus the path
        /// found for its whole line between start and end parts, which is why the search can
        /// recurse.
        /// </summary>
        public List<ElementId> getMappedElements(PartInfoViewModel partRow, int recursionDepth)
        {
            List<ElementId> arrayListMappedElementIds = new List<ElementId>();

            if (partRow == null)
                return arrayListMappedElementIds;

            Document doc = m_doc;
            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            PartRowType rowType = partRow.RowType;

            if (doc == null || instanceMappingData == null || instanceMappingData.getData() == null)
                return arrayListMappedElementIds;

            if (rowType == PartRowType.eNoneType)
                return arrayListMappedElementIds;

            PnIdRevitMappingRow mappingRow = instanceMappingData.getOrCreateSelectedMappingRow(partRow);

            // mappingRow is used without a null check from here on, so this relies on the store
            // returning a row for every non-none part.
            if (rowType == PartRowType.eMultiPipeType)
            {
                foreach (ElementId id in mappingRow.ElementIds)
                {
                    arrayListMappedElementIds.Add(id);
                }

                // This call reaches areTwoPartsConnected again with recursionDepth + 1, and that
                // method stops once the depth passes 2.
                List<ElementId> arrayListConnectionPath = getConnectionPathOfLineByOnePipePartRow(doc, partRow, recursionDepth);
                if (arrayListConnectionPath != null && arrayListConnectionPath.Count > 0)
                {
                    foreach (ElementId id in arrayListConnectionPath)
                    {
                        // The path may repeat ids that are already mapped, so duplicates are
                        // filtered to keep each id once.
                        if (!arrayListMappedElementIds.Contains(id))
                            arrayListMappedElementIds.Add(id);
                    }
                }
            }
            else
            {
                // For a component only the first mapped element is taken, matching
                // doesPartContainOpenConnector.
                if(mappingRow.ElementIds.Count > 0)
                    arrayListMappedElementIds.Add(mappingRow.ElementIds.ToArray()[0]);
            }

            return arrayListMappedElementIds;
        }

        /// <summary>
        /// returns true if two part are connected, if true, connIds are out parameter which contain the ids of all pipes between two parts including the mapped parts.
        /// 
        /// First it collects all mapped ids of the two parts, then it searches the connection path between them.
        /// </summary>
        /// <param name="currentPartRow">The row to check.</param>
        /// <param name="prePartRow">The preceding part of the current part. Can be null, in that case, the currentPart is used.</param>
        /// <param name="nextPartRow">The successing part of the current part. Can be null, in that case, the currentPart is used.</param>
        /// <param name="connIds">Out param. The mapped elements that were used to get the connection. No entries are added, if the function returns false.</param>
        /// <param name="recursionDepth">Maximum depth to search recursively for branches that do not contain any mapping.</param>
        /// <param name="valIfNoEnd">The value to return, if they are not connected, because one of the ids was null or empty.</param>
        /// <returns>True or false, depending on whether they are connected or not.</returns>
        public bool areTwoPartsConnected(PartInfoViewModel currentPartRow, PartInfoViewModel prePartRow, PartInfoViewModel nextPartRow, out List<ElementId> connIds, int recursionDepth, bool valIfNoEnd)
        {
            // The out list starts empty, so every false return hands the caller an empty list.
            connIds = new List<ElementId>();
            // This bounds the mutual recursion through getMappedElements. A call at depth 0 can
            // nest to depths 1, 2 and 3, and the depth-3 call returns false with no path.
            if (recursionDepth > 2)
                return false;

            Document doc = m_doc;
            if (doc == null)
                return false;

            // A missing neighbour is replaced by the current row, so the current row's own mapped
            // ids become that end of the search.
            if (prePartRow == null)
                prePartRow = currentPartRow;
            if (nextPartRow == null)
                nextPartRow = currentPartRow;

            if (m_instanceMappingData == null)
                return false;

            // The current part's mapped ids get the lowest path cost and seed the connector walk.
            PnIdRevitMappingRow selectedMappingRow = m_instanceMappingData.getOrCreateSelectedMappingRow(currentPartRow);

            List<ElementId> arrayListMappedIds1 = getMappedElements(prePartRow, recursionDepth);
            List<ElementId> arrayListMappedIds2 = getMappedElements(nextPartRow, recursionDepth);

            // With no ids on one side there is nothing to search between, so the caller's
            // valIfNoEnd is returned unchanged. The whole-line path lookup passes false here.
            if (arrayListMappedIds1.Count == 0 || arrayListMappedIds2.Count == 0)
                return valIfNoEnd;

            HashSet<ElementId> allMappedElementIds = null;

            // The inline ids and the table-wide ids are passed on only to decide edge costs and to
            // check that a found path really runs through this line's elements.
            HashSet<ElementId> hashsetInlineElementIds = getAllMappedInlineElementIds(currentPartRow, out allMappedElementIds);

            connIds.Clear();
            if (areTwoElementConnected(doc, arrayListMappedIds1, arrayListMappedIds2, selectedMappingRow.ElementIds, hashsetInlineElementIds, allMappedElementIds, out connIds))
            {
                return true;
            }
            else
            {
                // On failure the list is emptied again, so a partly built path never reaches the
                // caller.
                connIds.Clear();
                return false;
            }
        }

        /// <summary>
        /// Finds the chain of elements that connects the whole line of a pipe row, from its start
        /// part to its end part. If either end part is missing, it falls back to a connection check
        /// between the row and its own neighbours. Both branches raise recursionDepth by one. The
        /// result is empty when nothing is found and null only for a null document or row.
        /// </summary>
        public List<ElementId> getConnectionPathOfLineByOnePipePartRow(Document doc, PartInfoViewModel PipePartRow, int recursionDepth)
        {
            if (doc == null || PipePartRow == null)
                return null;

            PartInfoViewModel startPart = getStartPartRowsByRowInLine(PipePartRow);
            PartInfoViewModel endPart = getEndPartRowsByRowInLine(PipePartRow);

            List<ElementId> arrayListConnIds = new List<ElementId>();

            if (startPart != null && endPart != null)
            {
                areTwoPartsConnected(PipePartRow, startPart, endPart, out arrayListConnIds, recursionDepth + 1, false);
            }
            else
            {
                isPartConnected(PipePartRow, PipePartRow.Index, out arrayListConnIds, true, recursionDepth + 1, false);
            }

            return arrayListConnIds;
        }

        /// <summary>
        /// checks if all ids in elemIds1 are connected to all ids in elemId2
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="elemIds1">Collection of mapped ids of the first element.</param>
        /// <param name="elemIds2">Collection of mapped ids of the second element.</param>
        /// <param name="mappedElementIds">List of all element ids of the current part.</param>
        /// <param name="mappedInlineElementIds">List of element ids of all parts between the two (needed to have connnection go through inline parts).</param>
        /// <param name="connectedIds">The connection path.</param>
        /// <returns>
        /// True or false, depending on whether the two elements are connected.
        /// Also, out argument 'connIds' contains the element ids that build the connection between them (inclusive the initial ids) on true.
        /// </returns>
        public static bool areTwoElementConnected(Document doc, List<ElementId> elemIds1, List<ElementId> elemIds2, HashSet<ElementId> mappedElementIds, HashSet<ElementId> mappedInlineElementIds, HashSet<ElementId> allMappedElementIds, out List<ElementId> connectedIds)
        {
            // The out list starts empty, so a false return always leaves connectedIds empty.
            connectedIds = new List<ElementId>();
            if (doc == null || elemIds1 == null || elemIds2 == null)
                return false;

            // Elements in these three piping categories are walked through when they are not one
            // of the two ends. Other categories are recorded as neighbours but not expanded unless
            // they are inline.
            List<ElementId> pipingCategoryIds = new List<ElementId>();
            pipingCategoryIds.Add(new ElementId(BuiltInCategory.OST_PipeCurves));
            pipingCategoryIds.Add(new ElementId(BuiltInCategory.OST_PipeFitting));
            pipingCategoryIds.Add(new ElementId(BuiltInCategory.OST_PipeAccessory));

            // Adjacency list from element id to the owners of the physical connectors joined to
            // it. It is filled lazily while the walk below runs and is then read by
            // MEPCompNode.Edges.
            Dictionary<ElementId, List<ElementId>> connInfo = new Dictionary<ElementId, List<ElementId>>();

            // The stack is seeded with the current part's elements first, then both end sets, then
            // the inline elements. Ids already on the stack are skipped.
            Stack<ElementId> arrayListQuery = new Stack<ElementId>();
            foreach (ElementId id in mappedElementIds)
            {
                arrayListQuery.Push(id);
            }
            foreach (ElementId id in elemIds1.Concat(elemIds2))
            {
                if (!arrayListQuery.Contains(id))
                    arrayListQuery.Push(id);
            }
            foreach (ElementId id in mappedInlineElementIds)
            {
                if (!arrayListQuery.Contains(id))
                    arrayListQuery.Push(id);
            }

            // Use a stack instead of recursion.
            // Stack can contain multiple infos of the same element (if it is a branching element, the elem can be reached multiple times!) 
            while (arrayListQuery.Count > 0)
            {
                ElementId nowelemId = arrayListQuery.Pop();

                // Each element is expanded only once. Later pops of the same id, which can happen
                // at branching elements, are skipped because the id already has an adjacency
                // entry.
                if (!connInfo.ContainsKey(nowelemId))
                {
                    Element elem = doc.GetElement(nowelemId);
                    if (elem != null)
                    {
                        connInfo[nowelemId] = new List<ElementId>();

                        ConnectorManager manager = null;
                        if (elem is FamilyInstance)
                        {
                            MEPModel mepModel = ((FamilyInstance)elem).MEPModel;
                            if (mepModel != null)
                                manager = mepModel.ConnectorManager;

                        }
                        else if (elem is MEPCurve)
                        {
                            manager = ((MEPCurve)elem).ConnectorManager;
                        }

                        if (manager != null && manager.Connectors.Size > 0)
                        {
                            foreach (Connector conn in manager.Connectors)
                            {
                                // Only physical connectors that are connected are followed.
                                // AllRefs gives the connectors joined to this one, and their
                                // owners are the neighbouring elements.
                                if (((int)conn.ConnectorType & (int)ConnectorType.Physical) != 0 && conn.IsConnected)
                                {
                                    foreach (Connector subConn in conn.AllRefs)
                                    {
                                        ElementId connElemId = subConn.Owner.Id;
                                        // Self-references and neighbours already recorded for this
                                        // element are skipped, so each edge appears once per
                                        // element.
                                        if (connElemId != nowelemId && !connInfo[nowelemId].Contains(connElemId))
                                        {
                                            // Mechanical equipment is dropped as a neighbour
                                            // unless it belongs to one of the two ends, so paths
                                            // cannot pass through unrelated equipment.
                                            if (!elemIds1.Contains(connElemId) && !elemIds2.Contains(connElemId))
                                            {
                                                Element connElem = doc.GetElement(connElemId);
                                                if (connElem != null && connElem.Category !=null && connElem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_MechanicalEquipment)
                                                    continue;
                                            }
                                            connInfo[nowelemId].Add(connElemId);

                                            // The walk continues from a neighbour only when the
                                            // current element is an inline element, or a pipe,
                                            // fitting or accessory that is not an end. Ends and
                                            // unrelated elements therefore get edges recorded but
                                            // do not push their neighbours, which keeps the graph
                                            // limited to the run between the parts.
                                            bool bInlineElemId = false;
                                            if (mappedInlineElementIds.Contains(nowelemId))
                                            {
                                                bInlineElemId = true;
                                            }

                                            else if (pipingCategoryIds.Contains(elem.Category.Id) && (!elemIds1.Contains(nowelemId) && !elemIds2.Contains(nowelemId)))
                                            {
                                                bInlineElemId = true;
                                            }

                                            if (bInlineElemId)
                                            {
                                                if (!arrayListQuery.Contains(connElemId))
                                                    arrayListQuery.Push(connElemId);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }



            // Every start/end pair is tried in order. The first pair whose cheapest path also
            // passes through a current or inline element decides the result.
            foreach (ElementId pathStart1 in elemIds1)
            {
                foreach (ElementId pathEnd2 in elemIds2)
                {
                    int cost = 0;
                    // The search starts at a node for pathStart1 that targets pathEnd2, begins
                    // with cost 0 and adds edge costs. The edge costs come from MEPCompNode.Edges,
                    // so routes over the current and inline elements win over routes over other
                    // parts' elements.
                    List<ElementId> path = Dijkstra.DijkstrasAlgorithm.Run<int, ElementId>(
                            new MEPCompNode(pathStart1, pathEnd2, mappedElementIds, mappedInlineElementIds, allMappedElementIds, connInfo),
                            0,
                            (dist, edgeValue) => dist + edgeValue,
                            out cost
                            ) as List<ElementId>;

                    // A non-empty path is taken as found. The end id is appended if the returned
                    // path lacks it.
                    if (path.Count > 0)
                    {
                        connectedIds = path;
                        if (!connectedIds.Contains(pathEnd2))
                            connectedIds.Add(pathEnd2);

                        bool bRealConnect = false;

                        // A path that reaches the end without touching any element of the current
                        // part or its inline parts does not count. The search then moves on to the
                        // next pair.
                        foreach (ElementId id in connectedIds)
                        {
                            if (mappedElementIds.Contains(id) || mappedInlineElementIds.Contains(id))
                            {
                                bRealConnect = true;
                                break;
                            }
                        }
                        if (bRealConnect)
                        {
                            // The ids of both ends are removed before returning, so connectedIds
                            // holds only the elements lying between them.
                            foreach (ElementId id in elemIds1)
                            {
                                connectedIds.Remove(id);
                            }
                            foreach (ElementId id in elemIds2)
                            {
                                connectedIds.Remove(id);
                            }

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Looks through the stored object mappings of one mapping type, where each entry maps an
        /// element id to a JSON list of ObjectMappingPnIdInfo. It returns a mapping built from the
        /// first list entry of the first element whose name equals the given family name. A null
        /// document, a family document, an empty name, missing data or no match all give null.
        /// </summary>
        public ObjectMapping getObjectMappingByRevitFamilyName(Document doc, string strRevitFamilyName, TabbedObjectMappingViewModel.MappingType eMappingType)
        {
            if (doc == null)
                return null;

            if (doc.IsFamilyDocument)
                return null;

            if (string.IsNullOrEmpty(strRevitFamilyName))
                return null;

            IDictionary<ElementId, string> mappingData = PnIDDataStorageUtils.GetObjectMappingData(doc, eMappingType);
            if (mappingData == null)
                return null;

            // Entries whose key is null or no longer resolves to an element are skipped instead of
            // ending the search.
            foreach (KeyValuePair<ElementId, string> pair in mappingData)
            {
                if (pair.Key == null)
                    continue;

                Element elem = doc.GetElement(pair.Key);
                if (elem == null)
                    continue;

                // String equality here is ordinal and case-sensitive, so names that differ only in
                // case do not match.
                if (elem.Name == strRevitFamilyName)
                {
                    List<ObjectMappingPnIdInfo> mappingInfoList = JsonConvert.DeserializeObject<List<ObjectMappingPnIdInfo>>(pair.Value);
                    // An entry whose JSON gives no items is skipped, so a later element with the
                    // same name can still supply the mapping.
                    if (mappingInfoList == null || mappingInfoList.Count <= 0)
                        continue;

                    ObjectMappingPnIdInfo firstSelMapping = mappingInfoList.FirstOrDefault();
                    if (firstSelMapping != null)
                    {
                        return new ObjectMapping(pair.Key, firstSelMapping, eMappingType, false);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the list of property comparisons between a P&amp;ID part and the Revit elements
        /// mapped to it. Each entry holds the expected values, and the later steps fill in the
        /// actual Revit value and flag mismatches. Expected values come from the object mappings
        /// for the part's class, and for accessories and equipment also from the property mappings
        /// in the settings. A single-element row is compared through its first mapped family
        /// instance, and a multi-pipe row through the pipes on its connection path.
        /// </summary>
        public List<PnIdRevitPropertyMapping> getPartMatchStatus(PartInfoViewModel partInfo)
        {
            List<PnIdRevitPropertyMapping> propertyMapping = new List<PnIdRevitPropertyMapping>();

            Document doc = m_doc;
            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            if (doc == null || partInfo == null)
            {
                return propertyMapping;
            }
            Row tempPartRow = partInfo.PartRow;
            PartRowType rowType = partInfo.RowType;
            if (rowType == PartRowType.eNoneType)
            {
                return propertyMapping;
            }

            if (doc == null || instanceMappingData == null || instanceMappingData.getData() == null)
                return propertyMapping;

            string pnpClassName = string.Empty;
            // A missing class name leaves the empty string, and the lookup below then finds no
            // mappings. A non-string value becomes null through the as-cast and ends the method at
            // the next check.
            if (tempPartRow.Properties.ContainsKey("PnPClassName") && tempPartRow.Properties["PnPClassName"] != null)
            {
                pnpClassName = tempPartRow.Properties["PnPClassName"] as string;
            }
            if (pnpClassName == null)
            {
                return propertyMapping;
            }

            string partSize = string.Empty;
            if (tempPartRow.Properties.ContainsKey("Size") && tempPartRow.Properties["Size"] != null)
            {
                partSize = tempPartRow.Properties["Size"] as string;
            }

            TabbedObjectMappingViewModel.MappingType eMappingType = TabbedObjectMappingViewModel.MappingType.eInvalid;
            // The lookup also reports the mapping type of the class, which decides which checks
            // are added below.
            List<ObjectMapping> objectMappings = PnIdPlacingEventHandler.getObjectMappingByPnIdClassName(doc, pnpClassName, out eMappingType);

            // A class with no object mapping yields no checks at all, so an empty list means
            // either nothing to compare or no mapping configured.
            if (objectMappings.Count < 1)
                return propertyMapping;

            if (eMappingType == TabbedObjectMappingViewModel.MappingType.ePipeAccessory || eMappingType == TabbedObjectMappingViewModel.MappingType.eMechanical)
            {
                List<string> mappedRevitFamilyNames = new List<string>();
                foreach (ObjectMapping objMapping in objectMappings)
                {
                    if(!string.IsNullOrEmpty(objMapping.RevitFamilyName))
                        mappedRevitFamilyNames.Add(objMapping.RevitFamilyName);
                }

                if (mappedRevitFamilyNames.Count >0)
                {
                    // Every mapped family name is an accepted value, so the part matches if the
                    // Revit family is any one of them.
                    PnIdRevitPropertyMapping familyMapping = new PnIdRevitPropertyMapping("ALL_MODEL_FAMILY_NAME", "PnPClassName", mappedRevitFamilyNames, pnpClassName, CompareType.eConvertRevitToStrings);
                    propertyMapping.Add(familyMapping);
                }

                if(eMappingType == TabbedObjectMappingViewModel.MappingType.ePipeAccessory)
                {
                    // The part's size serves as both the accepted value and the P&ID value, and
                    // the comparison is for equality.
                    PnIdRevitPropertyMapping type = new PnIdRevitPropertyMapping("ALL_MODEL_TYPE_NAME", "Size", new List<string>() { partSize }, partSize, CompareType.eCompareEqual);
                    propertyMapping.Add(type);
                }



                 // Each configured property mapping of the same type adds a check. Its Revit id is
                 // stored as a string that is later parsed either as a shared-parameter GUID or as
                 // a built-in parameter name.
                 var propMappingList = SettingsDialogViewModel.getPropertyMappingData(doc);
                foreach (var propMap in propMappingList)
                {
                    if (propMap.MappingType == eMappingType)
                    {
                        string pnidTabTag = string.Empty;
                        if (tempPartRow.Properties.ContainsKey(propMap.PnIDPropertyName) && tempPartRow.Properties[propMap.PnIDPropertyName] != null)
                        {
                            pnidTabTag = tempPartRow.Properties[propMap.PnIDPropertyName] as string;
                        }
                        PnIdRevitPropertyMapping pipeAccessoryMap = new PnIdRevitPropertyMapping(propMap.RevitPropertyID.ToString(), propMap.PnIDPropertyName,
                                                                                                new List<string>() { pnidTabTag }, pnidTabTag, CompareType.eConvertRevitToStrings);
                        propertyMapping.Add(pipeAccessoryMap);
                    }
                }
            }


            PnIdRevitMappingRow mappingRow = instanceMappingData.getOrCreateSelectedMappingRow(partInfo);

            int nMismatchCount = 0;
            if (rowType != PartRowType.eMultiPipeType)
            {
                if (mappingRow == null || mappingRow.ElementIds.Count < 1)
                    return propertyMapping;

                // Only the first mapped element is compared, and it must be a family instance,
                // otherwise the checks return without actual values.
                ElementId elementId = mappingRow.ElementIds.ToArray()[0];
                FamilyInstance pipeAccessory = doc.GetElement(elementId) as FamilyInstance;
                if (pipeAccessory == null)
                    return propertyMapping;

                // Check property for single family in model
                foreach (PnIdRevitPropertyMapping propertyCompareInfo in propertyMapping)
                {
                    if (propertyCompareInfo != null)
                    {
                        Parameter propFromRevit = null;
                        Guid builtInParamID = Guid.Empty;
                        BuiltInParameter builtInParam = BuiltInParameter.INVALID;
                        // The stored id is tried as a GUID first, and otherwise as a
                        // BuiltInParameter name. Enum.Parse throws for a string that is neither.
                        if(Guid.TryParse(propertyCompareInfo.RevitBuiltInParamId, out builtInParamID))
                        {
                            propFromRevit = pipeAccessory.get_Parameter(builtInParamID);
                        }
                        else
                        {
                            builtInParam = (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), propertyCompareInfo.RevitBuiltInParamId);
                            propFromRevit = pipeAccessory.get_Parameter(builtInParam);
                        }

                        // If the parameter has no value, the property might be defined in the family symbol
                        if (propFromRevit != null && !propFromRevit.HasValue)
                        {
                            if (pipeAccessory.Symbol != null)
                            {
                                propFromRevit = builtInParamID != Guid.Empty ? pipeAccessory.Symbol.get_Parameter(builtInParamID) : pipeAccessory.Symbol.get_Parameter(builtInParam);
                            }
                        }
                        if (propFromRevit != null)
                        {
                            // The actual value becomes a string according to the storage type.
                            // Doubles use their internal-unit value with the default format, and
                            // element ids use their integer value. Other storage types leave the
                            // actual value as it was.
                            if (propFromRevit.StorageType == StorageType.String)
                            {
                                propertyCompareInfo.RevitBuiltInParamActualValue = propFromRevit.AsString();
                            }
                            else if (propFromRevit.StorageType == StorageType.Double)
                            {
                                propertyCompareInfo.RevitBuiltInParamActualValue = propFromRevit.AsDouble().ToString();
                            }
                            else if (propFromRevit.StorageType == StorageType.Integer)
                            {
                                propertyCompareInfo.RevitBuiltInParamActualValue = propFromRevit.AsInteger().ToString();
                            }
                            else if (propFromRevit.StorageType == StorageType.ElementId)
                            {
                                propertyCompareInfo.RevitBuiltInParamActualValue = propFromRevit.AsElementId().IntegerValue.ToString();
                            }

                             // From here the entry carries the parameter's display name in place
                             // of the identifier used for the lookup above.
                             propertyCompareInfo.RevitBuiltInParamId = propFromRevit.Definition.Name;

                            if (!propertyCompareInfo.isRevitValueMatch())
                            {
                                // For a class-name mismatch, the P&ID value is replaced by the
                                // class that the actual Revit family maps to, or by an empty
                                // string when it maps to none, so the entry shows what the Revit
                                // element corresponds to.
                                if (String.Compare(propertyCompareInfo.PnIDPropertyName, "PnPClassName", true) == 0)
                                {
                                    ObjectMapping objMapping = getObjectMappingByRevitFamilyName(doc, propertyCompareInfo.RevitBuiltInParamActualValue, eMappingType);
                                    if (objMapping != null)
                                    {
                                        propertyCompareInfo.PnIDPropertyValue = objMapping.PnIDClassName;
                                    }
                                    else
                                    {
                                        propertyCompareInfo.PnIDPropertyValue = "";
                                    }
                                }
                                propertyCompareInfo.PropertyMismatch = true;
                                nMismatchCount++;
                            }
                        }
                    }
                }
            }
            else
            {
                // -1 stands for no usable size, and the size check below runs only for a positive
                // parsed value.
                double dblPipeSize = -1;
                List<string> mappedRevitFamilyTypes = new List<string>();
                // For pipes, the names in the object mappings are the accepted pipe type names.
                foreach (ObjectMapping objMapping in objectMappings)
                {
                    if (objMapping != null && !string.IsNullOrEmpty(objMapping.RevitFamilyName))
                    {
                        mappedRevitFamilyTypes.Add(objMapping.RevitFamilyName);
                    }
                }

                if (!string.IsNullOrEmpty(partSize) && !string.IsNullOrWhiteSpace(partSize))
                {
                    // The size text is parsed with the document's units as a pipe size, giving a
                    // value comparable to the pipe's calculated size parameter.
                    UnitFormatUtils.TryParse(doc.GetUnits(), UnitType.UT_PipeSize, partSize, out dblPipeSize);
                }

                PnIdRevitPropertyMapping pipeSizeInfo = null;
                PnIdRevitPropertyMapping pipeTypeInfo = null;
                List<ElementId> connIds = new List<ElementId>();
                // The elements between the pipe's neighbours are compared. When the search fails,
                // the row's own mapped ids are added instead. When the check returns true without
                // a search, as for ignored or end rows, no pipe is compared.
                if (!isPartConnected(partInfo, partInfo.Index, out connIds, true, 0, false) && mappingRow != null)
                {
                    foreach (ElementId id in mappingRow.ElementIds)
                    {
                        connIds.Add(id);
                    }
                }

                foreach (ElementId id in connIds)
                {
                    // Fittings and accessories on the path are not compared; only pipes are.
                    Autodesk.Revit.DB.Plumbing.Pipe pipe = doc.GetElement(id) as Autodesk.Revit.DB.Plumbing.Pipe;
                    if (pipe != null)
                    {
                        if (dblPipeSize > 0)
                        {
                            Parameter pipeSizeProp = pipe.get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE);
                            if (pipeSizeProp != null && pipeSizeProp.HasValue)
                            {
                                double dPipeValue = pipeSizeProp.AsDouble();
                                string strActualSizeValue = "";
                                // Sizes are compared with a tolerance. On a mismatch the actual
                                // size is formatted in document units, and one shared size entry
                                // is created or updated and flagged.
                                if (!PnIDModeler.Utils.AlmostEqual(dPipeValue, dblPipeSize))
                                {
                                    strActualSizeValue = UnitFormatUtils.Format(doc.GetUnits(), UnitType.UT_PipeSize, dPipeValue, true, false);
                                    if (!string.IsNullOrEmpty(strActualSizeValue) && !string.IsNullOrWhiteSpace(strActualSizeValue))
                                    {
                                        if (pipeSizeInfo == null)
                                        {
                                            pipeSizeInfo = new PnIdRevitPropertyMapping(pipeSizeProp.Definition.Name, "Size", new List<string>() { partSize }, strActualSizeValue, CompareType.eCompareEqual);
                                            propertyMapping.Add(pipeSizeInfo);
                                        }
                                        pipeSizeInfo.RevitBuiltInParamActualValue = strActualSizeValue;
                                        pipeSizeInfo.PropertyMismatch = true;
                                    }
                                }
                                else if (pipeSizeInfo == null)
                                {
                                    strActualSizeValue = partSize;
                                    pipeSizeInfo = new PnIdRevitPropertyMapping(pipeSizeProp.Definition.Name, "Size", new List<string>() { partSize }, strActualSizeValue, CompareType.eCompareEqual);
                                    pipeSizeInfo.RevitBuiltInParamActualValue = strActualSizeValue;
                                    propertyMapping.Add(pipeSizeInfo);
                                }
                            }
                        }

                        if (mappedRevitFamilyTypes.Count > 0 && pipe.PipeType != null)
                        {
                            string strActualTypeName = pipe.PipeType.Name;
                            // A pipe type outside the accepted names flags one shared type entry.
                            // A match creates the entry once, unflagged.
                            if (!mappedRevitFamilyTypes.Contains(strActualTypeName))
                            {
                                if (pipeTypeInfo == null)
                                {
                                    pipeTypeInfo = new PnIdRevitPropertyMapping("ALL_MODEL_TYPE_NAME", "PnPClassName", mappedRevitFamilyTypes, pnpClassName, CompareType.eConvertRevitToStrings);
                                    propertyMapping.Add(pipeTypeInfo);
                                }
                                pipeTypeInfo.RevitBuiltInParamActualValue = strActualTypeName;
                                pipeTypeInfo.PropertyMismatch = true;
                            }
                            else if (pipeTypeInfo == null)
                            {
                                pipeTypeInfo = new PnIdRevitPropertyMapping("ALL_MODEL_TYPE_NAME", "PnPClassName", mappedRevitFamilyTypes, pnpClassName, CompareType.eConvertRevitToStrings);
                                pipeTypeInfo.RevitBuiltInParamActualValue = strActualTypeName;
                                propertyMapping.Add(pipeTypeInfo);
                            }
                        }

                        // The loop stops at the first pipe that produced a mismatch, so the
                        // reported actual values come from that pipe.
                        if (pipeSizeInfo != null && pipeSizeInfo.PropertyMismatch)
                            break;
                        if (pipeTypeInfo != null && pipeTypeInfo.PropertyMismatch)
                            break;
                    }
                }
            }
            return propertyMapping;
        }

        /// <summary>
        /// Collects the pipe accessories that lie between a multi-pipe row's neighbours. It returns
        /// true when there is at least one. Component rows, failed connection checks and missing
        /// data give false with an empty list.
        /// </summary>
        public bool getPipePartAdditionalPartIds(PartInfoViewModel PartRow, int Index, out List<ElementId> additionalPartIds)
        {
            additionalPartIds = new List<ElementId>();

            Document doc = m_doc;
            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            if (doc == null || instanceMappingData == null || instanceMappingData.getData() == null)
                return false;

            if (PartRow == null)
                return false;

            PartRowType rowType = PartRow.RowType;
            // The check comes down to the row not being a multi-pipe. The none type is already
            // part of that.
            if (rowType == PartRowType.eNoneType || rowType != PartRowType.eMultiPipeType)
                return false;

            List<ElementId> connectionIds = new List<ElementId>();
            List<ElementId> uniqueConnectionIds = new List<ElementId>();
            // bCheckConnectedIds is passed as false here, and a failed connection leaves nothing
            // to report.
            if (!isPartConnected(PartRow, Index, out connectionIds, false, 0, false))
                return false;

            // The path is reduced to unique ids before filtering by category, so each accessory is
            // returned once.
            foreach (ElementId id in connectionIds)
            {
                if (!uniqueConnectionIds.Contains(id))
                    uniqueConnectionIds.Add(id);
            }

            foreach (ElementId id in uniqueConnectionIds)
            {
                if (!additionalPartIds.Contains(id))
                {
                    Element elem = doc.GetElement(id);
                    if (elem != null && elem.Category != null && elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeAccessory))
                    {
                        additionalPartIds.Add(id);
                    }
                }
            }

            if (additionalPartIds.Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Turns the accessories found by getPipePartAdditionalPartIds into display names of the
        /// form "type:family" read from each accessory's family type. Example: type "DN50" and
        /// family "Ball Valve" give "DN50:Ball Valve". A missing type name leaves a leading ":",
        /// and if both names are missing an empty string is added.
        /// </summary>
        public bool doesPipePartContainAdditionalParts(PartInfoViewModel PartRow, int Index, out List<string> additionalPartNames)
        {
            additionalPartNames = new List<string>();

            List<ElementId> additionalPartIds = new List<ElementId>();

            Document doc = m_doc;
            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            if (doc == null || instanceMappingData == null || instanceMappingData.getData() == null)
                return false;

            if (getPipePartAdditionalPartIds(PartRow, Index, out additionalPartIds))
            {
                foreach (ElementId id in additionalPartIds)
                {
                    Element elem = doc.GetElement(id);
                    if (elem != null && elem.Category != null && elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeAccessory))
                    {
                        FamilyInstance fInstance = elem as FamilyInstance;
                        if (fInstance != null)
                        {
                            FamilySymbol symbol = fInstance.Symbol;
                            if (symbol != null)
                            {
                                string name = "";
                                Parameter param = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);
                                if (param != null && param.HasValue)
                                {
                                    name = param.AsString();
                                }
                                Parameter param2 = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_FAMILY_NAME);
                                if (param2 != null && param2.HasValue)
                                {
                                    name += ":" + param2.AsString();
                                }
                                additionalPartNames.Add(name);
                            }
                        }
                    }
                }
            }
            
            if (additionalPartNames.Count > 0)
                return true;

            return false;
        }

        //Detect MisOrdered cases by checking the indicies and pnidkeys.
        public Dictionary<PartInfoViewModel, List<ElementId>> GetMappedAdditionalIds(string lineId, List<PartInfoViewModel> allPartRows)
        {
            Dictionary<PartInfoViewModel, List<ElementId>> accessoryIds = new Dictionary<PartInfoViewModel, List<ElementId>>();
            foreach (PartInfoViewModel partrow in allPartRows)
            {
                if (partrow != null && partrow.RowType == PartRowType.eMultiPipeType)
                {
                    //Checking whether a multipipe is misordered. Get its additional parts first.
                    List<ElementId> additionalIds = new List<ElementId>();
                    if (getPipePartAdditionalPartIds(partrow, partrow.Index, out additionalIds))
                    {
                        foreach (ElementId accessoryId in additionalIds)
                        {
                            // Accessories with no mapping row, or mapped on a different line, are
                            // not counted.
                            PnIdRevitMappingRow accessoryRow = m_instanceMappingData.GetMappingRowByRevitInstanceId(accessoryId);
                            if (accessoryRow != null && accessoryRow.PnIDKey.LineId == lineId)
                            {
                                if (!accessoryIds.ContainsKey(partrow))
                                {
                                    accessoryIds[partrow] = new List<ElementId>();
                                }
                                accessoryIds[partrow].Add(accessoryId);
                            }
                        }
                    }
                }
            }
            return accessoryIds;
        }

        /// <summary>
        /// Reports misordering for the branch that contains the given row, looking only at inline
        /// rows. The out dictionary holds the affected pipe rows and their accessories, and it is
        /// empty whenever false is returned.
        /// </summary>
        public bool IsMisorderLineGroupByInlinePart(PartInfoViewModel PartRow, out Dictionary<PartInfoViewModel, List<ElementId>> misOrderedMappedIds)
        {
            misOrderedMappedIds = new Dictionary<PartInfoViewModel, List<ElementId>>();

            if (PartRow == null)
                return false;

            Document doc = m_doc;
            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            if (doc == null || instanceMappingData == null)
                return false;

            //Only inline parts
            List<PartInfoViewModel> arrayListPartRows = getAllPartRowsByRowInLine(PartRow, true);

            // Lines with fewer than three inline rows are never reported as misordered.
            if (arrayListPartRows == null || arrayListPartRows.Count < 3)
                return false;

            misOrderedMappedIds = GetMappedAdditionalIds(PartRow.LineId, arrayListPartRows);

            if (misOrderedMappedIds.Count <= 0)
                return false;

            return true;
        }

        /// <summary>
        /// Same test as IsMisorderLineGroupByInlinePart, but the line is found by id within the
        /// selected project and drawing. A null or empty id gives false.
        /// </summary>
        public bool IsMisorderLineGroup(string strLineId, out Dictionary<PartInfoViewModel, List<ElementId>> misOrderedMappedIds)
        {
            misOrderedMappedIds = new Dictionary<PartInfoViewModel, List<ElementId>>();

            if (string.IsNullOrEmpty(strLineId))
                return false;

            Document doc = m_doc;
            DocumentInstancemappingData instanceMappingData = m_instanceMappingData;
            if (doc == null || instanceMappingData == null)
                return false;

            //Only inline parts
            List<PartInfoViewModel> arrayListPartRows = getAllPartRowsByLineGroup(strLineId, true);

            if (arrayListPartRows == null || arrayListPartRows.Count < 3)
                return false;

            misOrderedMappedIds = GetMappedAdditionalIds(strLineId, arrayListPartRows);

            if (misOrderedMappedIds.Count <= 0)
                return false;

            return true;
        }

        /// <summary>
        /// When the line is misordered, posts the warning failure to the document and then clears
        /// the mapping of every accessory reported for any pipe of the line. Returns true only if
        /// misordering was found and handled.
        /// </summary>
        public bool RemoveAllMisOrderMapping(string strLineId)
        {
            bool bFlag = false;
            Dictionary<PartInfoViewModel, List<ElementId>> misOrderIds = new Dictionary<PartInfoViewModel, List<ElementId>>();
            if (IsMisorderLineGroup(strLineId, out misOrderIds))
            {
                FailureMessage fMsg = new FailureMessage(GlobalInfo.MiniWarningId);
                m_doc.PostFailure(fMsg);

                PnIdRevitMappingTable mappingRows = m_instanceMappingData.getData();
                foreach (KeyValuePair<PartInfoViewModel, List<ElementId>> pair in misOrderIds)
                {
                    foreach (ElementId id in pair.Value)
                    {
                        PnIdRevitMappingRow mappingRow = m_instanceMappingData.GetMappingRowByRevitInstanceId(id);
                        if (mappingRow != null && mappingRow.ElementIds.Count >= 1)
                        {
                            // Status is cleared before the ids are emptied, because
                            // clearPartsStatus finds the affected parts through these same element
                            // ids and would find nothing afterwards.
                            clearPartsStatus(m_doc, mappingRow.ElementIds);
                            mappingRow.ElementIds.Clear();

                            // Ignored rows stay in the table with no elements so their ignored
                            // flag is kept. Other rows that are now empty are removed.
                            if (mappingRow.ElementIds.Count < 1 && !mappingRow.IsIgnored && mappingRows != null)
                            {
                                mappingRows.RemoveRowByPnIdKey(mappingRow.PnIDKey);
                            }
                        }
                    }
                }
                bFlag = true;
            }
            return bFlag;
        }

        /// <summary>
        /// Runs before the selected element is mapped to PartInfo. If misordering exists on its
        /// branch, it asks the user through a two-choice dialog. The first choice clears the
        /// conflicting mappings and returns true; the other choice returns false and changes
        /// nothing.
        /// </summary>
        public bool RemoveMisOrderMapping(PartInfoViewModel PartInfo, ElementId selectedMapId)
        {
            //true means to go on the setting
            bool bFlag = true;

            Dictionary<PartInfoViewModel, List<ElementId>> misOrderIds = new Dictionary<PartInfoViewModel, List<ElementId>>();
            if (IsMisorderLineGroupByInlinePart(PartInfo, out misOrderIds))
            {
                string strTitle = ResourceMain.MappingConflict;
                string mainInstruction = ResourceMain.WrongOrderInstruction + "\n" + ResourceMain.WhatToDo;
                string strCommandLink1Main = ResourceMain.WrongOrderMain1;
                string strCommandLink1Supporting = ResourceMain.WrongOrderSupporting1;

                string strCommandLink2Main = ResourceMain.WrongOrderMain2;
                string strCommandLink2Supporting = ResourceMain.WrongOrderSupporting2;

                if (invokeCustomizedWarningTaskDialog(strTitle, mainInstruction, strCommandLink1Main, strCommandLink1Supporting, strCommandLink2Main, strCommandLink2Supporting, true) == TaskDialogResult.CommandLink1)
                {
                    PnIdRevitMappingTable mappingRows = m_instanceMappingData.getData();

                    List<PartInfoViewModel> arrayListPartRows = getAllPartRowsByRowInLine(PartInfo, true);
                    foreach (KeyValuePair<PartInfoViewModel, List<ElementId>> pair in misOrderIds)
                    {
                        //Misordered case
                        if (!pair.Value.Contains(selectedMapId))
                        {
                            foreach (ElementId id in pair.Value)
                            {
                                PnIdRevitMappingRow mappingRow = m_instanceMappingData.GetMappingRowByRevitInstanceId(id);
                                if (mappingRow != null && mappingRow.ElementIds.Count >= 1)
                                {
                                    clearPartsStatus(m_doc, mappingRow.ElementIds);
                                    mappingRow.ElementIds.Clear();

                                    if (mappingRow.ElementIds.Count < 1 && !mappingRow.IsIgnored && mappingRows != null)
                                    {
                                        mappingRows.RemoveRowByPnIdKey(mappingRow.PnIDKey);
                                    }
                                }
                            }
                            continue;
                        }

                        // When the element being mapped is one of this pipe's accessories, the
                        // component rows lying between the pipe and PartInfo are unmapped instead.
                        // Example: for inline [P1, A, P2, B, P3] with PartInfo B and pipe P1, the
                        // scan starts at P1, adds A, skips P2 and stops at B, so only A is
                        // cleared.
                        List<PartInfoViewModel> successors = new List<PartInfoViewModel>();
                        bool bInRange = false;
                        foreach (PartInfoViewModel partRow in arrayListPartRows)
                        {
                            // The scan starts at whichever of the pipe row and PartInfo comes
                            // first and stops at the other one. If PartInfo comes first it is
                            // collected, and the filter below then excludes it.
                            if (partRow == pair.Key || partRow == PartInfo)
                            {
                                //at the second of the two we break out directly as we don't need the successors.
                                if (bInRange)
                                    break;
                                else
                                    bInRange = true;
                            }
                            if (bInRange)
                            {
                                PartRowType rowType = partRow.RowType;
                                if (rowType != PartRowType.eMultiPipeType && rowType != PartRowType.eNoneType)
                                    successors.Add(partRow);
                            }
                        }
                        foreach (PartInfoViewModel partrow in successors)
                        {
                            if (partrow != PartInfo)
                            {
                                //The first false end.
                                PnIdRevitMappingRow mappingRow = m_instanceMappingData.getMappingRowByPartInfo(partrow);
                                if (mappingRow != null && mappingRow.ElementIds.Count >= 1)
                                {
                                    clearPartsStatus(m_doc, mappingRow.ElementIds);
                                    mappingRow.ElementIds.Clear();
                                    if (mappingRow.ElementIds.Count < 1 && !mappingRow.IsIgnored && mappingRows != null)
                                    {
                                        mappingRows.RemoveRowByPnIdKey(mappingRow.PnIDKey);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                    bFlag = false;
            }
            return bFlag;
        }

        /// <summary>
        /// Shows a task dialog with two command links and returns the choice, or None without
        /// showing anything when the title or instruction is null. The dialog is disposed once Show
        /// returns.
        /// </summary>
        public static TaskDialogResult invokeCustomizedWarningTaskDialog(string strTitle, string strMainInstruction, string strCommandLink1Main, string strCommandLink1Supporting, string strCommandLink2Main, string strCommandLink2Supporting, bool bShowWarningIcon = false)
        {
            if (strTitle == null || strMainInstruction == null)
                return TaskDialogResult.None;
            TaskDialog mainDialog = new TaskDialog(strTitle);
            using (mainDialog)
            {
                // Turning off the automatic prefix keeps the title exactly as passed in.
                mainDialog.TitleAutoPrefix = false;
                mainDialog.MainInstruction = strMainInstruction;
                if (bShowWarningIcon)
                    mainDialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
                mainDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, strCommandLink1Main, strCommandLink1Supporting);
                mainDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, strCommandLink2Main, strCommandLink2Supporting);

                return mainDialog.Show();
            }
        }

        /// <summary>
        /// Shows a warning dialog with the given common buttons and returns the button pressed. It
        /// returns None without showing anything when any text argument is null.
        /// </summary>
        public static TaskDialogResult invokeWarningTaskDialog(string strTitle, string strMainInstruction, string strMainContent, TaskDialogCommonButtons buttons)
        {
            if (strTitle == null || strMainInstruction == null || strMainContent == null)
                return TaskDialogResult.None;
            TaskDialog mainDialog = new TaskDialog(strTitle);
            using (mainDialog)
            {
                mainDialog.TitleAutoPrefix = false;
                mainDialog.CommonButtons = buttons;
                mainDialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
                mainDialog.MainInstruction = strMainInstruction;
                mainDialog.MainContent = strMainContent;
                return mainDialog.Show();
            }
        }

        /// <summary>
        /// Resets the mapping status of the part rows mapped to each element. For an accessory or
        /// equipment, each mapped part is cleared together with its adjacent multi-pipe rows. For a
        /// pipe or fitting, only the mapped parts themselves are cleared. Elements of other
        /// categories, missing elements and elements without a category are skipped.
        /// </summary>
        public void clearPartsStatus(Document doc, ICollection<ElementId> ids)
        {
            foreach (ElementId id in ids)
            {
                Element elem = doc.GetElement(id);
                if (elem == null)
                    continue;
                if (elem.Category == null)
                    continue;

                //if it is a pipe accessory or mechanical equipment
                if (elem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipeAccessory || elem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_MechanicalEquipment)
                {
                    foreach (PartInfoViewModel part in m_instanceMappingData.getMappedPartsByElementId(id))
                    {
                        clearPartsStatus(part);
                    }
                }
                //Else if it is a pipe or pipe fitting
                else if (elem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipeCurves || elem.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipeFitting)
                {
                    foreach (PartInfoViewModel part in m_instanceMappingData.getMappedPartsByElementId(id))
                    {
                        if (part != null)
                        {
                            part.clearMappingStatus();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets mapping status for the parts a stored key refers to. A key with a part id clears
        /// the parts the context returns for that id as start and as end part, each with its
        /// neighbours. A key with only a line id clears every part of that line group. A key with
        /// neither does nothing.
        /// </summary>
        public void clearPartsStatusByPnidKey(PnIDKey pnidKey)
        {
            // The context is looked up by the document's hash code, so it is the context for this
            // helper's document.
            PnIdModelerContext mc = PnIdModelerContext.getPnIDModelerContext(m_doc.GetHashCode());
            if (mc == null)
                return;

            //Partid based pnidkey
            if (pnidKey.PartId != null)
            {
                //Get all inline parts including this part first.
                foreach (PartInfoViewModel p in mc.getStartPart(pnidKey.PartId))
                {
                    if (p != null)
                        clearPartsStatus(p);
                }

                foreach (PartInfoViewModel p in mc.getEndPart(pnidKey.PartId))
                {
                    if (p != null)
                        clearPartsStatus(p);
                }   
            }

            else if (pnidKey.LineId != null)
            {
                foreach (PartInfoViewModel partRow in mc.getAllPartsByLineGroup(pnidKey, true))
                {
                    if (partRow != null)
                        partRow.clearMappingStatus();
                }
            }
        }

        /// <summary>
        /// Maps each data-storage element back to the key it stores and clears the parts of that
        /// key. Only the first matching key per storage id is used, and storage ids with no key are
        /// skipped.
        /// </summary>
        public void clearPartsStatusByDataStorage(Document doc, ICollection<ElementId> datastorageIds)
        {
            //Get <pnidkey, datastorageId> mapping
            IDictionary<PnIDKey, ElementId> mapping = PnIDDataStorageUtils.getAllInstanceMappingDataStorages(doc);
            foreach (ElementId eId in datastorageIds)
            {
                foreach (KeyValuePair<PnIDKey, ElementId> pair in mapping)
                {
                    if (pair.Value == eId)
                    {
                        clearPartsStatusByPnidKey(pair.Key);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the mapping status of a row and of the rows whose status depends on it, walking
        /// outward from its position in the line. For a multi-pipe row, every other entry with the
        /// same part id is cleared on both sides. For a component row, adjacent multi-pipe rows are
        /// cleared until the first non-pipe row on each side. Example: clearing V in [S, P1, P2, V,
        /// P3, E] clears P2 and P1 before stopping at S, and clears P3 before stopping at E.
        /// </summary>
        public void clearPartsStatus(PartInfoViewModel partInfo)
        {
            if (partInfo == null)
                return;

            PnIdModelerContext mc = PnIdModelerContext.getPnIDModelerContext(m_doc.GetHashCode());
            if (mc == null)
                return;

            //Check whether it is multipipe type
            bool bIsMultiPipe = partInfo.RowType == PartRowType.eMultiPipeType;
            partInfo.clearMappingStatus();
            int nIndex = -1;
            List<PartInfoViewModel> arrayListPartRows=getAllPartRowsByRowInLine(partInfo);
            foreach (PartInfoViewModel p in arrayListPartRows)
            {
                nIndex++;
                // The row's position is found by PartId, so the first entry with that id is taken
                // as the starting point.
                if (p != null && p.PartId == partInfo.PartId)
                {
                    break;
                }
            }

            int nPreIndex = nIndex - 1;
            int nNextIndex = nIndex + 1;

            while (nPreIndex > -1)
            {
                // Null entries are passed over without ending the walk.
                if (arrayListPartRows[nPreIndex] != null)
                {
                    if (bIsMultiPipe)
                    {
                        if(arrayListPartRows[nPreIndex].PartRow.Id == partInfo.PartRow.Id)
                            arrayListPartRows[nPreIndex].clearMappingStatus();
                    }
                    else
                    {
                        if (arrayListPartRows[nPreIndex].RowType == PartRowType.eMultiPipeType)
                            arrayListPartRows[nPreIndex].clearMappingStatus();
                        else
                            break;
                    }
                }

                nPreIndex--;
            }

            while (nNextIndex < arrayListPartRows.Count)
            {
                if (arrayListPartRows[nNextIndex] != null)
                {
                    if (bIsMultiPipe)
                    {
                            if(arrayListPartRows[nNextIndex].PartRow.Id == partInfo.PartRow.Id)
                                arrayListPartRows[nNextIndex].clearMappingStatus();
                    }

                    else
                    {
                        if (arrayListPartRows[nNextIndex].RowType == PartRowType.eMultiPipeType)
                            arrayListPartRows[nNextIndex].clearMappingStatus();
                        else
                            break;
                    }
                }

                nNextIndex++;
            }
        }

        /// <summary>
        /// Node of the shortest-path search used by areTwoElementConnected. It wraps one element id
        /// together with the target id, the shared adjacency list and the three id sets that set
        /// edge costs. A new node is created for every edge, so equality and hashing by element id
        /// are what let the search recognise an element it has already reached.
        /// </summary>
        public sealed class MEPCompNode : Dijkstra.Node<int, ElementId>
        {
            /// <summary>
            /// Element this node stands for. It is the identity used by Equals and GetHashCode.
            /// </summary>
            public ElementId ElemId { get; private set; }

            /// <summary>
            /// Target element of the search. It is passed on unchanged to every node created from
            /// this one.
            /// </summary>
            public ElementId EndElemId { get; private set; }

            /// <summary>
            /// Adjacency built by areTwoElementConnected. Elements without an entry have no edges
            /// and are dead ends.
            /// </summary>
            public Dictionary<ElementId, List<ElementId>> ConnectionInfo { get; set; }

            /// <summary>
            /// Ids mapped to any part. Reaching one that is not current or inline costs the most.
            /// </summary>
            public HashSet<ElementId> AllMappedElementIds { get; set; }

            /// <summary>
            /// Ids mapped to the part under test, reached at the lowest cost.
            /// </summary>
            public HashSet<ElementId> MappedElementIds { get; set; }

            /// <summary>
            /// Ids of the line's inline components, which also cost the lowest so paths can run
            /// through them.
            /// </summary>
            public HashSet<ElementId> MappedInlineElementIds { get; set; }

            public MEPCompNode(ElementId elemId, ElementId endElemId, HashSet<ElementId> mappedElementIds, HashSet<ElementId> mappedInlineElementIds, HashSet<ElementId> allMappedElementIds, Dictionary<ElementId, List<ElementId>> connectionInfo)
            {
                ElemId = elemId;
                EndElemId = endElemId;
                AllMappedElementIds = allMappedElementIds;
                ConnectionInfo = connectionInfo;
                MappedElementIds = mappedElementIds;
                MappedInlineElementIds = mappedInlineElementIds;
            }

            public override bool Equals(Dijkstra.Node<int, ElementId> other)
            {
                // Only the element id is compared. The cast means every node in the search must be
                // an MEPCompNode.
                return ElemId == ((MEPCompNode)other).ElemId;
            }

            public override int GetHashCode()
            {
                return ElemId.GetHashCode();
            }

            /// <summary>
            /// The search ends when it reaches the node for the end element.
            /// </summary>
            public override bool IsFinal
            {
                get { return ElemId == EndElemId; }
            }

            /// <summary>
            /// Builds one edge for each neighbour in the adjacency list. Example: from a start
            /// element, a route over a current pipe (1) and an unmapped fitting (10) to an end
            /// mapped to another part (100) costs 111, while a route over another part's pipe (100)
            /// to the same end costs 200, so the first route is chosen.
            /// </summary>
            public override IEnumerable<Dijkstra.Edge<int, ElementId>> Edges
            {
                get
                {
                    List<Dijkstra.Edge<int, ElementId>> edges = new List<Dijkstra.Edge<int, ElementId>>();
                    if (ConnectionInfo.ContainsKey(ElemId))
                    {
                        foreach (ElementId connId in ConnectionInfo[ElemId])
                        {
                            // Elements of the current part and inline parts are cheapest, elements mapped to other parts are the most expensive.
                            int cost = 10;
                            if (MappedElementIds.Contains(connId) || MappedInlineElementIds.Contains(connId))
                                cost = 1;
                            else if (AllMappedElementIds.Contains(connId))
                                cost = 100;

                            edges.Add(new Dijkstra.Edge<int, ElementId>(cost, ElemId, new MEPCompNode(connId, EndElemId, MappedElementIds, MappedInlineElementIds, AllMappedElementIds, ConnectionInfo)));
                        }
                    }
                    return edges;
                }
            }
        }

    }
}
