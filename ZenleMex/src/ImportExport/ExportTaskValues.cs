/*
 * Holds one exported row: a header, a table-footer flag, and form values keyed by integer.
 */
using System.Collections.Generic;
using TalraVan.Models.LorlerexApi;

namespace ZenleMex.ImportExport
{
    public class ExportTaskValues
    {
        public bool IsTableFooter { get; set; }
        public string Header { get; set; }
        public ExportTaskValues() { }
        public Dictionary<int,FormValue> Values { get; set; }
    }
}
