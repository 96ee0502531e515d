/*
 * Holds the set of mapping rows, each linking one PnID key to a set of Revit element ids, with a
 * tag, end type and ignored flag. The loading constructor parses each distinct JSON string from
 * the per-element map and makes one row per distinct key. It fills each row's ids by scanning the
 * whole map again, then applies the ignored list, marking matching rows or adding empty ignored
 * rows. Lookups and removals by key scan the rows and compare keys with ==, and AddRow replaces a
 * row with the same key. GetAllRows hands out the live set, which callers change in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Autodesk.ProcessPower.P360.Data;

using RevitModelingHost.RevitHelpers;
using RevitModelingHost.Resources;

using PnIDModeler.Models;
using PnIDModeler.ViewModels;


namespace RevitModelingHost
{
    public class PnIdRevitMappingTable
    {
        /// <summary>
        /// Rows are matched by key through linear scans; the set's own lookup is used only by
        /// RemoveRow and the Contains checks in the loading constructor.
        /// </summary>
        private HashSet<PnIdRevitMappingRow> m_PnIDRevitMappingRows;

        public PnIdRevitMappingTable()
        {
            this.m_PnIDRevitMappingRows = new HashSet<PnIdRevitMappingRow>();
        }

        /// <summary>
        /// Collects every element id whose stored JSON parses to the given key. Example: with
        /// entries 10 → key A, 11 → key B and 12 → key A, key A yields {10, 12}.
        /// </summary>
        private HashSet<ElementId> GetElementIdListByPnIDKey(IDictionary<ElementId, string> mappingData, PnIDKey pnIDKey)
        {
            HashSet<ElementId> elementIds = new HashSet<ElementId>();
            foreach (KeyValuePair<ElementId, string> elementIdAndInfo in mappingData)
            {
                // Each value is parsed again here for every key, so building the table costs about
                // rows times entries. Null or empty values are skipped, as by the constructor.
                if (string.IsNullOrEmpty(elementIdAndInfo.Value))
                {
                    continue;
                }
                InstanceMappingInfo pnIDMappingInfo = JsonConvert.DeserializeObject<InstanceMappingInfo>(elementIdAndInfo.Value);
                if (pnIDMappingInfo != null)
                {
                    if (pnIDMappingInfo.PnIdKey == pnIDKey && !elementIds.Contains(elementIdAndInfo.Key))
                    {
                        elementIds.Add(elementIdAndInfo.Key);
                    }
                }
                
            }
            return elementIds;
        }

        /// <summary>
        /// used to get real mapping data
        /// </summary>
        /// <param name="mappingData"></param>
        public PnIdRevitMappingTable(IDictionary<ElementId, string> mappingData, IList<string> ignoredPnIDParts)
        {
            this.m_PnIDRevitMappingRows = new HashSet<PnIdRevitMappingRow>();

            // This is a Cache Table for Unique Value to InstanceMappingInfo
            ICollection<string> allMappingData = new Collection<string>();
            // Identical strings are kept once, so elements that share a row are parsed once here;
            // different strings with the same key, such as ones with differing tags, still reach
            // the loop below.
            foreach (string pnIDMappingInfoStr in mappingData.Values)
            {
                if (!allMappingData.Contains(pnIDMappingInfoStr))
                {
                    allMappingData.Add(pnIDMappingInfoStr);
                }
            }

            // this is to get information from Revit; 
            foreach (string pnIDMappingInfoStr in allMappingData)
            {
                if (string.IsNullOrEmpty(pnIDMappingInfoStr))
                {
                    continue;
                }
                InstanceMappingInfo pnIDMappingInfo = JsonConvert.DeserializeObject<InstanceMappingInfo>(pnIDMappingInfoStr);
                if (pnIDMappingInfo != null)
                {
                    // Only the first string seen for a key creates the row, so its tag and end
                    // type win over later strings with that key.
                    bool exists = false;
                    foreach (PnIdRevitMappingRow existingRow in this.m_PnIDRevitMappingRows)
                    {
                        if (existingRow.PnIDKey == pnIDMappingInfo.PnIdKey)
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        HashSet<ElementId> curElementIds = GetElementIdListByPnIDKey(mappingData, pnIDMappingInfo.PnIdKey);
                        // Rows start out not ignored; the ignored list below sets the flag.
                        bool isIgnored = false;
                        PnIdRevitMappingRow newMappingRow = new PnIdRevitMappingRow(pnIDMappingInfo.PnIdKey, pnIDMappingInfo.PnIDTag, curElementIds, isIgnored, pnIDMappingInfo.PartEndType);
                        if (!this.m_PnIDRevitMappingRows.Contains(newMappingRow))
                        {
                            this.m_PnIDRevitMappingRows.Add(newMappingRow);
                        }
                    }
                }
            }

            // An ignored entry marks the existing row with its key; when no element maps to that
            // key, it adds a row with no elements so the ignored state is still kept.
            foreach (string ignoredPnIDPartStr in ignoredPnIDParts)
            {
                InstanceMappingInfo pnIDMappingInfo = JsonConvert.DeserializeObject<InstanceMappingInfo>(ignoredPnIDPartStr);
                // An empty string parses to null and is skipped.
                if (pnIDMappingInfo == null)
                {
                    continue;
                }
                bool exist = false;
                foreach (var mappingRow in this.m_PnIDRevitMappingRows)
                {
                    if (mappingRow.PnIDKey == pnIDMappingInfo.PnIdKey)
                    {
                        mappingRow.IsIgnored = true;
                        exist = true;
                        break;
                    }
                }
                if (!exist)
                {
                    PnIdRevitMappingRow newMappingRow = new PnIdRevitMappingRow(pnIDMappingInfo.PnIdKey, pnIDMappingInfo.PnIDTag, new HashSet<ElementId>(), true, pnIDMappingInfo.PartEndType);
                    if (!this.m_PnIDRevitMappingRows.Contains(newMappingRow))
                    {
                        this.m_PnIDRevitMappingRows.Add(newMappingRow);
                    }
                }
            }
        }

        /// <summary>
        /// Add Row, replacing an existing row with the same key
        /// </summary>
        /// <param name="mappingRow"></param>
        public void AddRow(PnIdRevitMappingRow mappingRow)
        {
            // if exists row in table: remove that first;
            if (this.GetRow(mappingRow.PnIDKey) != null)
            {
                this.RemoveRowByPnIdKey(mappingRow.PnIDKey);
            }

            // add a NEW one
            this.m_PnIDRevitMappingRows.Add(mappingRow);
        }

        /// <summary>
        /// Remove Row
        /// </summary>
        /// <param name="mappingRow"></param>
        /// <returns></returns>
        public bool RemoveRow(PnIdRevitMappingRow mappingRow)
        {
            // Uses the HashSet's own equality for the row object, while RemoveRowByPnIdKey
            // compares keys.
            if (this.m_PnIDRevitMappingRows.Contains(mappingRow))
            {
                this.m_PnIDRevitMappingRows.Remove(mappingRow);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Remove Row
        /// </summary>
        /// <param name="pnidKey"></param>
        /// <returns></returns>
        public bool RemoveRowByPnIdKey(PnIDKey pnidKey)
        {
            // Removing inside the foreach works only because the method returns right after,
            // before the enumerator moves on; only the first row with the key is removed.
            foreach (var row in m_PnIDRevitMappingRows)
            {
                if (row.PnIDKey == pnidKey)
                {
                    m_PnIDRevitMappingRows.Remove(row);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a key that holds just the part id and lets the current modeler context complete
        /// it, so the result depends on the selected project; the context must exist.
        /// </summary>
        public bool RemoveRowByPnId(string pnpId)
        {
            PnIDKey pnidKey = new PnIDKey();
            pnidKey.PartId = pnpId;
            pnidKey = PnIdModelerContext.getPnIdModelerContext().compositPartListKey(pnidKey);

            return this.RemoveRowByPnIdKey(pnidKey);
        }

        /// <summary>
        /// Clear Data for manual Create Instance
        /// </summary>
        public void ClearData()
        {
            if (this.m_PnIDRevitMappingRows != null)
            {
                this.m_PnIDRevitMappingRows.Clear();
            }
        }

        /// <summary>
        /// Get PnIdRevitMappingRow, only get one
        /// </summary>
        /// <param name="pnidKey"></param>
        /// <returns></returns>
        public PnIdRevitMappingRow GetRow(PnIDKey pnidKey)
        {
            foreach (PnIdRevitMappingRow mappingRow in m_PnIDRevitMappingRows)
            {
                if (mappingRow.PnIDKey == pnidKey)
                {
                    return mappingRow;
                }
            }
            return null;
        }

        /// <summary>
        /// Completes the key the same way as RemoveRowByPnId, then looks it up by key.
        /// </summary>
        public PnIdRevitMappingRow GetRow(string pnpId)
        {
            PnIDKey pnidKey = new PnIDKey();
            pnidKey.PartId = pnpId;
            pnidKey = PnIDModeler.Models.PnIdModelerContext.getPnIdModelerContext().compositPartListKey(pnidKey);

            return this.GetRow(pnidKey);
        }

        /// <summary>
        /// Returns the field itself, not a copy, so any change to it changes the table, and rows
        /// must not be removed while it is being enumerated.
        /// </summary>
        public HashSet<PnIdRevitMappingRow> GetAllRows()
        {
            return this.m_PnIDRevitMappingRows;
        }
    }
}
