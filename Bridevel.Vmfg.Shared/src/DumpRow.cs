using Bridevel.Data;
using System.Diagnostics;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Debug helper; calls to dump are dropped from non-DEBUG builds by the Conditional attribute.
    /// </summary>
    class DumpRow
    {
        /// <summary>
        /// Dump information about the row. Only compiled in debug mode
        /// </summary>
        /// <param name="inputRow"></param>
        [Conditional("DEBUG")]
        public void dump(DataRow inputRow)
        {
            foreach (System.Data.DataColumn column in inputRow.Table.Columns)
            {
                bool isNull;
                // Null state is read per column, but nothing is kept or written out.
                isNull = inputRow.IsNull(column.ColumnName);
            }
        }
    }
}
