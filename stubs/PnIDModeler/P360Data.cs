// Stand-in for the P&ID project data types of Autodesk.ProcessPower.P360.Data: a project, a
// project item with its sequence number, a data row with its properties, and a class table.
// Instances are made by the project server stand-in (PnIDModeler.Web.ProjectServer).
using System.Collections.Generic;

namespace Autodesk.ProcessPower.P360.Data
{
    /// <summary>A P&amp;ID project on the server.</summary>
    public class ProjectInfo
    {
        internal ProjectInfo(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }
    }

    /// <summary>
    /// One item (drawing, file...) of a project. Sequence grows each time the item changes on the
    /// server.
    /// </summary>
    public class ProjectItemInfo
    {
        internal ProjectItemInfo(string id, long sequence, string name, string content)
        {
            Id = id;
            Sequence = sequence;
            Name = name;
            Content = content;
        }

        public string Id { get; private set; }

        public long Sequence { get; private set; }

        internal string Name { get; private set; }

        /// <summary>Text that DownloadPlantItem writes to the local file.</summary>
        internal string Content { get; private set; }
    }

    /// <summary>A P&amp;ID data row: its id and its properties (Tag, Size, PnPClassName...).</summary>
    public class Row
    {
        internal Row(string id, IDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public string Id { get; private set; }

        public IDictionary<string, object> Properties { get; private set; }
    }

    /// <summary>A P&amp;ID class table: its class name and the class it derives from (null at the root).</summary>
    public class Table
    {
        internal Table(string id, string baseTable)
        {
            Id = id;
            BaseTable = baseTable;
        }

        public string Id { get; private set; }

        public string BaseTable { get; private set; }
    }
}
