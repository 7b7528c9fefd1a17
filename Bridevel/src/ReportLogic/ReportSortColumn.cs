using System;
using System.ComponentModel;

namespace Bridevel.ReportLogic
{
    /// <summary>
    /// Specifies the name of a column and the sort direction for the column that will be used to sort report rows.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Serializable()]
    public class ReportSortColumn
    {
        /// <summary>
        /// The table that owns the sort column, so the same column name can be told apart across
        /// parent and child tables.
        /// </summary>
        private string tableName;
        private string columnName;
        private ReportSortDirection direction;

        /// <summary>
        /// All three values are stored as given and are not checked, so a null table or column name
        /// is kept unchanged.
        /// </summary>
        public ReportSortColumn(string tableName, string columnName, ReportSortDirection direction)
        {
            this.tableName = tableName;
            this.columnName = columnName;
            this.direction = direction;
        }

        /// <summary>
        /// The table that the report column belongs to.
        /// </summary>
        public string TableName
        {
            get
            {
                return tableName;
            }
            set
            {
                tableName = value;
            }
        }
        /// <summary>
        /// The report column that will be used for sorting the report rows.
        /// </summary>
        public string ColumnName
        {
            get
            {
                return this.columnName;
            }
            set
            {
                this.columnName = value;
            }
        }
        /// <summary>
        /// The sort direction for the report column.
        /// </summary>
        public ReportSortDirection Direction
        {
            get
            {
                return this.direction;
            }
            set
            {
                this.direction = value;
            }
        }
    }
}
