/*
 * Converts a System.Data.DataTable to and from a plain form whose column types are stored as
 * type-name strings and whose rows are object arrays, and offers a fluent builder for that form.
 * FromDataTable stores each type as Type.ToString(), and ToDataTable resolves the name again with
 * Type.GetType. PKColumns is set only by the builder; neither conversion fills or reads it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Connector.Data
{
    public class ServerDataTable
    {
        public string TableName { get; set; }
        public ServerDataTableColumn[] Columns { get; set; }
        public string[] PKColumns { get; set; }
        public object[][] Rows { get; set; }
        

        public static ServerDataTable FromDataTable(DataTable table)
        {
            if(table == null)
            {
                return null;
            }

            ServerDataTable serverDataTable = new ServerDataTable();
            serverDataTable.TableName = table.TableName;

            // A table with no columns gives an empty Columns array, not null.
            int count = table.Columns?.Count ?? 0;
            var columns = new List<ServerDataTableColumn>(count);
            for (int i = 0; i < count; i++)
            {
                var column = table.Columns[i];
                columns.Add(new ServerDataTableColumn()
                {
                    Name = column.ColumnName,
                    DataType = column.DataType.ToString()
                });
            }

            serverDataTable.Columns = columns.ToArray();

            var rows = new List<object[]>();
            foreach(DataRow row in table.Rows)
            {
                // ItemArray gives one value per column in column order, so each stored row lines
                // up with Columns.
                rows.Add(row.ItemArray);
            }

            serverDataTable.Rows = rows.ToArray();

            return serverDataTable;
        }

        /// <summary>
        /// Columns are created only when Columns is non-empty, and rows are added only when columns
        /// exist, so rows without columns are dropped. Type.GetType is called with throwOnError
        /// set, so a type name that cannot be resolved, or a null DataType, makes the whole
        /// conversion throw.
        /// </summary>
        public DataTable ToDataTable()
        {
            DataTable table = new DataTable();

            if(this.TableName != null)
            {
                table.TableName = this.TableName;
            }

            if (this.Columns != null && this.Columns.Length > 0)
            {
                foreach (var column in this.Columns)
                {
                    // Type.ToString gives names such as "System.Int32", which Type.GetType
                    // resolves again.
                    table.Columns.Add(new DataColumn(column.Name, Type.GetType(column.DataType, true)));
                }

                if (this.Rows != null && this.Rows.Length > 0)
                {
                    foreach (var row in this.Rows)
                    {
                        // DataRowCollection.Add(object[]) fills columns in order and converts each
                        // value to its column type. It throws if a row has more values than there
                        // are columns or if a value cannot be converted.
                        table.Rows.Add(row);
                    }                    
                }
            }

            return table;
        }        
    }

    public class ServerDataTableColumn
    {
        public string Name { get; set; }
        public string DataType { get; set; }
    }

    public class ServerDataTableBuilder
    {
        private string tableName;
        private List<ServerDataTableColumn> columns;
        private List<string> pkColumns;
        private List<object[]> rows;

        public ServerDataTableBuilder()
        {
            this.columns = new List<ServerDataTableColumn>();
            this.pkColumns = new List<string>();
            this.rows = new List<object[]>();
        }

        public ServerDataTableBuilder TableName(string name)
        {
            this.tableName = name ?? throw new ArgumentNullException(nameof(name));
            return this;
        }

        public ServerDataTableBuilder AddColumn(string name, string dataType = null)
        {
            var column = new ServerDataTableColumn()
            {
                Name = name ?? throw new ArgumentNullException(nameof(name)),
                DataType = dataType
            };

            this.columns.Add(column);
            return this;
        }

        public ServerDataTableBuilder AddPKColumn(string name)
        {
            this.pkColumns.Add(name ?? throw new ArgumentNullException(nameof(name)));
            return this;
        }

        public ServerDataTableBuilder AddRow(object[] row)
        {
            if(row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }

            // The count is checked against the columns added so far. With two columns, a
            // three-item row throws, and columns added later are not checked against rows already
            // added.
            if(row.Length != this.columns.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(row), "row items count should be equals to specified columns");
            }

            this.rows.Add(row);
            return this;
        }

        /// <summary>
        /// Each empty list becomes null rather than an empty array, which ToDataTable handles by
        /// skipping columns or rows.
        /// </summary>
        public ServerDataTable GetDataTable()
        {
            return new ServerDataTable()
            {
                TableName = this.tableName,
                Columns = this.columns.Any() ? this.columns.ToArray() : null,
                PKColumns = this.pkColumns.Any() ? this.pkColumns.ToArray() : null,
                Rows = this.rows.Any() ? this.rows.ToArray() : null
            };
        }
    }
}
