using System.Data;

namespace Connector.Data
{
    /// <summary>
    /// Extension form of ServerDataTable.FromDataTable, as the SAP B1 helper calls it.
    /// </summary>
    public static class DataTableExtensions
    {
        public static ServerDataTable FromDataTable(this DataTable table)
        {
            return ServerDataTable.FromDataTable(table);
        }
    }
}
