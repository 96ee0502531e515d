/*
 * Holds one mapping between a diagram item, identified by key, tag and end type, and the set of
 * model element ids mapped to it, plus an ignore flag. A row counts as mapped only while its id
 * set is non-empty. Equality compares the scalar fields and treats the id sets as sets, ignoring
 * order.
 */
using PnIDModeler.Models;
using PnIDModeler.ViewModels;
using System;
using System.Collections.Generic;

namespace RevitModelingHost
{
    public class PnIdRevitMappingRow
    {
        private const int StoredInfoNumber = 3;
        
        public PnIDKey PnIDKey { get; set; }
        public bool IsIgnored { get; set; }
        public string PnIDTag { get; set; }
        public PartInfoViewModel.PartEndType PartEndType { get; set; }
        
        private HashSet<Autodesk.Revit.DB.ElementId> _ElementIds = new HashSet<Autodesk.Revit.DB.ElementId>();
        /// <summary>
        /// The setter replaces the set by reference, so a caller's set is shared with this row;
        /// addElementId and clearMapping act on whichever set is current.
        /// </summary>
        public HashSet<Autodesk.Revit.DB.ElementId> ElementIds 
        { 
            get { return _ElementIds; }
            set { _ElementIds = value; } 
        }

        public bool isMapped()
        {
            if (ElementIds.Count <= 0)
                return false;

            return true;
        }


        public void clearMapping()
        {
            if (ElementIds.Count > 0)
                ElementIds.Clear();
           
        }

        public PnIdRevitMappingRow()
        {
            PnIDKey = new PnIDKey();
            PnIDTag = "";
            ElementIds = new HashSet<Autodesk.Revit.DB.ElementId>();
            IsIgnored = false;
            PartEndType = PartInfoViewModel.PartEndType.ANY;
        }

        /// <summary>
        /// Sets of equal count where every id of this row is in the other are equal as sets.
        /// PnIDKey is compared with !=, which uses that type's operator if it defines one, else
        /// reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            PnIdRevitMappingRow row = obj as PnIdRevitMappingRow;
            if (row == null)
                return false;

            if (this.PnIDKey != row.PnIDKey)
                return false;
            if (this.IsIgnored != row.IsIgnored)
                return false;
            if (this.PnIDTag != row.PnIDTag)
                return false;
            if (this.PartEndType != row.PartEndType)
                return false;
            if (this.ElementIds.Count != row.ElementIds.Count)
                return false;
            foreach (var elemid in this.ElementIds)
            {
                if (!row.ElementIds.Contains(elemid))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The given id set is stored by reference and must not be null, because isMapped,
        /// clearMapping and addElementId use it directly.
        /// </summary>
        public PnIdRevitMappingRow(PnIDKey pnidKey, string pnpTag, HashSet<Autodesk.Revit.DB.ElementId> ids, bool isIgnored = false, PartInfoViewModel.PartEndType endtype = PartInfoViewModel.PartEndType.ANY)
        {
            PnIDKey = pnidKey;
            ElementIds = ids;
            PnIDTag = pnpTag;
            IsIgnored = isIgnored;
            PartEndType = endtype;
        }

        /// <summary>
        /// Returns false and leaves the set unchanged for a duplicate id; returns true after adding
        /// a new one.
        /// </summary>
        public bool addElementId(Autodesk.Revit.DB.ElementId id)
        {
            if (_ElementIds.Contains(id))
                return false;
            _ElementIds.Add(id);
            return true;
        }
    }
}
