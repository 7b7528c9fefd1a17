/*
 * Describes one table of a business object as a node in a tree of table definitions, and drives
 * that tree against the database: it builds the in-memory schema, loads rows and saves changes.
 * Child nodes come from AddChildTable, whose key must extend the parent's key, and most operations
 * recurse from the root down childTables. The load methods depend on each other's results.
 * LoadTableDefinitions or LoadColumnDefinitions must put every table into the dataset before
 * LoadRelatedTableDefinitions and LoadRelationships add columns and relations to them, and before
 * the data loads fill them. SaveTableData on the root checks foreign keys, sends deletions
 * child-first and updates parent-first, then writes sync, workflow and SeldaDex records.
 * Direct-exchange entries are collected in a per-instance list along the way.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Text;

using Bridevel.Data;

using DataSet = Bridevel.Data.DataSet;
using DataTable = Bridevel.Data.DataTable;
using DataRow = Bridevel.Data.DataRow;
using DataColumn = Bridevel.Data.DataColumn;

namespace Bridevel.DataLogic {
   /// <summary>
   /// Defines a database table to be loaded into a dataset for eventual storage in the database.
   /// </summary>
   [EditorBrowsable(EditorBrowsableState.Never)]
   public class TableDefinition {

      /// <summary>
      /// Owning data object. It supplies the dataspace name that qualifies every table in generated
      /// SQL, the database instance used by auto-numbering and column-only loading, and the custom
      /// attributes read during saves. Its runtime type also sets the UsePrimaryKey default in the
      /// constructor.
      /// </summary>
      private DataObject               dataObject;
      /// <summary>
      /// Table name inside the owning dataspace; also the name of the dataset table this definition
      /// creates, fills and saves.
      /// </summary>
      private string                   tableName;
      /// <summary>
      /// Key columns in order. LoadTableData, CheckForExistence and AutoNumber bind values by
      /// position against this order. A child's array must start with the parent's key columns,
      /// because LoadParentChildRelationship pairs them by position.
      /// </summary>
      private string[]                 primaryKeyNames;
      /// <summary>
      /// Empty for a root. For a child, AddChildTable sets it to the parent's primaryKeyNames array
      /// itself rather than a copy, and its length is how many leading child key columns join to
      /// the parent.
      /// </summary>
      private string[]                 parentKeyNames;
      /// <summary>
      /// Extra SQL condition that LoadTableData and Browse append to the where clause; an empty
      /// string adds nothing.
      /// </summary>
      private string                   additionalWhereClause;

      /// <summary>
      /// Child definitions, visited in collection order by every recursive load, save and check.
      /// </summary>
      private TableDefinitionCollection      childTables = new TableDefinitionCollection();
      /// <summary>
      /// Null for the root. Several methods use this to tell the root apart: only the root clears
      /// the dataset, and only a child may change TriggerSyncEvent.
      /// </summary>
      private TableDefinition                parentTable;
      /// <summary>
      /// Columns computed from expressions rather than read from the database; for metadata tables
      /// they are the only columns the dataset table gets.
      /// </summary>
      private ColumnDefinitionCollection     additionalColumns = new ColumnDefinitionCollection();
      /// <summary>
      /// Lookup relationships to other tables, turned into ForeignDataRelation entries and
      /// "RELATIONSHIP:COLUMN" columns by LoadRelatedTableDefinitions.
      /// </summary>
      private RelatedTableDefinitionCollection
                                             relatedTables = new RelatedTableDefinitionCollection();

      /// <summary>
      /// When true the table has no database counterpart. Reads, updates, deletions, sync writes
      /// and foreign key checks are skipped for it, and its key is built from additional columns.
      /// </summary>
      private bool                     isMetaData;
      /// <summary>
      /// Passed as the last argument when the PrimaryKey constraint is added. LoadColumnDefinitions
      /// builds no key at all when it is false.
      /// </summary>
      private bool                     usePrimaryKey = true;
      /// <summary>
      /// Read by the parent's HasChildRowChanges; when false, changes in this table do not count as
      /// changes of the parent row.
      /// </summary>
      private bool                     triggerSyncEvent = true;
      /// <summary>
      /// Filled by the sync-setting overload of WriteSync with rows routed to direct exchange,
      /// cleared at the start of SaveTableData and published on the dataset at its end.
      /// </summary>
      private ArrayList                directExchangeInfoList = new ArrayList();

      /// <summary>
      /// Constructor.
      /// </summary>
      public TableDefinition(DataObject dataObject, string tableName, string[] primaryKeyNames) {
         this.dataObject = dataObject;
         this.tableName = tableName;
         // Copied so later edits to the caller's array cannot change the key used in generated SQL
         // and constraints.
         this.primaryKeyNames = (string[])primaryKeyNames.Clone();
         this.parentKeyNames = new string[0];
         this.additionalWhereClause = String.Empty;

         // Transactions and services start without an enforced primary key; the UsePrimaryKey
         // setter can still change this afterwards.
         if(this.dataObject is DataTransaction || this.dataObject is DataService) {
            usePrimaryKey = false;
         }
      }

      /// <summary>
      /// Name of this table
      /// </summary>
      public string TableName {
         get { return this.tableName; }
      }

      /// <summary>
      /// Primary key for this table
      /// </summary>
      public string[] PrimaryKeyNames {
         get { return this.primaryKeyNames; }
      }

      /// <summary>
      /// Foreign key for this table
      /// </summary>
      public string[] ParentKeyNames {
         get { return this.parentKeyNames; }
      }

      /// <summary>
      /// Additional condition applied when reading this table
      /// </summary>
      public string AdditionalWhereClause {
         get { return this.additionalWhereClause; }
         set { this.additionalWhereClause = value; }
      }

      /// <summary>
      /// Child tables
      /// </summary>
      public TableDefinitionCollection ChildTables {
         get { return this.childTables; }
      }

      /// <summary>
      /// Parent table
      /// </summary>
      public TableDefinition ParentTable {
         get { return this.parentTable; }
      }

      /// <summary>
      /// Columns that are defined in the table but do not actually exist in the database.
      /// They must be calculated at run time via an expression.
      /// </summary>
      public ColumnDefinitionCollection AdditionalColumns {
         get { return this.additionalColumns; }
      }

      /// <summary>
      /// Return data object for this table
      /// </summary>
      public DataObject DataObject {
         get { return this.dataObject; }
      }

      /// <summary>
      /// This property tells whether this table uses the data view's primary key.
      /// By default, all primary keys are used when creating data sets and the primary
      /// key for each data table is the table's primary key; however, this can be
      /// disabled for a given table to create a data set with no primary keys.
      /// </summary>
      public bool UsePrimaryKey {
         get { return this.usePrimaryKey; }
         set { this.usePrimaryKey = value; }
      }

      public bool IsMetaData {
         get { return this.isMetaData; }
         set { this.isMetaData = value; }
      }

      public bool TriggerSyncEvent {
         get { return this.triggerSyncEvent; }
         set {
            // Ignored for a root definition, meaning one with no parent or a parent with an empty
            // name, so a root always keeps the default of true.
            if(ParentTable != null && ParentTable.TableName.Length > 0) {
               this.triggerSyncEvent = value;
            }
         }
      }

      /// <summary>
      /// Add a child table
      /// </summary>
      public TableDefinition AddChildTable(string childTableName, params string[] childKeyNames) {

         // The child key must be strictly longer than this table's key: its leading columns repeat
         // the parent key and at least one more column tells child rows apart. For example, with
         // parent key ORDER_ID, the child key ORDER_ID, LINE_NO passes, while a child key of just
         // ORDER_ID throws KeySpecificationIllegal.
         if(childKeyNames.Length <= this.primaryKeyNames.Length) {
            throw new DataManagerException("KeySpecificationIllegal");
         }

         // The child shares this table's data object, so both tables live in the same dataspace
         // and database instance.
         TableDefinition td = this.childTables.Add(this.dataObject, childTableName, childKeyNames);
         td.parentTable = this;
         // Sharing the array lets LoadParentChildRelationship pair each parent key column with the
         // child key column at the same position.
         td.parentKeyNames = this.primaryKeyNames;

         return td;
      }

      /// <summary>
      /// Add a related table
      /// </summary>
      public RelatedTableDefinition AddRelatedTable(string relationshipName, string dataspaceName, string tableName) {

         // This overload records only the relationship name and the target table; it sets no
         // parent, key or data columns on the returned definition.
         return this.relatedTables.Add(this, relationshipName, dataspaceName, tableName);

      }

      /// <summary>
      /// Add a related table relationship.
      /// </summary>
      public RelatedTableDefinition AddRelatedTable(string relationshipName, string dataspaceName, string tableName,
            string parentKeyName, string childKeyName, params string[] dataColumnNames) {

         RelatedTableDefinition rtd = this.relatedTables.Add(this, relationshipName, dataspaceName, tableName);

         // Both lists are comma-separated and matched by position. For example, parentKeyName
         // "CUSTOMER_ID,SITE_ID" with childKeyName "ID,SITE" gives two pairs: CUSTOMER_ID to ID
         // and SITE_ID to SITE.
         string[] parentKeyColumnNames = parentKeyName.Split(',');
         string[] childKeyColumnNames  = childKeyName.Split(',');

         // Equal counts matter because LoadRelatedTableData binds the i-th parent value to the
         // i-th key placeholder of the lookup query.
         if(parentKeyColumnNames.Length != childKeyColumnNames.Length) {
            throw new DataManagerException("RelatedKeySpecificationIllegal");
         }

         rtd.ParentColumnNames = parentKeyColumnNames;
         rtd.KeyColumnNames    = childKeyColumnNames;
         // Extra columns of the related table that are copied into this table under the name
         // "RELATIONSHIP:COLUMN" whenever a lookup matches.
         rtd.DataColumnNames   = dataColumnNames;

         return rtd;
      }

      /// <summary>
      /// Add a column that is defined in the table but does not actually exist in the database.
      /// The data must be calculated at run time via an expression.
      /// </summary>
      /// <param name="columnName">Name of the column</param>
      /// <param name="dataType">SQL data type of the column (use constants in DataType)</param>
      public ColumnDefinition AddColumn(string columnName, DataType dataType) {

         // Each AddColumn overload only records the definition. The DataColumn itself is built
         // later by LoadTableDefinitions or LoadColumnDefinitions, from the domain when DomainName
         // is set and from the .NET type otherwise.
         return this.additionalColumns.Add(this, columnName, dataType);
      }

      /// <summary>
      /// Add a column that is defined in the table but does not actually exist in the database.
      /// The data must be calculated at run time via an expression.
      /// </summary>
      /// <param name="columnName">Name of the column</param>
      /// <param name="type">.NET Type of the column (use typeof(x) to designate the type)</param>
      /// <param name="scale">Scale of the column</param>
      public ColumnDefinition AddColumn(string columnName, Type type, int scale) {

         ColumnDefinition cd = this.additionalColumns.Add(this, columnName, type);
         // LoadTableDefinitions copies this scale onto the built column. LoadColumnDefinitions
         // applies it only to type-based columns.
         cd.NumericScale = scale;

         return cd;
      }

      /// <summary>
      /// Add a column that is defined in the table but does not actually exist in the database.
      /// The data must be calculated at run time via an expression.
      /// </summary>
      /// <param name="columnName">Name of the column</param>
      /// <param name="type">.NET Type of the column</param>
      public ColumnDefinition AddColumn(string columnName, Type type) {

         return this.additionalColumns.Add(this, columnName, type);
      }

      /// <summary>
      /// Add a column that is defined in the table but does not actually exist in the database.
      /// The data must be calculated at run time via an expression.
      /// </summary>
      /// <param name="columnName">Name of the column</param>
      /// <param name="domainName">Name of the column's domain</param>
      public ColumnDefinition AddColumn(string columnName, string domainName) {

         return this.additionalColumns.Add(this, columnName, domainName);
      }

      /// <summary>
      /// Load data.
      /// </summary>
      public void LoadTableData(string databaseInstanceName,
                                object[] rootKeyValues, DataSet dataSet, bool shallow) {

         // Metadata tables are not queried because they have no database table, but their children
         // still load further down.
         if(!this.isMetaData) {

            // Each call opens its own query object, and the finally block disposes it even when
            // prepare or fill fails.
            Query q = Dbms.Query(databaseInstanceName);
            try {

               StringBuilder sql = new StringBuilder();
               sql.Append("select * from " + this.dataObject.DataspaceName + "." + this.tableName);
               // rootKeyValues constrain the leading key columns by position. For example, with
               // key ORDER_ID, LINE_NO and values {"A1", null} the text becomes "select * from
               // DS.ORDER_LINE where ORDER_ID = ? and LINE_NO is null order by ORDER_ID, LINE_NO",
               // with parameter 0 bound to "A1".
               if(rootKeyValues.Length > 0) {
                  sql.Append(" where ");
                  for(int i=0; (i < rootKeyValues.Length && i < this.primaryKeyNames.Length); i++) {
                     if(i > 0) sql.Append(" and ");
                     // null, DBNull and any value whose string form is empty all produce an "is
                     // null" condition instead of a bound parameter.
                     if(rootKeyValues[i] == null || rootKeyValues[i] == Convert.DBNull
                                                 || rootKeyValues[i].ToString() == String.Empty) {
                        sql.Append(this.primaryKeyNames[i] + " is null");
                     } else if(rootKeyValues[i] is LoadSubQuery) {
                        string subQueryCommand = ((LoadSubQuery)rootKeyValues[i]).SubQueryCommand;

                        if(subQueryCommand.StartsWith("(")) {
                           sql.Append(this.primaryKeyNames[i] + " in " + subQueryCommand);
                        } else {
                           sql.Append(this.primaryKeyNames[i] + " in (" + subQueryCommand + ")");
                        }
                     } else {
                        sql.Append(this.primaryKeyNames[i] + " = ?");
                     }
                  }
               }
               // The additional clause joins with "and" when key conditions exist and opens the
               // where clause otherwise. With an empty rootKeyValues array, only this clause
               // filters the rows, and without it the whole table loads.
               if(this.additionalWhereClause.Length > 0) {
                  if(rootKeyValues.Length > 0) {
                     sql.Append(" and ");
                  } else {
                     sql.Append(" where ");
                  }
                  sql.Append(this.additionalWhereClause);
               }
               // Rows arrive sorted by the full primary key, whatever the filter.
               sql.Append(" order by ");
               for(int i=0; i < this.primaryKeyNames.Length; i++) {
                  if(i > 0) sql.Append(", ");
                  sql.Append(this.primaryKeyNames[i]);
               }

               q.Prepare(sql.ToString());
               // Only values that produced a "?" get a parameter number, tested the same way as
               // above, so parameterIndex advances in step with the placeholders.
               int parameterIndex = 0;
               for(int i=0; i < rootKeyValues.Length; i++) {
                  if(rootKeyValues[i] != null &&
                     rootKeyValues[i] != Convert.DBNull &&
                     rootKeyValues[i].ToString() != String.Empty &&
                     ! (rootKeyValues[i] is LoadSubQuery)) {
                     q.Parameters[parameterIndex++] = rootKeyValues[i];
                  }
               }
               // Rows go into the dataset table that carries this definition's table name.
               q.FillDataSet(dataSet, this.tableName);
            } finally {
               q.Dispose();
            }
         }

         // Children receive the same root values. Each child key begins with its parent's key, so
         // the values filter the child's leading columns and load only rows below the selected
         // parents.
         if(!shallow) {
            foreach (TableDefinition childTable in this.childTables) {
               childTable.LoadTableData(databaseInstanceName, rootKeyValues, dataSet, shallow);
            }
         }
      }

      /// <summary>
      /// Load data for a given record.
      /// </summary>
      public void LoadTableData(string databaseInstanceName, string recordIdentity,
                                DataSet dataSet, bool shallow) {

         // Looks up the key columns of the record whose record_identity matches, then hands them
         // to the key-based overload, which loads that record and its children.
         Query q = Dbms.Query(databaseInstanceName);
         StringBuilder sql = new StringBuilder();
         sql.Append("select ");
         for(int i=0; i < this.primaryKeyNames.Length; i++) {
            if(i > 0) sql.Append(", ");
            sql.Append(this.primaryKeyNames[i]);
         }
         sql.Append(" from " + this.dataObject.DataspaceName + "." + this.tableName + " where record_identity = ?");

         // Sized to the key length, which equals the number of selected columns, so the
         // q.FieldCount loops below stay in range.
         object[] rootKeyValues = new object[this.primaryKeyNames.Length];

         q.Prepare(sql.ToString());
         q.Parameters[0] = recordIdentity;
         q.Execute();
         if(q.Read()) {
            for(int i=0; i < q.FieldCount; i++) {
               rootKeyValues[i] = q[i];
            }
         } else {
            for(int i=0; i < q.FieldCount; i++) {
               switch(Type.GetTypeCode(q.GetFieldType(i))) {
                  case TypeCode.Boolean:   rootKeyValues[i] = (int)0; break;
                  case TypeCode.Byte:      rootKeyValues[i] = (int)0; break;
                  case TypeCode.Char:      rootKeyValues[i] = ' '; break;
                  case TypeCode.DateTime:  rootKeyValues[i] = DateTime.Today; break;
                  case TypeCode.Decimal:   rootKeyValues[i] = (int)0; break;
                  case TypeCode.Double:    rootKeyValues[i] = (int)0; break;
                  case TypeCode.Int16:     rootKeyValues[i] = (int)0; break;
                  case TypeCode.Int32:     rootKeyValues[i] = (int)0; break;
                  case TypeCode.Int64:     rootKeyValues[i] = (int)0; break;
                  case TypeCode.SByte:     rootKeyValues[i] = (int)0; break;
                  case TypeCode.Single:    rootKeyValues[i] = (int)0; break;
                  case TypeCode.String:    rootKeyValues[i] = ""; break;
                  case TypeCode.UInt16:    rootKeyValues[i] = (int)0; break;
                  case TypeCode.UInt32:    rootKeyValues[i] = (int)0; break;
                  case TypeCode.UInt64:    rootKeyValues[i] = (int)0; break;
                  default:                 rootKeyValues[i] = ""; break;
               }
            }
         }
         q.Dispose();

         LoadTableData(databaseInstanceName, rootKeyValues, dataSet, shallow);
      }

      /// <summary>
      /// Load related table data.
      /// </summary>
      public void LoadRelatedTableData(string databaseInstanceName, DataSet dataSet) {

         // One query object serves every relationship and row. The text is rebuilt per
         // relationship, and each row reuses the prepared statement with fresh parameters.
         Query q = Dbms.Query(databaseInstanceName);

         try {
            StringBuilder sql = new StringBuilder();

            foreach (ForeignDataRelation fdr in dataSet.ForeignDataRelations) {
               // Only relations that LoadRelatedTableDefinitions registered with this table as
               // parent are handled here; child tables handle their own in the recursion at the
               // end.
               if (fdr.ParentTableName == this.tableName) {

                  sql.Length = 0;
                  // For example, relation CUST with key column ID and data column NAME against
                  // DS.CUSTOMER gives "select ID,NAME from DS.CUSTOMER where ID = ?".
                  sql.Append("select ");

                  int count = 0;
                  for (int i=0; i < fdr.KeyColumnNames.Length; i++) {
                     if(count > 0) sql.Append(",");
                     sql.Append(fdr.KeyColumnNames[i]);
                     count++;
                  }
                  for (int i=0; i < fdr.DataColumnNames.Length; i++) {
                     if(count > 0) sql.Append(",");
                     sql.Append(fdr.DataColumnNames[i]);
                     count++;
                  }
                  sql.Append(" from " + fdr.DataspaceName + "." + fdr.TableName + " where ");
                  for (int i=0; i < fdr.KeyColumnNames.Length; i++) {
                     if(i > 0) sql.Append(" and ");
                     sql.Append(fdr.KeyColumnNames[i] + " = ?");
                  }

                  // The table must already hold the "RELATIONSHIP:COLUMN" columns added by
                  // LoadRelatedTableDefinitions, because every visited row is written into them.
                  DataTable dataTable = (DataTable)dataSet.Tables[this.tableName];
                  q.Prepare(sql.ToString());


                  foreach (DataRow dataRow in dataTable.Rows) {
                     // Deleted rows are skipped: ADO.NET does not allow reading or writing the
                     // current values of a deleted row.
                     if(dataRow.RowState != DataRowState.Deleted) {
                        bool found = false;
                        bool skipReadingRow = false;
                        for (int i=0; i < fdr.ParentColumnNames.Length; i++) {

                           Object keyValue = Convert.DBNull;
                           // Each parent column entry may list alternatives separated by ';', and
                           // the first one whose value is not DBNull wins. For example,
                           // "SHIP_TO_ID;CUSTOMER_ID" falls back to CUSTOMER_ID only when
                           // SHIP_TO_ID is null. A "TABLE/COLUMN" alternative reads from an
                           // ancestor row.
                           foreach (string name in fdr.ParentColumnNames[i].Split(';')) {
                              keyValue = GetRelatedColumnValue(dataRow, name.Trim());
                              if (keyValue != Convert.DBNull) {
                                 break;
                              }
                           }

                           // An empty key part means no lookup is run. The query is skipped, and
                           // the related columns below are set to DBNull for this row.
                           if (DataRow.ConvertToString(keyValue).Length == 0) {
                              skipReadingRow = true;
                              break;
                           }
                           q.Parameters[i] = keyValue;
                        }

                        if (!skipReadingRow) {
                           q.Execute();
                           found =  q.Read();
                        }

                        // Key and data columns are overwritten on every visited row, with fetched
                        // values on a hit and DBNull on a miss, so values from an earlier load
                        // never carry over.
                        for (int i=0; i < fdr.KeyColumnNames.Length; i++) {
                           string fieldName = fdr.KeyColumnNames[i];
                           string columnName = fdr.RelationshipName + ":" + fieldName;
                           dataRow[columnName] = found ? q[fieldName] : Convert.DBNull;
                        }

                        for (int i=0; i < fdr.DataColumnNames.Length; i++) {
                           string fieldName = fdr.DataColumnNames[i];
                           string columnName = fdr.RelationshipName + ":" + fieldName;
                           dataRow[columnName] = found ? q[fieldName] : Convert.DBNull;
                        }

                        // The reader is closed only when Execute actually ran, which frees the
                        // query for the next row's parameters.
                        if (!skipReadingRow) {
                            q.CloseReader();
                        }
                     }
                  }
               }
            }
         } finally {
            q.Dispose();
         }

         // Unlike the other loaders, this recursion takes no shallow flag; every child table is
         // visited.
         foreach (TableDefinition child in this.childTables) {
            child.LoadRelatedTableData(databaseInstanceName, dataSet);
         }
      }

      /// <summary>
      /// Resolves a column reference for a row. The reference is either a plain column of the row's
      /// own table or "TABLE/COLUMN" naming an ancestor table. The method climbs parent rows
      /// through relations named after each child table, which is how LoadParentChildRelationship
      /// names them, until the table names match. For example, on an ORDER_LINE row,
      /// "ORDERS/CUSTOMER_ID" steps to the ORDERS parent row and returns its CUSTOMER_ID. When no
      /// parent is left, or GetParentRow throws, InvalidRelatedColumnDefinition is raised.
      /// </summary>
      internal static object GetRelatedColumnValue(DataRow dataRow, string columnName) {

         string tableName = dataRow.Table.TableName;
         // Only a name with exactly one '/' is split; any other name is looked up in the row's own
         // table.
         string[] names = columnName.Split('/');
         if (names.Length == 2) {
            tableName = names[0];
            columnName = names[1];
         }

         while(dataRow != null) {
            if (tableName == dataRow.Table.TableName) {
               return dataRow[columnName];
            }
            try {
               dataRow = (DataRow)dataRow.GetParentRow(dataRow.Table.TableName);
            } catch {
               dataRow = null;
            }
         }
         if (dataRow == null) {
            throw new DataManagerException("InvalidRelatedColumnDefinition", tableName, columnName);
         }

         return String.Empty;
      }

      /// <summary>
      /// Load table data definitions.
      /// </summary>
      public void LoadTableDefinitions(string databaseInstanceName,
                                       DataSet dataSet, bool shallow) {

         // Throws DataspaceNotFound when the data object's dataspace is unknown to the instance;
         // every table in the tree needs it for its schema.
         Dataspace ds = Dbms.Dataspaces(databaseInstanceName)[this.dataObject.DataspaceName];
         if(ds == null) {
            throw new DataManagerException("DataspaceNotFound", this.dataObject.DataspaceName);
         }

         // Only the root resets the dataset, clearing relations and constraints first so no table
         // being removed is still referenced by them. Child definitions then add their tables to
         // the same dataset.
         if(this.parentTable == null) {
            dataSet.Clear();

            foreach(DataTable t in dataSet.Tables) {
               t.ChildRelations.Clear();
               t.Constraints.Clear();
            }
            dataSet.Tables.Clear();

            // Stamps the dataspace name and schema version on the dataset. When the data object
            // states a minimum version, Dbms.CompareDataspaceVersions must not rank the schema
            // lower, or DataspaceVersionIncorrect is thrown.
            dataSet.DataspaceName = this.dataObject.DataspaceName;
            dataSet.DataspaceVersion = ds.SchemaVersion;

            if(this.dataObject.MinimumDataspaceVersion != null
               && this.dataObject.MinimumDataspaceVersion.Length > 0
               && Dbms.CompareDataspaceVersions(dataSet.DataspaceVersion, this.dataObject.MinimumDataspaceVersion) < 0
               ) {
               throw new DataManagerException("DataspaceVersionIncorrect",
                                              this.dataObject.DataspaceName,
                                              dataSet.DataspaceVersion,
                                              this.dataObject.MinimumDataspaceVersion);
            }
         }

         // The slots follow primaryKeyNames order, and each is filled when the matching schema
         // column is met, wherever that column sits in the table.
         DataColumn[] phaColumns = new DataColumn[this.primaryKeyNames.Length];

         // The table is added before any column, so it exists in the dataset even for metadata
         // definitions.
         DataTable dataTable = new DataTable(this.tableName);
         dataSet.Tables.Add(dataTable);

         if(!this.isMetaData) {

            Table at = ds.Tables[this.tableName];

            // A non-metadata definition must name a real table in the dataspace, or TableNotFound
            // is thrown.
            if(at == null) {
               throw new DataManagerException("TableNotFound",
                                              this.dataObject.DataspaceName, this.tableName);
            }

            // Every non-metadata table starts with six record-tracking columns ahead of its schema
            // columns: identity, creation, modification, user, modifying user and version.
            DataColumn column = new DataColumn("RECORD_IDENTITY", typeof(String));
            dataTable.Columns.Add(column);
            column = new DataColumn("RECORD_CREATED",  typeof(DateTime));
            dataTable.Columns.Add(column);
            column = new DataColumn("RECORD_MODIFIED", typeof(DateTime));
            dataTable.Columns.Add(column);
            column = new DataColumn("RECORD_USER",     typeof(String));
            dataTable.Columns.Add(column);
            column = new DataColumn("RECORD_MODIFY_USER",     typeof(String));
            dataTable.Columns.Add(column);
            column = new DataColumn("RECORD_VERSION",  typeof(DateTime));
            dataTable.Columns.Add(column);

            foreach (Column atc in at.Columns) {

               // Schema columns whose names start with SYS_ and end with $ are left out of the
               // dataset table.
               if(atc.Name.StartsWith("SYS_") &&
                  atc.Name.EndsWith("$")) {
                 continue;
               }

               column = new DataColumn(atc);
               // For example, ORDER_LINE.UNIT_PRICE gets the caption "Order Line Unit Price".
               column.Caption = ColumnNameToCaption(column.ColumnName);

               // If we have an enumerated data type then specify the
               // range-list of possible values from the database.
               if(atc.DataType == DataType.Enumerated) {
                  // The range list is the comma-joined symbolic names of every enumeration in the
                  // column's domain, in enumeration order. For example, members OPEN and CLOSED
                  // give "OPEN,CLOSED". An empty domain name leaves the range list unset.
                  string domainName = atc.EnumName;
                  if(domainName != String.Empty) {
                     // Total run-time list of names.
                     String allNames = String.Empty;

                     foreach (Enumeration e in Dbms.Enumerations(databaseInstanceName)) {
                        if(e.DomainName == domainName) {
                           if(allNames != String.Empty) {
                              allNames = allNames + ",";
                           }
                           allNames = allNames + e.SymbolicName;
                        }
                     }
                     column.RangeList = allNames;
                  }
               }

               dataTable.Columns.Add(column);

               for (int i=0; i < this.primaryKeyNames.Length; ++i) {
                  if(this.primaryKeyNames[i] == atc.Name) {
                     phaColumns[i] = column;
                     break;
                  }
               }
            }
            // Every key name must match a schema column, or PrimaryKeyNotFound names the first
            // missing one. A definition with no key columns gets no PrimaryKey constraint.
            if(phaColumns.Length > 0) {
               for (int i=0; i < phaColumns.Length; i++) {
                  if(phaColumns[i] == null) {
                     throw new DataManagerException("PrimaryKeyNotFound",
                                                    this.primaryKeyNames[i], dataTable.TableName);
                  }
               }
               dataTable.Constraints.Add("PrimaryKey", phaColumns, this.usePrimaryKey);
            }
            // Unique indexes become extra constraints, passed false as the last argument, whereas
            // the primary key passes usePrimaryKey.
            foreach (Bridevel.Data.Index index in at.Indexes) {
               if(index.IsUnique) {
                  // The count of non-empty names serves as a prefix length: the first columnCount
                  // entries of ColumnNames are taken as the index columns.
                  int columnCount = 0;
                  foreach (String indexColumnName in index.ColumnNames) {
                     if(indexColumnName != null && indexColumnName.Length > 0) {
                        ++columnCount;
                     }
                  }

                  DataColumn[] indexColumns = new DataColumn[columnCount];
                  for (int i=0; i < columnCount; i++) {
                     string indexColumnName = index.ColumnNames[i];
                     indexColumns[i] = (DataColumn)dataTable.Columns[indexColumnName];
                  }
                  // A constraint the dataset rejects is dropped without error, and loading
                  // continues with the remaining indexes.
                  try {
                     dataTable.Constraints.Add(index.Name, indexColumns, false);
                  } catch (Exception) {
                     // Do nothing here!!!
                  }
               }
            }
         }

         // Additional columns follow the schema columns. A domain-based column needs its domain to
         // exist in the instance, or DomainNotFoundForMetaColumn is thrown. Expression and scale
         // are applied to both kinds here.
         foreach (ColumnDefinition cd in this.additionalColumns) {
            DataColumn column;
            if(cd.DomainName != null) {
               Domain domain = Dbms.Domains(databaseInstanceName)[cd.DomainName];
               if(domain == null) {
                  throw new DataManagerException("DomainNotFoundForMetaColumn", cd.DomainName,
                                                 cd.ColumnName);
               }
               column = new DataColumn(cd.ColumnName, domain);
            } else {
               column = new DataColumn(cd.ColumnName, cd.Type);
            }

            column.Expression = cd.Expression;
            column.NumericScale = cd.NumericScale;
            dataTable.Columns.Add(column);
         }

         // A metadata table has no schema columns, so its key must be found among the additional
         // columns, or ColumnNotFound is thrown. Each key column also gets its 1-based position in
         // PrimaryKey; for example, the second key column gets 2.
         if(this.isMetaData) {

            int index = 0;
            foreach (string pkn in this.primaryKeyNames) {
               if(!dataTable.Columns.Contains(pkn)) {
                  throw new DataManagerException("ColumnNotFound",
                                                 this.dataObject.DataspaceName, this.tableName, pkn);
               }
               phaColumns[index] = (DataColumn)dataTable.Columns[pkn];
               phaColumns[index].PrimaryKey = index + 1;
               index++;
            }
         }

         if(this.isMetaData && phaColumns.Length > 0) {
            dataTable.Constraints.Add("PrimaryKey", phaColumns, this.usePrimaryKey);
         }

         // With shallow set, only this table is defined, and its children need their own calls.
         if(!shallow) {
            foreach (TableDefinition childTable in this.childTables) {
               childTable.LoadTableDefinitions(databaseInstanceName, dataSet, shallow);
            }
         }
      }

      /// <summary>
      /// Load related table definitions.
      /// </summary>
      public void LoadRelatedTableDefinitions(string databaseInstanceName,
                                              DataSet dataSet, bool shallow) {

         // First registers a ForeignDataRelation on the dataset for each related table, copying
         // its verification, message and column settings. LoadRelatedTableData later picks these
         // up by ParentTableName.
         foreach (RelatedTableDefinition rtd in this.relatedTables) {
            ForeignDataRelation rel = dataSet.ForeignDataRelations.Add(this.tableName,
                                                                       rtd.RelationshipName,
                                                                       rtd.DataspaceName,
                                                                       rtd.TableName);
            rel.NotAvailableErrorMessageName = rtd.NotAvailableErrorMessageName;
            rel.NotFoundErrorMessageName     = rtd.NotFoundErrorMessageName;
            rel.EnableVerify                 = rtd.EnableVerify;
            rel.ClearRightKeys               = rtd.ClearRightKeys;
            rel.AdditionalWhereClause        = rtd.AdditionalWhereClause;
            rel.ParentColumnNames            = rtd.ParentColumnNames;
            rel.KeyColumnNames               = rtd.KeyColumnNames;
            rel.DataColumnNames              = rtd.DataColumnNames;
         }

         // Must run after LoadTableDefinitions: parent columns are looked up in this existing
         // table, and new columns are appended to it.
         DataTable dataTable = (DataTable)dataSet.Tables[this.tableName];

         foreach (RelatedTableDefinition rtd in this.relatedTables) {


            // Every related table must exist in its dataspace, or DataspaceNotFound or
            // TableNotFound is thrown before any column is added for it.
            Dataspace ds = Dbms.Dataspaces(databaseInstanceName)[rtd.DataspaceName];
            if(ds == null) {
               throw new DataManagerException("DataspaceNotFound",
                                              rtd.DataspaceName);
            }
            Table t = ds.Tables[rtd.TableName];
            if(t == null) {
               throw new DataManagerException("TableNotFound",
                                              rtd.DataspaceName, rtd.TableName);
            }

            // A key column is added for every position. A parent column written as "TABLE/COLUMN"
            // belongs to an ancestor table, so it is neither checked nor flagged as a foreign key
            // here.
            for (int i=0; i < rtd.KeyColumnNames.Length; i++) {

               DataColumn column;
               string parentColumnName = rtd.ParentColumnNames[i];
               if (parentColumnName.IndexOf('/') == -1) {
                  column = (DataColumn)dataTable.Columns[parentColumnName];
                  if (column == null) {
                     throw new DataManagerException("ColumnNotFound", rtd.DataspaceName,
                                                    rtd.TableName, parentColumnName);
                  }
                  column.IsForeignKey = true;
               }

               string columnName = rtd.KeyColumnNames[i];
               Bridevel.Data.Column tc = t.Columns[columnName];
               if(tc == null) {
                  throw new DataManagerException("ColumnNotFound", rtd.DataspaceName,
                                                 rtd.TableName, columnName);
               }
               // The column copies the related table's column definition under the name
               // "RELATIONSHIP:COLUMN" and starts with no default value. For example, relation
               // CUST and column ID give "CUST:ID", captioned "Cust:id".
               column = new DataColumn(tc, true);
               column.ColumnName = rtd.RelationshipName + ":" + columnName;
               column.DefaultValue = null;
               column.Caption = ColumnNameToCaption(column.ColumnName);

               // If we have an enumerated data type then specify the
               // range-list of possible values from the database.
               if(tc.DataType == DataType.Enumerated) {
                  string domainName = tc.EnumName;
                  if(domainName != String.Empty) {
                     String allNames = String.Empty;

                     // Total run-time list of names.
                     foreach (Enumeration e in Dbms.Enumerations(databaseInstanceName)) {
                        if(e.DomainName == domainName) {
                           if(allNames != String.Empty) {
                              allNames = allNames + ",";
                           }
                           allNames = allNames + e.SymbolicName;
                        }
                     }
                     column.RangeList = allNames;
                  }
               }

               dataTable.Columns.Add(column);
            }
            // Data columns already present, for example because the same name is also a key
            // column, are not added a second time.
            foreach (String dataColumnName in rtd.DataColumnNames) {
               string columnName = rtd.RelationshipName + ":" + dataColumnName;
               if(!dataTable.Columns.Contains(columnName)) {
                  Bridevel.Data.Column tc = t.Columns[dataColumnName];
                  if(tc == null) {
                     throw new DataManagerException("ColumnNotFound", rtd.DataspaceName,
                                                    rtd.TableName, dataColumnName);
                  }

                  DataColumn column = new DataColumn(tc, true);
                  column.ColumnName = columnName;
                  column.Caption = ColumnNameToCaption(columnName);

                  // If we have an enumerated data type then specify the
                  // range-list of possible values from the database.
                  if(tc.DataType == DataType.Enumerated) {
                     string domainName = tc.EnumName;
                     if(domainName != String.Empty) {
                        StringBuilder allNames = new StringBuilder();

                        // Total run-time list of names.
                        foreach (Enumeration e in Dbms.Enumerations(databaseInstanceName)) {
                           if(e.DomainName == domainName) {
                              if(allNames.Length > 0) {
                                 allNames.Append(',');
                              }
                              allNames.Append(e.SymbolicName);
                           }
                        }
                        column.RangeList = allNames.ToString();
                     }
                  }

                  dataTable.Columns.Add(column);
               }
            }
         }

         if(!shallow) {
            foreach (TableDefinition childTable in this.childTables) {
               childTable.LoadRelatedTableDefinitions(databaseInstanceName, dataSet, shallow);
            }
         }
      }

      /// <summary>
      /// Add additional related parent columns.
      /// </summary>
      public void AddAdditionalRelatedColumns(AdditionalRelatedColumn[] additionalRelatedColumns,
                                              bool shallow) {

         // Each entry names a table, a relationship and a column. The column is appended to that
         // relationship's data column list on the matching definition, and entries go on to
         // children unless shallow is set. The change reaches the dataset only if made before
         // LoadRelatedTableDefinitions builds the columns.
         foreach (AdditionalRelatedColumn arc in additionalRelatedColumns) {
            string parentTableName = arc.ParentTableName;
            string relationshipName = arc.RelationshipName;
            string columnName = arc.ColumnName;
            if (parentTableName == this.tableName) {
               RelatedTableDefinition rtd = this.relatedTables[relationshipName];
               if(rtd != null) {
                  // The new array has one spare slot. If the name already exists, compared
                  // case-insensitively, the loop stops and the old list is kept; otherwise the
                  // name fills the last slot. For example, {NAME} plus "city" gives {NAME, city},
                  // while {NAME} plus "name" stays {NAME}.
                  string[] newColumnNames = new string[rtd.DataColumnNames.Length + 1];
                  int count = 0;
                  bool columnFound = false;
                  foreach(string thisColumnName in rtd.DataColumnNames) {
                     newColumnNames[count++] = thisColumnName;
                     if(String.Compare(columnName, thisColumnName, true) == 0) {
                        columnFound = true;
                        break;
                     }
                  }
                  if(!columnFound) {
                     newColumnNames[count] = columnName;
                     rtd.DataColumnNames = newColumnNames;
                  }
               }
            }
         }

         if(!shallow) {
            foreach (TableDefinition child in this.childTables) {
               child.AddAdditionalRelatedColumns(additionalRelatedColumns, shallow);
            }
         }
      }

      /// <summary>
      /// Runs a caller-supplied lookup on the definition whose table name matches. It searches this
      /// node first and then the children depth-first, returning the first non-null result.
      /// </summary>
      public object[] QueryRelatedTableData(string databaseInstanceName, string tableName,
                                            string sqlCommand, string additionalWhereClause,
                                            Object[] parameters) {

         if (this.TableName == tableName) {
            Query q = Dbms.Query(databaseInstanceName);
            DataSet ds = new DataSet();

            try {
               q.Prepare(sqlCommand);

               // This flag means that one or more of the parameters was empty and therefore
               // can't be used to read from the database.
               bool skipReadingRow = false;

               // Set the parameters to the query.
               for (int i=0;i<parameters.Length;i++) {
                  // Check for an empty string.
                  if(DataRow.ConvertToString(parameters[i]).Length == 0) {
                     // Any empty parameter blocks the read, but every parameter is still bound.
                     // The method then returns null, just as it does when no table in the tree
                     // matches.
                     skipReadingRow = true;
                  }
                  q.Parameters[i] = parameters[i];
               }

               // Set the default for the "not found" return value to true.
               bool noneFound = true;
               bool noDataFound = true;

               DataTable dt = null;
               DataRow dr = null;
               if(!skipReadingRow) {
                  // Rows go into a scratch table named RELATED inside a private dataset, which is
                  // disposed in the finally block.
                  q.FillDataSet(ds, "RELATED");
                  dt = (DataTable)ds.Tables[0];

                  // Evaluate the additional where clause (if any).
                  try {
                     // SelectRow applies the additional where clause to pick one of the fetched
                     // rows. Any failure in this block, including building the result array, is
                     // reported as AdditionalWhereClauseFailed.
                     dr = dt.SelectRow(additionalWhereClause);

                     noneFound = dt.Rows.Count == 0;
                     noDataFound = dr == null;
                     int index;
                     // The result holds each column of the chosen row, then two flags: noneFound
                     // when the query returned no rows, and noDataFound when the clause matched
                     // none. For example, three columns give five items, and if either flag is
                     // true the three values are DBNull.
                     object[] returnedData = new object[dt.Columns.Count + 2];
                     for (index=0; index < dt.Columns.Count; index++) {
                        returnedData[index] = (noneFound || noDataFound) ? Convert.DBNull : dr[index];
                     }
                     returnedData[index++] = noneFound;
                     returnedData[index++] = noDataFound;
                     return returnedData;
                  } catch {
                     throw new DataManagerException("AdditionalWhereClauseFailed", additionalWhereClause, tableName);
                  }
               }
            } finally {
               if(ds != null) {
                  ds.Dispose();
               }
               q.Dispose();
            }
            return null;
         }

         foreach (TableDefinition child in this.childTables) {
            Object[] returnResult = child.QueryRelatedTableData(databaseInstanceName, tableName, sqlCommand, additionalWhereClause, parameters);
            if (returnResult != null) {
               return returnResult;
            }
         }
         return null;
      }

      /// <summary>
      /// Load column definitions.
      /// </summary>
      public void LoadColumnDefinitions(DataSet dataSet) {

         // Builds the dataset from additional columns only, without reading any database schema.
         // As in LoadTableDefinitions, only the root clears the dataset first.
         if(this.parentTable == null) {
            dataSet.Clear();

            foreach(DataTable t in dataSet.Tables) {
               t.ChildRelations.Clear();
               t.Constraints.Clear();
            }
            dataSet.Tables.Clear();
         }

         DataTable dataTable = new DataTable(this.tableName);
         dataSet.Tables.Add(dataTable);

         foreach (ColumnDefinition cd in this.additionalColumns) {
            DataColumn column;
            if(cd.DomainName != null) {
               // Domains are looked up in the data object's own database instance, since no
               // instance name is passed in.
               Domain domain = Dbms.Domains(this.dataObject.DatabaseInstanceName)[cd.DomainName];
               if(domain == null) {
                  throw new DataManagerException("DomainNotFoundForMetaColumn", cd.DomainName,
                                                 cd.ColumnName);
               }
               column = new DataColumn(cd.ColumnName, domain);
            } else {
               column = new DataColumn(cd.ColumnName, cd.Type);
               // Scale is applied only to type-based columns here; domain-based columns keep
               // whatever the domain defines.
               column.NumericScale = cd.NumericScale;
            }

            column.Expression = cd.Expression;
            dataTable.Columns.Add(column);
         }
         // Without usePrimaryKey no PrimaryKey constraint is built. When one is built, every key
         // name must be an additional column, or ColumnNotFound is thrown. Children are always
         // processed, as there is no shallow option.
         if(this.usePrimaryKey) {
            DataColumn[] phaColumns = new DataColumn[this.primaryKeyNames.Length];

            int index = 0;
            foreach (string pkn in this.primaryKeyNames) {
               if(!dataTable.Columns.Contains(pkn)) {
                  throw new DataManagerException("ColumnNotFound",
                                                 this.dataObject.DataspaceName, this.tableName, pkn);
               }
               phaColumns[index++] = (DataColumn)dataTable.Columns[pkn];
            }
            if(phaColumns.Length > 0) {
               dataTable.Constraints.Add("PrimaryKey", phaColumns, this.usePrimaryKey);
            }
         }

         foreach (TableDefinition childTable in this.childTables) {
            childTable.LoadColumnDefinitions(dataSet);
         }
      }

      /// <summary>
      /// Load relationships.
      /// </summary>
      public void LoadRelationships(DataSet dataSet) {

         // Each child's relation to its parent is added before its own children's. All tables must
         // already be in the dataset.
         foreach (TableDefinition childTable in this.childTables) {
            childTable.LoadParentChildRelationship(dataSet, this);
            childTable.LoadRelationships(dataSet);
         }
      }

      /// <summary>
      /// Check for the existence of a database record.
      /// </summary>
      public bool CheckForExistence(string databaseInstanceName, Object[] keyValues) {

         // Selects a constant for the row whose key equals keyValues, bound in primaryKeyNames
         // order; any row read means the key is taken. AutoNumber uses this to retry until a
         // generated number is free.
         Query q = Dbms.Query(databaseInstanceName);
         StringBuilder sql = new StringBuilder();

         bool found = false;

         sql.Append("select 'CONSTANT' from " + this.dataObject.DataspaceName + "." + this.tableName + " where ");
         for(int i=0; i < this.primaryKeyNames.Length; i++) {
            if(i > 0) sql.Append(" and ");
            sql.Append(this.primaryKeyNames[i] + " = ?");
         }

         q.Prepare(sql.ToString());
         for(int i=0; i < keyValues.Length; i++) {
            q.Parameters[i] = keyValues[i];
         }
         try {
            q.Execute();
            found = q.Read();
         } finally {
            q.Dispose();
         }

         return found;
      }

      /// <summary>
      /// Save data to tables.
      /// </summary>
      public void SaveTableData(string databaseInstanceName, DataSet dataSet) {

         // Foreign key checks run before anything is written, so a violation stops the save before
         // any row is sent. Deletions, changes and these checks recurse through children, while
         // sync, workflow and SeldaDex steps look only at this table's rows.
         if(this.dataObject.CheckForeignKeysOnDelete) {
            CheckForeignKeys(databaseInstanceName, dataSet);
         }

         // Emptied here so the list holds only entries that WriteSync adds during this save.
         directExchangeInfoList.Clear();

         // Write the Synchronization records.
         SaveSync(databaseInstanceName, dataSet, DataViewRowState.Deleted);

         // Write the deletions(parent- last).
         SaveDeletions(databaseInstanceName, dataSet);

         // Write the additions and modifications (parent-first).
         SaveChanges(databaseInstanceName, dataSet);

         // Write the Synchronization records.
         SaveSync(databaseInstanceName, dataSet, DataViewRowState.CurrentRows);

         // Write the Workflow records.
         SaveWorkflow(databaseInstanceName, dataSet);

         // Save Seldadex records.
         SaveSeldaDex(databaseInstanceName, dataSet);

         // Send Direct Exchange communications.
         object directExchangeObject = dataSet.ExtendedProperties["DIRECT_EXCHANGE"];
         // DIRECT_EXCHANGE is set by WriteSync when a row's exchange mode is "D". The list then
         // replaces any earlier DIRECT_EXCHANGE_INFO. The list object itself is stored, so the
         // next save's Clear empties the same instance.
         if (directExchangeObject != null && (bool)directExchangeObject) {
            dataSet.ExtendedProperties.Remove("DIRECT_EXCHANGE_INFO");
            dataSet.ExtendedProperties.Add("DIRECT_EXCHANGE_INFO", directExchangeInfoList);
         }
      }

      /// <summary>
      /// Runs only when the table is not metadata, the connection is not legacy, the setting
      /// SYNC_&lt;dataspace&gt;_&lt;table&gt; is non-empty and not "0", and the dataset is not
      /// flagged SYNCHRONIZING.
      /// </summary>
      private void SaveSync(string databaseInstanceName,
                            DataSet dataSet, DataViewRowState dataRowState) {

         Instance instance = Dbms.GetInstanceInfo(databaseInstanceName);
         if(!this.isMetaData && !instance.IsLegacyConnection) {
            Setting setting = instance.Settings["SYNC_" + this.dataObject.DataspaceName + "_" +
                                                          this.TableName];
            if (setting != null && (setting.Value.Length > 0) && setting.Value != "0") {

               object inSynchronizingMode = dataSet.ExtendedProperties["SYNCHRONIZING"];
               if(inSynchronizingMode == null || !((bool)inSynchronizingMode)) {
                  DataTable dataTable = (DataTable)dataSet.Tables[TableName];
                  // In the Deleted pass every returned row is written. In the CurrentRows pass a
                  // row qualifies if it was added or modified, or if a row anywhere below it
                  // changed.
                  foreach (DataRow dataRow in dataTable.Select(null, null, dataRowState)) {
                     bool writeSync = false;

                     if(! writeSync && dataRowState == DataViewRowState.Deleted) {
                        writeSync = true;
                     }
                     if(! writeSync) {
                        if(dataRow.RowState == DataRowState.Modified ||
                           dataRow.RowState == DataRowState.Added) {
                           writeSync = true;
                        }
                     }
                     if(! writeSync) {
                        writeSync = HasChildRowChanges(dataTable, dataRow);
                     }

                     if(writeSync) {
                        WriteSync(databaseInstanceName, dataRow, setting);
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Save data to Workflow table.
      /// </summary>
      void SaveWorkflow(string databaseInstanceName, DataSet dataSet) {

         // The attribute is read from the data object's type, inherited ones included. Only
         // dataset table 0 is examined, and after the root's LoadTableDefinitions that table is
         // the root table.
         SupportsWorkflowAttribute att = (SupportsWorkflowAttribute)this.dataObject.GetType().GetCustomAttributes(typeof(SupportsWorkflowAttribute), true)[0];
         if(att.SupportsWorkflow) {

            System.Data.DataTable workflowTable = dataSet.Tables[0];
            foreach (DataRow dataRow in workflowTable.Select(null, null, DataViewRowState.CurrentRows)) {
               // A new or modified row with workflow data stores its document, then logs each
               // form-feed-separated entry of WORKFLOW_LOG and queues each entry of WORKFLOW_MAIL.
               // For example, a log holding two entries separated by '\f' writes two messages.
               if(dataRow.IsNotNull("WORKFLOW_DATA") && dataRow.IsNewOrModified) {
                  string documentName = att.DocumentName;
                  string workflowName = dataRow.ToString("WORKFLOW_NAME");
                  string recordIdentity = dataRow.ToString("RECORD_IDENTITY");
                  string documentContent = dataRow.ToString("WORKFLOW_DATA");
                  Dbms.SetWorkflow(databaseInstanceName, documentName, workflowName, recordIdentity, documentContent, true);

                  // Look for a messages and send them along to the engine message log.
                  string workflowLog = dataRow.ToString("WORKFLOW_LOG");
                  if(workflowLog.Length > 0) {
                     String[] messages = workflowLog.Split(new char[] {'\f'});
                     foreach(String message in messages) {
                        Dbms.WriteMessageLog(databaseInstanceName, DateTime.Now, "WORKFLOW", message);
                     }
                  }

                  // Look for mails and queue them in the engine message log.
                  string workflowMail = dataRow.ToString("WORKFLOW_MAIL");
                  if(workflowMail.Length > 0) {
                     String[] mails = workflowMail.Split(new char[] {'\f'});
                     foreach(String mail in mails) {
                        Dbms.WriteMessageLog(databaseInstanceName, DateTime.Now, "WORKFLOW_MAIL_QUEUE", mail);
                     }
                  }
               }
            }

            // Deleted rows remove their workflow record. The identity comes from the original
            // version because a deleted row's current values cannot be read.
            System.Data.DataRow[] dataRows = workflowTable.Select(null, null, DataViewRowState.Deleted);
            foreach (System.Data.DataRow dataRow in dataRows) {
               DataRow checkedRow = (DataRow)dataRow;
               string documentName = att.DocumentName;
               string recordIdentity = checkedRow.ToOrigString("RECORD_IDENTITY");
               Dbms.SetWorkflow(databaseInstanceName, documentName, null, recordIdentity, null, false);
            }
         }
      }

      /// <summary>
      /// Reports whether any row under dataRow, at any depth, was added, modified or deleted. Child
      /// tables whose definition has TriggerSyncEvent turned off are skipped. If looking up the
      /// child definition throws, the error is ignored and the relation is checked anyway.
      /// </summary>
      private bool HasChildRowChanges(DataTable dataTable, DataRow dataRow) {
         foreach (DataRelation childRelation in dataTable.ChildRelations) {

            try {
               if (! childTables[childRelation.ChildTable.TableName].TriggerSyncEvent) {
                  continue;
               }
            } catch {
               // DO NOTHING
            }

            DataTable childTable = (DataTable)childRelation.ChildTable;

            StringBuilder sb = new StringBuilder();
            // Builds a filter that matches the child columns to this row's parent values: strings
            // are quoted through FormatExpression, dates go between # marks, and other types go in
            // as-is. For example, ORDER_ID "A1" and LINE_NO 2 give "ORDER_ID = 'A1' and LINE_NO =
            // 2". Deleted children are found through this filter, apart from the GetChildRows walk
            // below.
            for (int i = 0; i < childRelation.ParentColumns.Length; i++) {
               if (sb.Length > 0) {
                  sb.Append(" and ");
               }
               DataColumn column = (DataColumn)childRelation.ChildColumns[i];
               if (column.DataType == typeof(System.String)) {
                  sb.Append(column.ColumnName + DataTable.FormatExpression(" = '{0}'", dataRow[childRelation.ParentColumns[i]].ToString()));
               } else if (column.DataType == typeof(System.DateTime)) {
                  sb.Append(column.ColumnName + DataTable.FormatExpression(" = #{0}#", dataRow[childRelation.ParentColumns[i]]));
               } else {
                  sb.Append(column.ColumnName + " = " + dataRow[childRelation.ParentColumns[i]].ToString());
               }
            }
            System.Data.DataRow[] dataRows = childTable.Select(sb.ToString(), null, DataViewRowState.Deleted);
            foreach (DataRow checkRow in dataRows) {
               if (checkRow.RowState == DataRowState.Deleted) {
                  return true;
               }
            }

            // Unchanged children are searched recursively, so a change two levels down still marks
            // this row as changed.
            System.Data.DataRow[] childRows = dataRow.GetChildRows(childRelation);
            foreach (DataRow childRow in childRows) {
               if (childRow.RowState != DataRowState.Unchanged) {
                  return true;
               }
               if (HasChildRowChanges(childTable, childRow)) {
                  return true;
               }
            }
         }
         return false;
      }

      private void SaveSeldaDex(string databaseInstanceName, DataSet dataSet) {
         SaveSeldaDex(databaseInstanceName, dataSet, false, null);
      }

      /// <summary>
      /// In synchronizing mode publishing happens only when CREATE_BOD is true. When no attributes
      /// are passed in, the ones on the data object's type are used.
      /// </summary>
      public void SaveSeldaDex(string databaseInstanceName, DataSet dataSet, bool force, SeldaDexAttribute[] bodAttributes) {

         object inSynchronizingMode = dataSet.ExtendedProperties["SYNCHRONIZING"];
         if(inSynchronizingMode != null && ((bool)inSynchronizingMode)) {
            object createBOD = dataSet.ExtendedProperties["CREATE_BOD"];
            if (createBOD == null || !((bool)createBOD)) {
               return;
            }
         }

        if (bodAttributes == null) {
           bodAttributes = (SeldaDexAttribute[])this.dataObject.GetType().GetCustomAttributes(typeof(SeldaDexAttribute), true);
        }
        foreach (SeldaDexAttribute att in bodAttributes) {
            if (att.SupportsBOD) {
               // A supporting attribute with no Noun or ClassName ends the whole method, so any
               // attributes after it are not processed.
               if(att.Noun == null || att.Noun.Length == 0) {
                  return;
               }
               if (att.ClassName == null || att.ClassName.Length == 0) {
                  return;
               }

               // We need an ESB instance to evaluate the setting.
               Instance instance = Dbms.GetInstanceInfo(databaseInstanceName);
               // Legacy connections and metadata tables skip the setting check, so their documents
               // are treated as active.
               if(!this.isMetaData && !instance.IsLegacyConnection) {

                  // Determine if this BOD is active by checking the setting table.
                  Setting setting = instance.Settings["ESB_" + att.Noun];
                  // ESB_<noun> disables a document only when the setting exists and converts to
                  // false; a missing setting leaves it active.
                  if (setting != null && !DataRow.ConvertToBoolean(setting.Value)) {
                     continue;
                  }
               }

               bool publishBOD = false;

               // Only this table's rows are considered; changes in child tables count through
               // HasChildRowChanges.
               DataTable dataTable = (DataTable)dataSet.Tables[TableName];
               foreach (DataRow dataRow in dataTable.Select()) {

                  if (dataRow.RowState != DataRowState.Deleted) {

                     // With force set, every non-deleted row is published; otherwise only added,
                     // modified or child-changed rows are.
                     publishBOD = force;
                     if(!publishBOD) {
                        if(dataRow.RowState == DataRowState.Modified ||
                           dataRow.RowState == DataRowState.Added ||
                           dataRow.RowState == DataRowState.Deleted) {
                           publishBOD = true;
                        }
                     }
                     if(!publishBOD) {
                        publishBOD = HasChildRowChanges(dataTable, dataRow);
                     }

                     if(publishBOD) {
                        // Each row gets its own instance, created by class name with the data
                        // object as the constructor argument, and the finally block disposes it
                        // whatever happens.
                        object[] cArgs = { this.dataObject };

                        bool firstAttempt = false;

                        SeldaDex esbObject = (SeldaDex)Dbms.CreateObject(att.ClassName, cArgs);
                        try {
                           if (esbObject == null) {
                              throw new Exception("Cannot create SeldaDex bod content class " + att.ClassName);
                           }
                           
                           esbObject.IsSOR = att.IsSOR;
                           esbObject.Verb  = att.Verb;
                           switch(dataRow.RowState) {
                              case DataRowState.Added:    esbObject.Action = SeldaDexActionType.Add; break;
                              case DataRowState.Deleted:  esbObject.Action = SeldaDexActionType.Delete; break;
                              default:                    esbObject.Action = SeldaDexActionType.Change; break;
                           }
                           esbObject.DataRow = dataRow;
                           esbObject.Noun    = att.Noun;
                           esbObject.Init(dataSet);

                           // firstAttempt becomes true only after Init succeeds and
                           // IsEsbFormRequest is true, and only then does an exception from Create
                           // reach the caller. Failures in creation or Init, and Create failures
                           // in other cases, are swallowed, and the next row carries on.
                           firstAttempt = esbObject.IsEsbFormRequest;

                           esbObject.Create(dataSet);

                        } catch (Exception) {
                           if(firstAttempt) {
                              throw;
                           }
                        } finally {
                           if (esbObject != null) {
                              esbObject.Dispose();
                              esbObject = null;
                           }
                        }
                     }
                  }
               }
            }
         }
         return;
      }

      /// <summary>
      /// Works parent-first: this table's added and modified rows are stored before its children's.
      /// Metadata tables skip the update, but their children are still saved.
      /// </summary>
      private void SaveChanges(string databaseInstanceName, DataSet dataSet) {

         if(!this.isMetaData) {
            using(Updater updater = Dbms.Updater(databaseInstanceName, this.dataObject.DataspaceName, this.tableName)) {
               updater.UpdateCurrentRows(dataSet);
               updater.Close();
            }
         }

         foreach (TableDefinition childTable in this.childTables) {
            childTable.SaveChanges(databaseInstanceName, dataSet);
         }
      }

      /// <summary>
      /// Works child-first, the reverse of SaveChanges: child deletions are sent before this
      /// table's own.
      /// </summary>
      private void SaveDeletions(string databaseInstanceName, DataSet dataSet) {

         foreach (TableDefinition childTable in this.childTables) {
            childTable.SaveDeletions(databaseInstanceName, dataSet);
         }

         if(!this.isMetaData) {
            using(Updater updater = Dbms.Updater(databaseInstanceName, this.dataObject.DataspaceName, this.tableName)) {
               updater.DeleteMarkedRows(dataSet);
               updater.Close();
            }
         }
      }

      /// <summary>
      /// Writes one sync record for a row. Deleted rows take identity and key values from their
      /// original version. Keys become quoted, comma-separated lists in invariant form: keys
      /// ORDER_ID and LINE_NO with values A1 and 2 give "ORDER_ID","LINE_NO" and "A1","2".
      /// </summary>
      private void WriteSync(string databaseInstanceName, DataRow dataRow) {

         string dataIdentity = string.Empty;
         string syncCommand;
         string keyColumns = string.Empty;
         string keyData = string.Empty;

         if (dataRow.IsDeleted) {
            dataIdentity = dataRow.ToOrigString("RECORD_IDENTITY");
         } else {
            dataIdentity = dataRow.ToString("RECORD_IDENTITY");
         }

         if (dataRow.IsDeleted) {
            syncCommand = "DELETE";
         } else {
            syncCommand = "SAVE";
         }
         string comma = string.Empty;
         foreach (DataColumn primaryKeyColumn in dataRow.Table.PrimaryKey) {
            string columnName = ((Bridevel.Data.DataColumn)primaryKeyColumn).ColumnName;

            keyColumns += comma + "\"" + columnName + "\"";
            keyData += comma + "\"" + (dataRow.IsDeleted ? dataRow.ToOrigInvariantString(columnName)
                                                         : dataRow.ToInvariantString(columnName)) + "\"";
            comma = ",";
         }

         Dbms.WriteSync(databaseInstanceName, this.dataObject.DataspaceName, this.tableName,
                        dataIdentity, syncCommand, keyColumns, keyData);
     }

      /// <summary>
      /// Setting "1" writes straight to the sync table. Any other non-empty value other than "0"
      /// first asks the exchange-mode service whether the row goes by direct exchange instead.
      /// </summary>
      private void WriteSync(string databaseInstanceName, DataRow dataRow, Setting setting) {

         #region evaluate the sync setting
         if(setting == null) {
            return;
         }
         if(setting.Value.Length == 0) {
            return;
         }
         if(setting.Value == "0") {
            return;
         }
         if(setting.Value == "1") {
            WriteSync(databaseInstanceName, dataRow);
            return;
         }
         #endregion

         string dataIdentity = string.Empty;
         string syncCommand;
         string keyColumns = string.Empty;
         string keyData = string.Empty;

         if (dataRow.IsDeleted) {
            dataIdentity = dataRow.ToOrigString("RECORD_IDENTITY");
         } else {
            dataIdentity = dataRow.ToString("RECORD_IDENTITY");
         }

         if (dataRow.IsDeleted) {
            syncCommand = "DELETE";
         } else {
            syncCommand = "SAVE";
         }
         string comma = string.Empty;
         foreach (DataColumn primaryKeyColumn in dataRow.Table.PrimaryKey) {
            string columnName = ((Bridevel.Data.DataColumn)primaryKeyColumn).ColumnName;

            keyColumns += comma + "\"" + columnName + "\"";
            keyData += comma + "\"" + (dataRow.IsDeleted ? dataRow.ToOrigInvariantString(columnName)
                                                         : dataRow.ToInvariantString(columnName)) + "\"";
            comma = ",";
         }

         #region Get the exchange mode
         // The service is called once per row with the instance, the table and
         // BUSINESS_OBJECT_CLASS_NAME, which must be present in the dataset's extended properties.
         GetExchangeMode Service = new GetExchangeMode("BRIDEVEL");

         Service.Prepare();
         Service.NewInputRow(databaseInstanceName, TableName, dataRow.Table.DataSet.ExtendedProperties["BUSINESS_OBJECT_CLASS_NAME"].ToString());
         Service.Execute();
         // FORCE_EXCHANGE_SERVICE set to "Y" empties the service result, so this row falls through
         // to the sync table. The property is removed once read, so it affects only this call.
         if (dataRow.Table.DataSet.ExtendedProperties.ContainsKey("FORCE_EXCHANGE_SERVICE")) {
            object forceRemote = dataRow.Table.DataSet.ExtendedProperties["FORCE_EXCHANGE_SERVICE"];
            if (forceRemote != null && forceRemote.ToString() == "Y") {
               Service.DataSet.Clear();
            }
            dataRow.Table.DataSet.ExtendedProperties.Remove("FORCE_EXCHANGE_SERVICE");
         }
         if (Service.DataSet != null
            && Service.DataSet.Tables.Count > 1
            && Service.DataSet.Tables[1].Rows.Count > 0) {
            string modeValue = Service.DataSet.Tables[1].Rows[0]["MODE"].ToString();
            string exchangeDocumentID = Service.DataSet.Tables[1].Rows[0]["PUB_DOCUMENT_ID"].ToString();
            // Mode "D" routes the row to direct exchange: its data and the document ID from the
            // service are queued in directExchangeInfoList, the dataset is flagged
            // DIRECT_EXCHANGE, and no sync record is written. Any other mode, or no service row,
            // writes the sync record.
            if (modeValue == "D") {
               if (!dataRow.Table.DataSet.ExtendedProperties.ContainsKey("DIRECT_EXCHANGE")) {
                  dataRow.Table.DataSet.ExtendedProperties.Add("DIRECT_EXCHANGE", true);
               }
               DirectExchangeInfo dei = new DirectExchangeInfo();
               dei.DataIdentity = dataIdentity;
               dei.SyncCommand = syncCommand;
               dei.KeyColumns = keyColumns;
               dei.KeyData = keyData;
               dei.TableName = this.tableName;
               dei.ExchangeDocumentID = exchangeDocumentID;

               directExchangeInfoList.Add(dei);
               // do not write them to the sync table
               return;
            }
         }

         #endregion

         Dbms.WriteSync(databaseInstanceName, this.dataObject.DataspaceName, this.tableName,
                        dataIdentity, syncCommand, keyColumns, keyData);
      }

      /// <summary>
      /// Refuses to delete or re-key parent rows that are still referenced elsewhere in the
      /// database. Metadata tables are skipped, and so are legacy connections after the query is
      /// disposed.
      /// </summary>
      private void CheckForeignKeys(string databaseInstanceName, DataSet dataSet) {

         if(this.isMetaData) {
            return;
         }

         Query q = Dbms.Query(databaseInstanceName);
         StringBuilder sql = new StringBuilder();
         if(q.Instance.IsLegacyConnection) {
            q.Dispose();
            return;
         }
         try {
            Dataspace ds = q.Instance.Dataspaces[this.dataObject.DataspaceName];
            Table t = ds.Tables[this.TableName];

            // A row is checked if it is deleted or if any of its key columns changed. The child
            // lookup uses the original key values, since those are what stored child rows hold.
            foreach (DataRow dataRow in dataSet.Tables[this.TableName].Rows) {
               bool checkRow = false;
               if(!dataRow.IsDeleted) {
                  foreach (string name in this.primaryKeyNames) {
                     if(dataRow.IsChangedValue(name)) {
                        checkRow = true;
                        break;
                     }
                  }
               }
               if(checkRow || dataRow.IsDeleted) {
                  foreach (Relationship relationship in t.ChildRelationships) {
                     // Child tables in the same dataspace that are present in this dataset are
                     // skipped; only children outside the loaded document are queried.
                     if((relationship.ChildDataspaceName == ds.Name) && dataSet.Tables.Contains(relationship.ChildTableName)) {
                        continue;
                     }

                     sql.Length = 0;
                     sql.Append("select RECORD_IDENTITY from " +
                                 relationship.ChildDataspaceName + "." + relationship.ChildTableName + " where ");
                     int newParameterCount = 0;
                     // Blank column names in the relationship are skipped on both sides, and the
                     // remaining counts must agree, or ForeignKeyMismatch is thrown.
                     foreach (string childName in relationship.ChildColumnNames) {
                        if(childName.Length > 0) {
                           if(newParameterCount > 0) {
                              sql.Append(" and ");
                           }
                           sql.Append(childName + " = ?");
                           newParameterCount++;
                        }
                     }
                     q.Prepare(sql.ToString());
                     int parameterIndex = 0;
                     bool hasValidKey = true;

                     foreach (string parentName in relationship.ParentColumnNames) {
                        if (parentName.Length > 0) {
                           // An empty original parent value cannot be referenced, so this
                           // relationship is not checked for this row.
                           if(dataRow.ToOrigString(parentName).Length == 0) {
                              hasValidKey = false;
                              break;
                           }
                           q.Parameters[parameterIndex++] = dataRow[parentName, DataRowVersion.Original];
                        }
                     }

                     if(hasValidKey) {
                        if(newParameterCount != parameterIndex) {
                           throw new DataManagerException("ForeignKeyMismatch", relationship.Name,
                                                          relationship.ChildDataspaceName,
                                                          relationship.ChildTableName,
                                                          relationship.ParentDataspaceName,
                                                          relationship.ParentTableName);
                        }
                        q.Execute();
                        bool recordFound = q.Read();
                        q.CloseReader();
                        // Finding any child row stops the save with ForeignKeyViolation, before
                        // any data is written.
                        if(recordFound) {
                           throw new DataManagerException("ForeignKeyViolation",
                                                          relationship.ChildDataspaceName,
                                                          relationship.ChildTableName,
                                                          relationship.ParentDataspaceName,
                                                          relationship.ParentTableName);
                        }
                     }
                  }
               }
            }
         } finally {
            q.Dispose();
         }

         foreach (TableDefinition childTable in this.childTables) {
            childTable.CheckForeignKeys(databaseInstanceName, dataSet);
         }
      }

      /// <summary>
      /// Browse table to be laid into a dataset.
      /// </summary>
      public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition,
                            string sortColumns, int startRecord, int maxRecords) {

         Query q = Dbms.Query(databaseInstanceName);

         try {
            StringBuilder sql = new StringBuilder();

            Bridevel.Data.DataColumn column;

            StringCollection nameCollection = new StringCollection();
            // COUNT(*) in any letter case returns a single int column named RECORD_COUNT.
            // Otherwise the names come from Lex tokens with comma tokens dropped; for example,
            // "ORDER_ID, STATUS" gives ORDER_ID and STATUS.
            if(columnNames.ToUpper() == "COUNT(*)") {
               nameCollection.Add(columnNames.ToUpper());
               columnNames = "COUNT(*) as RECORD_COUNT";

            } else {

               Lex l = new Lex(columnNames);
               string name;
               while ((name = l.Next()).Length > 0) {
                  if(name != ",") {
                     nameCollection.Add(name);
                  }
               }
            }
            DataSet browseDataSet = new DataSet();
            Table t = Dbms.Dataspaces(databaseInstanceName)[this.dataObject.DataspaceName].Tables[this.tableName];

            DataTable dataTable = new DataTable(this.tableName);
            browseDataSet.Tables.Add(dataTable);

            foreach (string name in nameCollection) {

               // Record-tracking columns get fixed types. Every other name must be a column of the
               // schema table, which supplies its type, caption and range list.
               if(name == "RECORD_IDENTITY" || name == "RECORD_USER" || name == "RECORD_MODIFY_USER") {
                  column = new DataColumn(name, typeof(String));
               } else if(name == "RECORD_CREATED" || name == "RECORD_MODIFIED" || name == "RECORD_VERSION") {
                  column = new DataColumn(name, typeof(DateTime));
               } else if(name == "COUNT(*)") {
                  column = new DataColumn("RECORD_COUNT", typeof(int));
               } else {
                  Bridevel.Data.Column tc = t.Columns[name];
                  column = new DataColumn(tc);
                  column.Caption = ColumnNameToCaption(column.ColumnName);

                  // If we have an enumerated data type then specify the
                  // range-list of possible values from the database.
                  if(tc.DataType == DataType.Enumerated) {
                     string domainName = tc.EnumName;
                     if(domainName != String.Empty) {
                        StringBuilder allNames = new StringBuilder();

                        // Total run-time list of names.
                        foreach (Enumeration e in Dbms.Enumerations(databaseInstanceName)) {
                           if(e.DomainName == domainName) {
                              if(allNames.Length > 0) {
                                 allNames.Append(',');
                              }
                              allNames.Append(e.SymbolicName);
                           }
                        }
                        column.RangeList = allNames.ToString();
                     }
                  }
               }

               dataTable.Columns.Add(column);
            }

            // columnNames, searchCondition and sortColumns are inserted verbatim. For example,
            // search "STATUS = 1" with additional clause X gives "... where STATUS = 1 and X", and
            // an empty search gives "... where X".
            sql.Append("select " + columnNames + " from " + dataObject.DataspaceName + "." + tableName);
            if(searchCondition.Length > 0) {
               sql.Append(" where " + searchCondition);
            }
            if(this.additionalWhereClause.Length > 0) {
               if(searchCondition.Length > 0) {
                  sql.Append(" and ");
               } else {
                  sql.Append(" where ");
               }
               sql.Append(additionalWhereClause);
            }
            if (sortColumns.Length > 0) {
               sql.Append(" order by " + sortColumns);
            }

            q.Prepare(sql.ToString());
            // startRecord and maxRecords page the result inside FillDataSet.
            q.FillDataSet(browseDataSet, this.tableName, startRecord, maxRecords);

            return browseDataSet;

         } finally {
            q.Dispose();
         }
      }

      /// <summary>
      /// Key values written as "&lt;...&gt;" are placeholders for generated numbers. The data
      /// object, cast to DataDocument, first gets a chance to fill them through
      /// CallOnBeforeAutoNumberRow. A value still in angle brackets is then drawn from the number
      /// generator, retrying until CheckForExistence finds the full key unused.
      /// </summary>
      public void AutoNumber(DataRow dataRow) {

         if(dataRow.IsDeleted) {
            return;
         }

         object inSynchronizingMode = dataRow.Table.DataSet.ExtendedProperties["SYNCHRONIZING"];

         foreach (string name in primaryKeyNames) {

            // See if we need to auto-number.
            String value = dataRow.ToString(name);

            if(value.StartsWith("<") && value.EndsWith(">")) {
               ((DataDocument)this.dataObject).CallOnBeforeAutoNumberRow(dataRow);
               value = dataRow.ToString(name);
            }

            if(value.StartsWith("<") && value.EndsWith(">")) {

               String fieldName, context;
               int    fieldLength;
               bool   fieldNullable;
               short  fieldScale;
               // Sized to the whole key because the existence check compares every key column, not
               // only the one being numbered.
               object[] keyValues = new Object[this.primaryKeyNames.Length];

               do {
                 value = Dbms.GetNextNumberAndAdvance(this.dataObject.DatabaseInstanceName,
                                                               this.dataObject.DataspaceName, this.tableName, 
                                                               name, ((DataDocument)this.dataObject).AutonumberingContext,
                                                               out fieldName,
                                                               out context, out fieldLength,
                                                               out fieldNullable, out fieldScale);

                  // The previous call will use the last three digits of the process ID for the
                  // spool file plus two digits that the data manager uses internally for
                  // concurrency.  This may cause the number to be longer than defined.
                  // Call the function so trim any extra spaces.
                  value = TrimExtraSpaces(value);

                  #pragma warning disable 1690
                  dataRow[name] = value;
                  #pragma warning restore 1690

                  // Re-read after each assignment, so the check sees the candidate number together
                  // with the other key values.
                  for (int index=0; index < this.primaryKeyNames.Length; index++) {
                     keyValues[index] = dataRow[this.primaryKeyNames[index]];
                  }
               } while (CheckForExistence(this.dataObject.DatabaseInstanceName, keyValues));
            }

            // New rows outside synchronizing mode also have their key values trimmed, whether
            // numbered or not; rows being synchronized keep their values as received.
            if(dataRow.IsNew) {
               if(inSynchronizingMode == null || !((bool)inSynchronizingMode)) {
                  string trimmedValue = TrimExtraSpaces(value);
                  if(trimmedValue != value) {
                     #pragma warning disable 1690
                     dataRow[name] = trimmedValue;
                     #pragma warning restore 1690
                  }
               }
            }
         }
      }

      /// <summary>
      /// Trims both ends and collapses inner runs of spaces to one. The loop is needed because one
      /// Replace pass only halves a run: four spaces become two, then one.
      /// </summary>
      private string TrimExtraSpaces(string s) {
         string trimmedValue = s.Trim();
         while(trimmedValue.IndexOf("  ") >= 0) {
            trimmedValue = trimmedValue.Replace("  ", " ");
         }
         return trimmedValue;
      }

      /// <summary>
      /// Pairs each parent key column with the child key column at the same position; for example,
      /// parent key ORDER_ID with child key ORDER_ID, LINE_NO joins ORDER_ID to ORDER_ID only. The
      /// relation is named after the child table, which is the name GetRelatedColumnValue passes to
      /// GetParentRow, and it is added to the parent table's ChildRelations.
      /// </summary>
      private void LoadParentChildRelationship(DataSet dataSet, TableDefinition parentTable) {

         DataColumn[] parent = new DataColumn[this.parentKeyNames.Length];
         DataColumn[] child  = new DataColumn[this.parentKeyNames.Length];

         for (int i=0; i < this.parentKeyNames.Length; i++) {
            string columnName = this.parentKeyNames[i];
            // SEQUENCE_NO on parent tables whose names start with OPERATION is retyped to int, as
            // both the .NET type and the column data type, before the join is built.
            if(parentTable.tableName.StartsWith("OPERATION") &&
               columnName == "SEQUENCE_NO") {
               System.Data.DataColumn dc = dataSet.Tables[parentTable.tableName].Columns[columnName];
               dc.DataType = typeof(int);
               DataColumn dcx = (DataColumn)dc;
               dcx.ColumnDataType = DataType.Integer;
               parent[i] = dcx;
            } else {
               parent[i] = (DataColumn)dataSet.Tables[parentTable.tableName].Columns[columnName];
            }
         }

         for (int i=0; i < this.parentKeyNames.Length; i++) {

            // The child side applies the same retyping to SEQUENCE_NO in OPERATION tables and to
            // OPERATION_SEQ_NO in the tables listed, so both sides of such a join hold integers.
            string columnName = this.primaryKeyNames[i];
            if(tableName.StartsWith("OPERATION") &&
               columnName == "SEQUENCE_NO") {
               System.Data.DataColumn dc = dataSet.Tables[tableName].Columns[columnName];
               dc.DataType = typeof(int);
               DataColumn dcx = (DataColumn)dc;
               dcx.ColumnDataType = DataType.Integer;
               child[i] = dcx;
            } else if(tableName == "OPER_SERVICE_COST" &&
                      columnName == "OPERATION_SEQ_NO") {
               System.Data.DataColumn dc = dataSet.Tables[tableName].Columns[columnName];
               dc.DataType = typeof(int);
               DataColumn dcx = (DataColumn)dc;
               dcx.ColumnDataType = DataType.Integer;
               child[i] = dcx;
            } else if(tableName == "OP_SETUP_ATTRIB" &&
                      columnName == "OPERATION_SEQ_NO") {
               System.Data.DataColumn dc = dataSet.Tables[tableName].Columns[columnName];
               dc.DataType = typeof(int);
               DataColumn dcx = (DataColumn)dc;
               dcx.ColumnDataType = DataType.Integer;
               child[i] = dcx;
            } else if(tableName.StartsWith("REQUIREMENT") &&
                      columnName == "OPERATION_SEQ_NO") {
               System.Data.DataColumn dc = dataSet.Tables[tableName].Columns[columnName];
               dc.DataType = typeof(int);
               DataColumn dcx = (DataColumn)dc;
               dcx.ColumnDataType = DataType.Integer;
               child[i] = dcx;
            } else if(tableName == "REFERENCE_DESIGNATOR" &&
                      columnName == "OPERATION_SEQ_NO") {
               System.Data.DataColumn dc = dataSet.Tables[tableName].Columns[columnName];
               dc.DataType = typeof(int);
               DataColumn dcx = (DataColumn)dc;
               dcx.ColumnDataType = DataType.Integer;
               child[i] = dcx;
            } else if(tableName == "REQ_PART_ALTERNATE" &&
                      columnName == "OPERATION_SEQ_NO") {
               System.Data.DataColumn dc = dataSet.Tables[tableName].Columns[columnName];
               dc.DataType = typeof(int);
               DataColumn dcx = (DataColumn)dc;
               dcx.ColumnDataType = DataType.Integer;
               child[i] = dcx;
            } else {
               child[i] = (DataColumn)dataSet.Tables[tableName].Columns[columnName];
            }
         }

         DataRelation rel = new DataRelation(this.tableName, parent, child, true);

         dataSet.Tables[parentTable.tableName].ChildRelations.Add(rel);
      }

      /// <summary>
      /// Splits on '_' and '.', capitalizes each part and lowercases the rest, then joins the parts
      /// with spaces. For example, ORDER_LINE.UNIT_PRICE gives "Order Line Unit Price", and
      /// "CUST:NAME_FIRST" gives "Cust:name First".
      /// </summary>
      private String ColumnNameToCaption(String columnName) {

         StringBuilder caption = new StringBuilder();
         char[] charSplit = { '_', '.' };
         foreach(string part in columnName.Split(charSplit)) {
            if(caption.Length > 0) {
               caption.Append(' ');
            }
            caption.Append(Char.ToUpper(part[0]) + part.Substring(1).ToLower());
         }
         return caption.ToString();
      }

      /// <summary>
      /// Create an array of columns
      /// </summary>
      public static DataColumn[] CreateColumnsArray(params DataColumn[] columns) {
         // Returns the params array exactly as passed, which lets callers list columns inline.
         return columns;
      }
   }
}
