/*
 * Holds the rows of a grid of P&ID items, each carrying the Revit element ids mapped to it, and
 * raises property-change notifications so bound views refresh. RevitId and IsMapped are both
 * derived from ElementIds, so a change to that list made through the setter or through
 * addElementId announces both. GetSampleRows fills one shared static collection on its first call
 * and returns that same collection afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;

namespace RevitModelingHost
{
    public class PlaceholderPnIDRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared sample collection. It is null until GetSampleRows first runs. After that every
        /// caller gets this one instance, including any rows or ids added to it later.
        /// </summary>
        public static PlaceholderPnIDRowCollection rowColl;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Derived from ElementIds: false for an empty list, true once the list holds at least one
        /// id.
        /// </summary>
        public Nullable<bool> IsMapped 
        { 
            get
            {
                if (ElementIds.Count < 1)
                {
                    return new Nullable<bool>(false);
                }
                return new Nullable<bool>(true);
            }
            set
            {   
                // do nothing because no where setting value, but has to defined for implement INotifyFrop
            }
        }
        
        public int RowId { get; set; }

        public string ClassName { get; set; }

        public string ShortDesc { get; set; }

        public string Size { get; set; }

        private List<int> _ElementIds = new List<int>();
        public List<int> ElementIds
        {
            get { return _ElementIds;}
            set
            {
                _ElementIds = value;
                OnPropertyChanged("RevitId");
                OnPropertyChanged("IsMapped");
            }
        }

        /// <summary>
        /// Use this rather than ElementIds.Add. Adding to the list directly changes RevitId and
        /// IsMapped without notifying bound views.
        /// </summary>
        public void addElementId(int newId)
        {
            _ElementIds.Add(newId);
            OnPropertyChanged("RevitId");
            OnPropertyChanged("IsMapped");
        }



        public string PnIDId { get; set; }

        /// <summary>
        /// Joins the ids with a trailing separator: ids 12 and 34 give "12 ; 34 ; ". An empty list
        /// gives an empty string.
        /// </summary>
        public string RevitId
        {
            get
            {
                String ids = "";
                foreach (int id in ElementIds)
                {
                    ids += id.ToString() + " ; ";
                }
                return ids;
            }
        }

        public PlaceholderPnIDRow()
        {
            RowId = -1;
            // The list is already empty on a fresh instance, so this line leaves it unchanged.
            ElementIds.Clear();
            ClassName = String.Empty;
            ShortDesc = String.Empty;
        }

        protected void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler ev = PropertyChanged;
            if (ev != null)
            {
                ev(this, new PropertyChangedEventArgs(name));
            }
        }


        public static PlaceholderPnIDRowCollection GetSampleRows()
        {
            // The else branch returns early, so the four sample rows are added only on the first
            // call.
            if (rowColl == null)
            {
                rowColl = new PlaceholderPnIDRowCollection();
            }
            else
            {
                return rowColl;    // prevent populate again
            }

            PlaceholderPnIDRow row1 = new PlaceholderPnIDRow();
            row1.RowId = 1;
            row1.ShortDesc = "Gate Valve";
            // Assigning through the setter raises the RevitId and IsMapped notifications, though
            // no handler is attached yet on a new row.
            row1.ElementIds = new List<int>();
            row1.Size = "2\"";
            row1.ClassName = "GateValve";
            rowColl.Add(row1);

            PlaceholderPnIDRow row2 = new PlaceholderPnIDRow();
            row2.RowId = 2;
            row2.ShortDesc = "Ball Valve";
            row2.ElementIds = new List<int>();
            row2.Size = "4\"";
            row2.ClassName = "BallValve";
            rowColl.Add(row2);

            PlaceholderPnIDRow row3 = new PlaceholderPnIDRow();
            row3.RowId = 3;
            row3.ShortDesc = "Pipe";
            row3.ElementIds = new List<int>();
            row3.Size = "6\"";
            row3.ClassName = "Pipe";
            rowColl.Add(row3);

            PlaceholderPnIDRow row4 = new PlaceholderPnIDRow();
            row4.RowId = 4;
            row4.ShortDesc = "Pipe";
            row4.ElementIds = new List<int>();
            row4.Size = "2\"";
            row4.ClassName = "Pipe";
            rowColl.Add(row4);

            return rowColl;
        }
    }

    /// <summary>
    /// The grid's rows.
    /// </summary>
    public class PlaceholderPnIDRowCollection : ObservableCollection<PlaceholderPnIDRow>
    {
    }
}
