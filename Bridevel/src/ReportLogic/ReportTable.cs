using System.ComponentModel;

using Bridevel.Data;

namespace Bridevel.ReportLogic
{
    /// <summary>
    /// Contains information about a report table, which is defined by its columns and also the filter expression and
    /// sort order when the table is a child of another table in a master-detail report.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class ReportTable
    {
        /// <summary>
        /// The name is also what a child filter expression uses as the prefix in "Table.Column"
        /// tokens that refer to this table's row.
        /// </summary>
        private string tableName;
        private string commandText;
        private ReportTableCollection reportTableCollection;
        private ReportColumnCollection reportColumnCollection;
        /// <summary>
        /// Sorting is allowed unless a constructor or the setter turns it off.
        /// </summary>
        private bool allowSorting = true;
        /// <summary>
        /// The parent, expression, sort and outer join values have no public setters and are only
        /// set by AddSubTable on the parent. A table made directly with a constructor has no parent
        /// and null for all three.
        /// </summary>
        private ReportTable parent;
        private string expression;
        private string sort;
        private bool outerJoin;

        /// <summary>
        /// Creates a report table.
        /// </summary>
        public ReportTable()
        {
        }

        /// <summary>
        /// Creates a report table with the specified table name.
        /// </summary>
        /// <param name="tableName">The name of the report table.</param>
        public ReportTable(string tableName)
        {
            this.tableName = tableName;
        }

        /// <summary>
        /// Creates a report table with the specified table name and command text.
        /// </summary>
        /// <param name="tableName">The name of the report table.</param>
        /// <param name="commandText">The command-text used for loading the table from a data source.</param>
        public ReportTable(string tableName, string commandText)
        {
            this.tableName = tableName;
            this.commandText = commandText;
        }

        /// <summary>
        /// Creates a report table with the specified table name, command text and whether sorting is allowed.
        /// </summary>
        /// <param name="tableName">The name of the report table.</param>
        /// <param name="commandText">The command-text used for loading the table from a data source.</param>
        /// <param name="allowSorting">Whether sorting is allowed for the table.</param>
        public ReportTable(string tableName, string commandText, bool allowSorting)
        {
            this.tableName = tableName;
            this.commandText = commandText;
            this.allowSorting = allowSorting;
        }

        /// <summary>
        /// The name of the report table.
        /// </summary>
        public string TableName
        {
            get
            {
                return this.tableName;
            }
            set
            {
                this.tableName = value;
            }
        }
        /// <summary>
        /// The command-text used for loading the table from a data source.
        /// </summary>
        public string CommandText
        {
            get
            {
                return this.commandText;
            }
            set
            {
                this.commandText = value;
            }
        }
        /// <summary>
        /// Whether sorting is allowed for the table.
        /// </summary>
        public bool AllowSorting
        {
            get
            {
                return this.allowSorting;
            }
            set
            {
                this.allowSorting = value;
            }
        }
        /// <summary>
        /// The table's collection of columns.
        /// </summary>
        public ReportColumnCollection Columns
        {
            // The column collection is created on first access, so this getter never returns null
            // and tables that never touch their columns don't allocate one.
            get
            {
                if (this.reportColumnCollection==null)
                {
                    this.reportColumnCollection = new ReportColumnCollection();
                }
                return this.reportColumnCollection;
            }
        }
        /// <summary>
        /// A collection of subtables for this report table.
        /// </summary>
        public ReportTableCollection SubTables
        {
            // Created on first access in the same way as Columns, so AddSubTable can always add to
            // it.
            get
            {
                if (this.reportTableCollection==null)
                {
                    this.reportTableCollection = new ReportTableCollection();
                }
                return this.reportTableCollection;
            }
        }
        /// <summary>
        /// The parent table that owns this table to make a master-detail relationship.
        /// </summary>
        public ReportTable ParentTable
        {
            get
            {
                return this.parent;
            }
        }
        /// <summary>
        /// The filter expression for the table.
        /// </summary>
        public string Expression
        {
            get
            {
                return this.expression;
            }
        }
        /// <summary>
        /// The sort-order for the table.
        /// </summary>
        public string Sort
        {
            get
            {
                return this.sort;
            }
        }
        /// <summary>
        /// Whether an outer JOIN should be used when loading data from the data source with a master-detail filter expression.
        /// </summary>
        public bool OuterJoin
        {
            get
            {
                return this.outerJoin;
            }
        }

        /// <summary>
        /// Adds a child table to this table to create a master-detail relationship.
        /// </summary>
        /// <param name="tableName">The name of the child table.</param>
        /// <param name="commandText">The command-text for loading the table from the data source.</param>
        /// <param name="expression">The filter expression to use for master-detail relationship.</param>
        /// <param name="sort">The sort order for the child table.</param>
        /// <param name="outerJoin">Whether to use an outer JOIN.</param>
        /// <returns>The new ReportTable object.</returns>
        public ReportTable AddSubTable(string tableName, string commandText, string expression, string sort, bool outerJoin)
        {
            // The child is created through the collection first, so it is already listed under
            // this table before its parent link and filter settings are filled in.
            ReportTable newTable = this.SubTables.Add(tableName, commandText);
            // The parent link lets a child find the master row's table when its filter expression
            // is resolved.
            newTable.parent = this;
            newTable.expression = expression;
            newTable.sort = sort;
            newTable.outerJoin = outerJoin;
            return newTable;
        }
    }
}
