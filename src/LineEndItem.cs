/*
 * Plain data holder: an id plus named nullable integer properties.
 */
using System.Collections.Generic;

namespace RevitModelingHost
{
    public class LineEndItem
    {
        public string Id { get; set; }

        public Dictionary<string, int?> Properties { get; set; }
    }
}
