/*
 * Turns catalog column and index definitions into SQL Server DDL text and sends each statement
 * through Execute on the current instance. The Oracle subclass reuses the table, view, key and
 * index builders but overrides type names, literals, the database and dataspace statements, some
 * column and index statements, and the catalog queries. The protected helpers ColumnType, Literal,
 * ColumnClause, KeyColumns and CreateTableSql build the fragments that the create and alter
 * methods concatenate. The instance field is the shared state: CreateEmptyDatabase points it at an
 * admin connection for the server-level statements, closes that connection, then reopens as the
 * owner, and the catalog readers run their Query objects against whichever instance is current.
 * The readers fold the one-row-per-column results of the system views into one definition per key
 * or index, relying on each query's order by to keep those rows together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Bridevel.Data
{
	/// <summary>
	/// Schema generator for SQL Server: dataspaces are schemas, tables dataspace.table; DDL is
	/// written here and run through the instance's connection (SchemaGenerator.Execute).
	/// </summary>
	class SchemaGeneratorForSqlServer : SchemaGenerator
	{
		public SchemaGeneratorForSqlServer(string schemaName, string provider, string driver, string dataSource,
			string ownerUser, string ownerPassword, string adminUser, string adminPassword)
			: base(schemaName, provider, driver, dataSource, ownerUser, ownerPassword, adminUser, adminPassword)
		{
		}

		public SchemaGeneratorForSqlServer(Instance instance) : base(instance)
		{
		}

		//---------------------------------------------------------------- dialect
		/// <summary>The native column type of a catalog column.</summary>
		protected virtual string ColumnType(ColumnDefinition c)
		{
			// Several catalog types share one native type: Boolean is stored as int, and Datetime,
			// Date and Time all become datetime, so NativeToDataType cannot recover the exact
			// catalog type from the column.
			switch (c.DataType)
			{
				case DataType.Character:
				case DataType.Enumerated:
				case DataType.NVarchar:
					// A zero or negative MaxLength falls back to length 1, because nvarchar takes
					// a positive length; MaxLength 40 gives nvarchar(40), MaxLength 0 gives
					// nvarchar(1).
					return "nvarchar(" + (c.MaxLength > 0 ? c.MaxLength : 1) + ")";
				case DataType.Decimal:
					// Precision 0 means unset and falls back to decimal(28,8); otherwise the scale
					// is used as given, so precision 12 and scale 2 give decimal(12,2).
					return c.NumericPrecision > 0 ? "decimal(" + c.NumericPrecision + "," + c.NumericScale + ")" : "decimal(28,8)";
				case DataType.Boolean:
				case DataType.Integer:
					return "int";
				case DataType.Smallint:
					return "smallint";
				case DataType.Bigint:
					return "bigint";
				case DataType.Datetime:
				case DataType.Date:
				case DataType.Time:
					return "datetime";
				case DataType.Text:
				case DataType.NText:
					return "nvarchar(max)";
				case DataType.Binary:
					return "varbinary(max)";
				default:
					// A data type with no mapping here raises instead of emitting DDL with an
					// unknown type.
					throw new DataManagerException("InvalidDataType", c.DataType.ToString());
			}
		}

		protected virtual string Literal(object value)
		{
			// Strings become N'...' Unicode literals with each single quote doubled, so it's
			// becomes N'it''s'.
			if (value is string)
				return "N'" + ((string)value).Replace("'", "''") + "'";
			// Booleans become 1 or 0, matching the int column type chosen for Boolean.
			if (value is bool)
				return (bool)value ? "1" : "0";
			// Other values are formatted with the invariant culture, so 1.5 is always written with
			// a dot whatever the process culture is.
			return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		protected string ColumnClause(ColumnDefinition c)
		{
			// Builds name, type, optional default and nullability, in the form used by both create
			// table and alter table add.
			string clause = c.ColumnName + " " + ColumnType(c);
			if (c.DefaultValue != null)
				clause += " default " + Literal(c.DefaultValue);
			// A column in the primary key is forced to not null even when NotNull is false,
			// because SQL Server rejects nullable key columns; PrimaryKey 2 with NotNull false
			// still gives not null.
			return clause + (c.NotNull || c.PrimaryKey > 0 ? " not null" : " null");
		}

		protected static string[] KeyColumns(ColumnDefinition[] columnDefs)
		{
			// A positive PrimaryKey is the column's position in the key; the sorted list orders
			// names by that position, not by column order. Columns A (PrimaryKey 2), B (0) and C
			// (1) give {C, A}. Two columns with the same position overwrite each other and the
			// later one is kept.
			SortedList<int, string> keys = new SortedList<int, string>();
			foreach (ColumnDefinition c in columnDefs)
				if (c.PrimaryKey > 0)
					keys[c.PrimaryKey] = c.ColumnName;
			// An empty array means the table has no key, which callers test before adding a
			// constraint.
			string[] names = new string[keys.Count];
			keys.Values.CopyTo(names, 0);
			return names;
		}

		protected static string[] UsedNames(string[] names)
		{
			// Index column arrays may carry unused slots, so null and empty entries are dropped:
			// {A, "", null, B} gives {A, B}.
			List<string> used = new List<string>();
			foreach (string n in names)
				if (n != null && n.Length > 0)
					used.Add(n);
			return used.ToArray();
		}

		protected string CreateTableSql(string qualifiedName, ColumnDefinition[] columnDefs, string primaryKeyName)
		{
			// The key constraint is appended only when some column has a positive PrimaryKey. A
			// table X.T with one column ID of type Integer and PrimaryKey 1 gives create table X.T
			// (ID int not null, constraint PK_T primary key (ID)).
			StringBuilder sql = new StringBuilder("create table " + qualifiedName + " (");
			// The separator goes before every clause except the first.
			for (int i = 0; i < columnDefs.Length; i++)
				sql.Append((i > 0 ? ", " : "") + ColumnClause(columnDefs[i]));
			string[] keys = KeyColumns(columnDefs);
			if (keys.Length > 0)
				sql.Append(", constraint " + primaryKeyName + " primary key (" + String.Join(", ", keys) + ")");
			return sql.Append(")").ToString();
		}

		/// <summary>
		/// The constraint name is built from the bare table name without its dataspace, which lets
		/// DropTablePrimaryKey rebuild it; table ORDERS gives PK_ORDERS.
		/// </summary>
		protected static string PkName(string tableName)
		{
			return "PK_" + tableName;
		}

		private void OpenOwnerInstance()
		{
			// Opens the owner's connection registered under the schema name, then makes its info
			// the current instance for later statements and queries.
			Dbms.OpenDirect(schemaName, provider, driver, dataSource, ownerUser, ownerPassword);
			instance = Dbms.GetInstanceInfo(schemaName);
		}

		//---------------------------------------------------------------- database
		public override void CreateEmptyDatabase()
		{
			// Server-level statements run on a separate connection registered under
			// schemaName_ADMIN with the admin credentials, since the database and its owner user
			// do not exist yet.
			Dbms.OpenDirect(schemaName + "_ADMIN", provider, driver, dataSource, adminUser, adminPassword);
			Instance admin = Dbms.GetInstanceInfo(schemaName + "_ADMIN");
			instance = admin;
			// The finally closes the admin connection whether or not a statement throws.
			try
			{
				Execute("create database " + schemaName);
				// A separate login is created only when the owner differs from the admin, with the
				// new database as its default.
				if (ownerUser != adminUser)
					Execute("create login " + ownerUser + " with password = " + Literal(ownerPassword) + ", default_database = " + schemaName, true);
				// The use switches the batch into the new database so the user is created there
				// and then added to db_owner.
				Execute("use " + schemaName + "; create user " + ownerUser + " for login " + ownerUser + "; alter role db_owner add member " + ownerUser, true);
			}
			finally
			{
				Dbms.Close(schemaName + "_ADMIN");
			}
			// Runs after the admin connection is closed, so statements issued after this method
			// run as the owner.
			OpenOwnerInstance();
		}

		public override void OpenExistingDatabase()
		{
			// Opens the owner connection only when no instance is set, so a second call, or a call
			// after CreateEmptyDatabase, keeps the current instance.
			if (instance == null)
				OpenOwnerInstance();
		}

		public override void RenameDatabase(string newName, string newPassword)
		{
			// Order matters: the rename runs first, then the optional password change, then
			// schemaName is updated so later connection names use the new name; a null or empty
			// newPassword leaves the password as it is.
			Execute("alter database " + schemaName + " modify name = " + newName);
			if (newPassword != null && newPassword.Length > 0)
				ChangeUserPassword(ownerPassword, newPassword);
			schemaName = newName;
		}

		public override void DropDatabase()
		{
			// Switches to master because a database in use cannot be dropped; single_user with
			// rollback immediate rolls back open transactions and disconnects other sessions
			// first.
			Execute("use master; alter database " + schemaName + " set single_user with rollback immediate; drop database " + schemaName);
		}

		public override void ChangeUserPassword(string oldPassword, string newPassword)
		{
			// old_password makes the server check the current password; if Execute throws, the
			// assignment below is not reached and ownerPassword keeps its old value.
			Execute("alter login " + ownerUser + " with password = " + Literal(newPassword) + " old_password = " + Literal(oldPassword));
			ownerPassword = newPassword;
		}

		public override void SetLockTimeout(string duration)
		{
			// duration is in seconds and lock_timeout takes milliseconds, so "5" gives set
			// lock_timeout 5000; a non-numeric string makes Convert.ToInt32 throw.
			Execute("set lock_timeout " + (Convert.ToInt32(duration) * 1000));
		}

		public override void PostFixCatalog8Check()
		{
		}

		//---------------------------------------------------------------- dataspaces, tables, views
		public override void CreateDataspace(string dataspaceName)
		{
			Execute("create schema " + dataspaceName);
		}

		public override void DropDataspace(string dataspaceName)
		{
			// SQL Server refuses to drop a schema that still holds objects, so its tables and
			// views have to be dropped first.
			Execute("drop schema " + dataspaceName);
		}

		public override void CreateTable(string dataspaceName, string tableName, ColumnDefinition[] columnDefs)
		{
			// The constraint name comes from the bare table name, so tables of the same name in
			// two dataspaces get the same constraint name.
			Execute(CreateTableSql(dataspaceName + "." + tableName, columnDefs, PkName(tableName)));
		}

		public override void DropTable(string dataspaceName, string tableName)
		{
			Execute("drop table " + dataspaceName + "." + tableName);
		}

		public override void CreateCatalogTable(string tableName, ColumnDefinition[] columnDefs)
		{
			// The name is used without a dataspace, so the table is created in the connection's
			// default schema.
			Execute(CreateTableSql(tableName, columnDefs, PkName(tableName)));
		}

		public override void DropCatalogTable(string tableName)
		{
			Execute("drop table " + tableName);
		}

		public override void CreateEsbTable(string tableName, ColumnDefinition[] columnDefs)
		{
			Execute(CreateTableSql(tableName, columnDefs, PkName(tableName)));
		}

		/// <summary>
		/// The view's column list is taken from columnDefs in array order and must match the number
		/// of select-list items; the query text passes through TranslateStatement before it is
		/// appended.
		/// </summary>
		public override void CreateView(string dataspaceName, string tableName, string sqlCommand, ColumnDefinition[] columnDefs)
		{
			string[] names = new string[columnDefs.Length];
			for (int i = 0; i < columnDefs.Length; i++)
				names[i] = columnDefs[i].ColumnName;
			Execute("create view " + dataspaceName + "." + tableName + " (" + String.Join(", ", names) + ") as " + TranslateStatement(sqlCommand));
		}

		public override void DropView(string dataspaceName, string tableName)
		{
			Execute("drop view " + dataspaceName + "." + tableName);
		}

		/// <summary>
		/// Rebuilds the key from the column definitions under the PkName name, which
		/// DropTablePrimaryKey relies on; with no key columns nothing runs.
		/// </summary>
		public override void CreateTablePrimaryKey(string dataspaceName, string tableName, ColumnDefinition[] columnDefs)
		{
			string[] keys = KeyColumns(columnDefs);
			if (keys.Length > 0)
				Execute("alter table " + dataspaceName + "." + tableName + " add constraint " + PkName(tableName) + " primary key (" + String.Join(", ", keys) + ")");
		}

		public override void DropTablePrimaryKey(string dataspaceName, string tableName)
		{
			DropPrimaryKey(dataspaceName, tableName, PkName(tableName));
		}

		public override void CreatePrimaryKey(string dataspaceName, string tableName, IndexDefinition indexDef)
		{
			// Unlike CreateTablePrimaryKey, the constraint name and column order come from the
			// index definition, with empty slots removed.
			Execute("alter table " + dataspaceName + "." + tableName + " add constraint " + indexDef.IndexName + " primary key (" + String.Join(", ", UsedNames(indexDef.ColumnNames)) + ")");
		}

		public override void DropPrimaryKey(string dataspaceName, string tableName, string indexName)
		{
			Execute("alter table " + dataspaceName + "." + tableName + " drop constraint " + indexName);
		}

		//---------------------------------------------------------------- columns
		public override void CreateColumn(string dataspaceName, string tableName, ColumnDefinition columnDef)
		{
			// SQL Server rejects adding a not null column with no default to a table that already
			// holds rows.
			Execute("alter table " + dataspaceName + "." + tableName + " add " + ColumnClause(columnDef));
		}

		public override void DropColumn(string dataspaceName, string tableName, string columnName)
		{
			Execute("alter table " + dataspaceName + "." + tableName + " drop column " + columnName);
		}

		public override void AlterColumn(string dataspaceName, string tableName, ColumnDefinition columnDef)
		{
			// Qualifies the name and delegates to the two-argument form, so the Oracle override of
			// that form serves this overload too.
			AlterColumn(dataspaceName + "." + tableName, columnDef);
		}

		public override void AlterColumn(string tableName, ColumnDefinition columnDef)
		{
			// Unlike ColumnClause, no default is restated here; nullability follows the same rule
			// that key columns are not null.
			Execute("alter table " + tableName + " alter column " + columnDef.ColumnName + " " + ColumnType(columnDef) + (columnDef.NotNull || columnDef.PrimaryKey > 0 ? " not null" : " null"));
		}

		public override void RenameColumn(string dataspaceName, string tableName, ColumnDefinition columnDefTemp, ColumnDefinition columnDef)
		{
			// sp_rename takes the current name qualified as dataspace.table.column and the new
			// bare name; the 'COLUMN' argument selects column renaming.
			Execute("exec sp_rename '" + dataspaceName + "." + tableName + "." + columnDefTemp.ColumnName + "', '" + columnDef.ColumnName + "', 'COLUMN'");
		}

		/// <summary>Converts the columns in place: on SQL Server alter column converts the stored values.</summary>
		public override void CreateAndConvertTempTable(string dataspaceName, string tableName, ColumnDefinition[] columnDefs)
		{
			// Each column is altered by its own statement in array order; if one throws, the
			// columns before it stay converted.
			foreach (ColumnDefinition c in columnDefs)
				AlterColumn(dataspaceName, tableName, c);
		}

		/// <summary>Non-catalog user columns need no conversion on SQL Server.</summary>
		public override void CreateAndConvertTempTable()
		{
		}

		//---------------------------------------------------------------- indexes
		public override void CreateIndex(string dataspaceName, string tableName, IndexDefinition indexDef)
		{
			CreateIndex(dataspaceName + "." + tableName, indexDef);
		}

		public override void CreateIndex(string tableName, IndexDefinition indexDef)
		{
			// A unique index IX_A on X.T with names {A, "", B} gives create unique index IX_A on
			// X.T (A, B).
			Execute("create " + (indexDef.IsUnique ? "unique " : "") + "index " + indexDef.IndexName + " on " + tableName + " (" + String.Join(", ", UsedNames(indexDef.ColumnNames)) + ")");
		}

		public override void DropIndex(string dataspaceName, string tableName, string indexName)
		{
			DropIndex(dataspaceName + "." + tableName, indexName);
		}

		public override void DropIndex(string tableName, string indexName)
		{
			// SQL Server names the table with on, while the Oracle override moves the dataspace
			// onto the index name instead.
			Execute("drop index " + indexName + " on " + tableName);
		}

		public override void CreateEsbIndex(string tableName, IndexDefinition indexDef)
		{
			CreateIndex(tableName, indexDef);
		}

		public override void DropEsbIndex(string tableName, string indexName)
		{
			DropIndex(tableName, indexName);
		}

		public override void DropEsbForeignKey(string tableName, string contraint)
		{
			Execute("alter table " + tableName + " drop constraint " + contraint);
		}

		//---------------------------------------------------------------- catalog reads
		protected virtual string AllIndexesSql
		{
			get
			{
				// Lists every named index in every schema with owner, table, uniqueness and
				// primary-key flags; heap entries in sys.indexes have a null name and are filtered
				// out. The aliases match the Oracle query so LoadAllIndexes reads both.
				return "select s.name as OWNER, t.name as TABLE_NAME, i.name as INDEX_NAME, i.is_unique as IS_UNIQUE, i.is_primary_key as IS_PRIMARY " +
					"from sys.indexes i join sys.tables t on t.object_id = i.object_id join sys.schemas s on s.schema_id = t.schema_id " +
					"where i.name is not null order by s.name, t.name, i.name";
			}
		}

		protected virtual string PrimaryKeysSql
		{
			get
			{
				// One row per key column, ordered by table and column position so LoadPrimaryKeys
				// can group consecutive rows; the single ? takes the dataspace name.
				return "select k.CONSTRAINT_NAME, k.TABLE_NAME, c.COLUMN_NAME, col.DATA_TYPE, col.CHARACTER_MAXIMUM_LENGTH " +
					"from INFORMATION_SCHEMA.TABLE_CONSTRAINTS k " +
					"join INFORMATION_SCHEMA.KEY_COLUMN_USAGE c on c.CONSTRAINT_NAME = k.CONSTRAINT_NAME and c.TABLE_SCHEMA = k.TABLE_SCHEMA " +
					"join INFORMATION_SCHEMA.COLUMNS col on col.TABLE_SCHEMA = c.TABLE_SCHEMA and col.TABLE_NAME = c.TABLE_NAME and col.COLUMN_NAME = c.COLUMN_NAME " +
					"where k.CONSTRAINT_TYPE = 'PRIMARY KEY' and k.TABLE_SCHEMA = ? order by k.TABLE_NAME, c.ORDINAL_POSITION";
			}
		}

		protected virtual string CustomIndexesSql
		{
			get
			{
				// Excludes primary keys and returns one row per index column in key order, for the
				// one schema given by the ? parameter.
				return "select t.name as TABLE_NAME, i.name as INDEX_NAME, i.is_unique as IS_UNIQUE, c.name as COLUMN_NAME " +
					"from sys.indexes i join sys.tables t on t.object_id = i.object_id join sys.schemas s on s.schema_id = t.schema_id " +
					"join sys.index_columns ic on ic.object_id = i.object_id and ic.index_id = i.index_id " +
					"join sys.columns c on c.object_id = ic.object_id and c.column_id = ic.column_id " +
					"where i.is_primary_key = 0 and i.name is not null and s.name = ? order by t.name, i.name, ic.key_ordinal";
			}
		}

		protected virtual string NonCatalogColumnsSql
		{
			get
			{
				// Finds columns of tables registered in BRIDEVEL_TABLE that have no
				// BRIDEVEL_COLUMN row, matching the dataspace against the column's schema; it
				// takes no parameter and covers all dataspaces.
				return "select col.TABLE_NAME, col.COLUMN_NAME, col.DATA_TYPE, col.CHARACTER_MAXIMUM_LENGTH, col.NUMERIC_PRECISION, col.NUMERIC_SCALE, col.IS_NULLABLE " +
					"from INFORMATION_SCHEMA.COLUMNS col where not exists (select 1 from BRIDEVEL_COLUMN bc " +
					"where bc.DATASPACE_NAME = col.TABLE_SCHEMA and bc.TABLE_NAME = col.TABLE_NAME and bc.COLUMN_NAME = col.COLUMN_NAME) " +
					"and exists (select 1 from BRIDEVEL_TABLE bt where bt.DATASPACE_NAME = col.TABLE_SCHEMA and bt.TABLE_NAME = col.TABLE_NAME)";
			}
		}

		public override DataTable LoadAllIndexes()
		{
			// The table is filled into a throwaway DataSet and then removed from it, because a
			// DataTable can belong to only one DataSet and callers may add it to their own.
			Query query = new Query(instance);
			try
			{
				query.Prepare(AllIndexesSql);
				DataSet ds = new DataSet();
				query.FillDataSet(ds, "INDEXES");
				DataTable table = (DataTable)ds.Tables["INDEXES"];
				ds.Tables.Remove(table);
				return table;
			}
			finally
			{
				// The query is disposed on both the normal and the throwing path.
				query.Dispose();
			}
		}

		public override List<PKIndexDefinition> LoadPrimaryKeys(string dataspaceName)
		{
			List<PKIndexDefinition> list = new List<PKIndexDefinition>();
			Query query = new Query(instance);
			try
			{
				query.Prepare(PrimaryKeysSql);
				// Parameters are positional: index 0 fills the single ? in PrimaryKeysSql.
				query.Parameters[0] = dataspaceName;
				query.Execute();
				PKIndexDefinition current = null;
				int n = 0;
				while (query.Read())
				{
					string name = query.ToString("CONSTRAINT_NAME");
					// A new definition starts whenever the constraint name changes between
					// consecutive rows, which relies on the query ordering to keep a key's columns
					// together. Rows (PK_A, ID1), (PK_A, ID2), (PK_B, X) give PK_A with {ID1, ID2}
					// and PK_B with {X}.
					if (current == null || current.ConstraintName != name)
					{
						current = new PKIndexDefinition();
						current.ConstraintName = name;
						current.TableName = query.ToString("TABLE_NAME");
						current.IsUnique = true;
						list.Add(current);
						n = 0;
					}
					// ColumnNames, ColumnTypes and ColumnLengths are indexed by n, the count of
					// filled slots; key columns beyond ColumnNames' length are skipped.
					if (n < current.ColumnNames.Length)
					{
						current.ColumnNames[n] = query.ToString("COLUMN_NAME");
						current.ColumnTypes[n] = query.ToString("DATA_TYPE");
						// Non-character columns report a null maximum length, stored as 0.
						current.ColumnLengths[n] = query.IsNull("CHARACTER_MAXIMUM_LENGTH") ? 0 : query.ToInt32("CHARACTER_MAXIMUM_LENGTH");
						n++;
					}
				}
			}
			finally
			{
				query.Dispose();
			}
			return list;
		}

		public override List<CustomIndexDefinition> LoadCustomIndexes(string datapaceName)
		{
			List<CustomIndexDefinition> list = new List<CustomIndexDefinition>();
			Query query = new Query(instance);
			try
			{
				query.Prepare(CustomIndexesSql);
				query.Parameters[0] = datapaceName;
				query.Execute();
				CustomIndexDefinition current = null;
				while (query.Read())
				{
					string name = query.ToString("INDEX_NAME");
					string table = query.ToString("TABLE_NAME");
					// Rows are grouped by both index name and table, so equally named indexes on
					// different tables stay apart.
					if (current == null || current.IndexName != name || current.TableName != table)
					{
						current = new CustomIndexDefinition();
						current.IndexName = name;
						current.TableName = table;
						// Uniqueness is read from the first row of each index; later rows repeat
						// the same value.
						current.IsUnique = query.ToBoolean("IS_UNIQUE");
						list.Add(current);
					}
					// ColumnNames is filled only up to its length, while ColumnsList collects
					// every column; with room for two names and an index on A, B, C, ColumnNames
					// holds A, B and ColumnsList holds A, B, C.
					if (current.ColumnsList.Count < current.ColumnNames.Length)
						current.ColumnNames[current.ColumnsList.Count] = query.ToString("COLUMN_NAME");
					current.ColumnsList.Add(query.ToString("COLUMN_NAME"));
				}
			}
			finally
			{
				query.Dispose();
			}
			return list;
		}

		public override List<NonCatalogColumnDefinition> LoadNonCatalogColumns()
		{
			List<NonCatalogColumnDefinition> list = new List<NonCatalogColumnDefinition>();
			Query query = new Query(instance);
			try
			{
				query.Prepare(NonCatalogColumnsSql);
				query.Execute();
				while (query.Read())
				{
					NonCatalogColumnDefinition c = new NonCatalogColumnDefinition();
					c.TableName = query.ToString("TABLE_NAME");
					c.ColumnName = query.ToString("COLUMN_NAME");
					// NativeToDataType falls back to Decimal for any type name it does not list.
					c.DataType = NativeToDataType(query.ToString("DATA_TYPE"));
					c.MaxLength = query.IsNull("CHARACTER_MAXIMUM_LENGTH") ? 0 : query.ToInt32("CHARACTER_MAXIMUM_LENGTH");
					c.NumericPrecision = query.IsNull("NUMERIC_PRECISION") ? 0 : query.ToInt32("NUMERIC_PRECISION");
					c.NumericScale = query.IsNull("NUMERIC_SCALE") ? 0 : query.ToInt32("NUMERIC_SCALE");
					// Accepts both NO and N, because the Oracle query aliases its Y/N NULLABLE
					// column as IS_NULLABLE.
					c.NotNull = query.ToString("IS_NULLABLE") == "NO" || query.ToString("IS_NULLABLE") == "N";
					list.Add(c);
				}
			}
			finally
			{
				query.Dispose();
			}
			return list;
		}

		/// <summary>The catalog type of a native column type name.</summary>
		protected static DataType NativeToDataType(string nativeType)
		{
			// Matched case-insensitively over both SQL Server and Oracle type names, since the
			// Oracle subclass inherits the readers. Names not listed, such as numeric, float or
			// number, map to Decimal; NVARCHAR2 gives Character.
			switch (nativeType.ToLowerInvariant())
			{
				case "nvarchar": case "varchar": case "nchar": case "char": case "varchar2": case "nvarchar2": return DataType.Character;
				case "ntext": case "text": case "nclob": case "clob": return DataType.Text;
				case "int": case "integer": return DataType.Integer;
				case "smallint": return DataType.Smallint;
				case "bigint": return DataType.Bigint;
				case "datetime": case "date": case "datetime2": case "timestamp": return DataType.Datetime;
				case "image": case "varbinary": case "blob": case "binary": return DataType.Binary;
				default: return DataType.Decimal;
			}
		}
	}

	/// <summary>
	/// Schema generator for Oracle: dataspaces are users (schemas), text is nvarchar2/nclob,
	/// numbers number(p,s); the rest of the DDL is shared with the SQL Server generator.
	/// </summary>
	class SchemaGeneratorForOracle : SchemaGeneratorForSqlServer
	{
		public SchemaGeneratorForOracle(string schemaName, string provider, string driver, string dataSource,
			string ownerUser, string ownerPassword, string adminUser, string adminPassword)
			: base(schemaName, provider, driver, dataSource, ownerUser, ownerPassword, adminUser, adminPassword)
		{
		}

		public SchemaGeneratorForOracle(Instance instance) : base(instance)
		{
		}

		/// <summary>
		/// Integer widths use number with enough digits: number(10) for Integer and Boolean,
		/// number(5) for Smallint, number(19) for Bigint. An unset decimal precision gives plain
		/// number, and Datetime, Date and Time all become date.
		/// </summary>
		protected override string ColumnType(ColumnDefinition c)
		{
			switch (c.DataType)
			{
				case DataType.Character:
				case DataType.Enumerated:
				case DataType.NVarchar:
					return "nvarchar2(" + (c.MaxLength > 0 ? c.MaxLength : 1) + ")";
				case DataType.Decimal:
					return c.NumericPrecision > 0 ? "number(" + c.NumericPrecision + "," + c.NumericScale + ")" : "number";
				case DataType.Boolean:
				case DataType.Integer:
					return "number(10)";
				case DataType.Smallint:
					return "number(5)";
				case DataType.Bigint:
					return "number(19)";
				case DataType.Datetime:
				case DataType.Date:
				case DataType.Time:
					return "date";
				case DataType.Text:
				case DataType.NText:
					return "nclob";
				case DataType.Binary:
					return "blob";
				default:
					throw new DataManagerException("InvalidDataType", c.DataType.ToString());
			}
		}

		protected override string Literal(object value)
		{
			// Oracle string literals drop the N prefix; booleans and numbers go through the base
			// rules, so true still gives 1.
			if (value is string)
				return "'" + ((string)value).Replace("'", "''") + "'";
			return base.Literal(value);
		}

		/// <summary>
		/// Creates the owner user over a connection registered as schemaName_ADMIN, closes it in
		/// the finally, then opens the owner connection under schemaName and makes it the current
		/// instance.
		/// </summary>
		public override void CreateEmptyDatabase()
		{
			// On Oracle the "database" is the owner's schema.
			Dbms.OpenDirect(schemaName + "_ADMIN", provider, driver, dataSource, adminUser, adminPassword);
			instance = Dbms.GetInstanceInfo(schemaName + "_ADMIN");
			try
			{
				Execute("create user " + ownerUser + " identified by " + ownerPassword);
				// With admin option lets the owner pass these privileges on, which CreateDataspace
				// needs when it creates users and grants them unlimited tablespace while connected
				// as the owner.
				Execute("grant connect, resource, create view, create user, drop user, unlimited tablespace to " + ownerUser + " with admin option");
			}
			finally
			{
				Dbms.Close(schemaName + "_ADMIN");
			}
			Dbms.OpenDirect(schemaName, provider, driver, dataSource, ownerUser, ownerPassword);
			instance = Dbms.GetInstanceInfo(schemaName);
		}

		public override void RenameDatabase(string newName, string newPassword)
		{
			// An Oracle schema cannot be renamed; only the password changes.
			if (newPassword != null && newPassword.Length > 0)
				ChangeUserPassword(ownerPassword, newPassword);
			// schemaName still changes, so later connections are registered under the new name.
			schemaName = newName;
		}

		public override void DropDatabase()
		{
			// Dropping the owner with cascade also drops every object it owns.
			Execute("drop user " + ownerUser + " cascade");
		}

		public override void ChangeUserPassword(string oldPassword, string newPassword)
		{
			// Oracle's replace clause checks the old password before setting the new one.
			Execute("alter user " + ownerUser + " identified by " + newPassword + " replace " + oldPassword);
			ownerPassword = newPassword;
		}

		public override void SetLockTimeout(string duration)
		{
			// ddl_lock_timeout is already in seconds, so duration passes through unchanged: "5"
			// gives 5.
			Execute("alter session set ddl_lock_timeout = " + Convert.ToInt32(duration));
		}

		public override void CreateDataspace(string dataspaceName)
		{
			// Each dataspace is its own Oracle user, created with the owner's password and given
			// unlimited tablespace so its tables can store rows.
			Execute("create user " + dataspaceName + " identified by " + ownerPassword);
			Execute("grant unlimited tablespace to " + dataspaceName);
		}

		public override void DropDataspace(string dataspaceName)
		{
			// Cascade drops the dataspace's tables and views along with the user.
			Execute("drop user " + dataspaceName + " cascade");
		}

		public override void AlterColumn(string tableName, ColumnDefinition columnDef)
		{
			// modify restates only the type; unlike the SQL Server form, the column's nullability
			// is left as it was.
			Execute("alter table " + tableName + " modify (" + columnDef.ColumnName + " " + ColumnType(columnDef) + ")");
		}

		public override void RenameColumn(string dataspaceName, string tableName, ColumnDefinition columnDefTemp, ColumnDefinition columnDef)
		{
			Execute("alter table " + dataspaceName + "." + tableName + " rename column " + columnDefTemp.ColumnName + " to " + columnDef.ColumnName);
		}

		public override void DropIndex(string tableName, string indexName)
		{
			// Oracle index names belong to a schema rather than to the table, so the dataspace
			// prefix of tableName is moved onto the index: X.T with IX_A gives drop index X.IX_A,
			// and an unqualified table gives drop index IX_A.
			int dot = tableName.IndexOf('.');
			Execute("drop index " + (dot > 0 ? tableName.Substring(0, dot + 1) : "") + indexName);
		}

		protected override string AllIndexesSql
		{
			get
			{
				// Uses the same column aliases as the SQL Server query; an index counts as primary
				// when a P constraint of the same owner has the index's name.
				return "select i.OWNER, i.TABLE_NAME, i.INDEX_NAME, case when i.UNIQUENESS = 'UNIQUE' then 1 else 0 end as IS_UNIQUE, " +
					"case when c.CONSTRAINT_NAME is null then 0 else 1 end as IS_PRIMARY from ALL_INDEXES i left join ALL_CONSTRAINTS c " +
					"on c.OWNER = i.OWNER and c.CONSTRAINT_NAME = i.INDEX_NAME and c.CONSTRAINT_TYPE = 'P' order by i.OWNER, i.TABLE_NAME, i.INDEX_NAME";
			}
		}

		protected override string PrimaryKeysSql
		{
			get
			{
				// CHAR_LENGTH is aliased to CHARACTER_MAXIMUM_LENGTH so LoadPrimaryKeys reads the
				// same column name on both platforms.
				return "select k.CONSTRAINT_NAME, k.TABLE_NAME, c.COLUMN_NAME, col.DATA_TYPE, col.CHAR_LENGTH as CHARACTER_MAXIMUM_LENGTH " +
					"from ALL_CONSTRAINTS k join ALL_CONS_COLUMNS c on c.OWNER = k.OWNER and c.CONSTRAINT_NAME = k.CONSTRAINT_NAME " +
					"join ALL_TAB_COLUMNS col on col.OWNER = c.OWNER and col.TABLE_NAME = c.TABLE_NAME and col.COLUMN_NAME = c.COLUMN_NAME " +
					"where k.CONSTRAINT_TYPE = 'P' and k.OWNER = ? order by k.TABLE_NAME, c.POSITION";
			}
		}

		protected override string CustomIndexesSql
		{
			get
			{
				// Primary-key indexes are excluded by matching their names against P constraints,
				// the same test as IS_PRIMARY above.
				return "select i.TABLE_NAME, i.INDEX_NAME, case when i.UNIQUENESS = 'UNIQUE' then 1 else 0 end as IS_UNIQUE, c.COLUMN_NAME " +
					"from ALL_INDEXES i join ALL_IND_COLUMNS c on c.INDEX_OWNER = i.OWNER and c.INDEX_NAME = i.INDEX_NAME " +
					"where i.OWNER = ? and not exists (select 1 from ALL_CONSTRAINTS k where k.OWNER = i.OWNER and k.CONSTRAINT_NAME = i.INDEX_NAME and k.CONSTRAINT_TYPE = 'P') " +
					"order by i.TABLE_NAME, i.INDEX_NAME, c.COLUMN_POSITION";
			}
		}

		protected override string NonCatalogColumnsSql
		{
			get
			{
				// The aliases bring the Oracle columns in line with INFORMATION_SCHEMA names, and
				// OWNER stands in for the dataspace.
				return "select col.TABLE_NAME, col.COLUMN_NAME, col.DATA_TYPE, col.CHAR_LENGTH as CHARACTER_MAXIMUM_LENGTH, col.DATA_PRECISION as NUMERIC_PRECISION, " +
					"col.DATA_SCALE as NUMERIC_SCALE, col.NULLABLE as IS_NULLABLE from ALL_TAB_COLUMNS col where not exists (select 1 from BRIDEVEL_COLUMN bc " +
					"where bc.DATASPACE_NAME = col.OWNER and bc.TABLE_NAME = col.TABLE_NAME and bc.COLUMN_NAME = col.COLUMN_NAME) " +
					"and exists (select 1 from BRIDEVEL_TABLE bt where bt.DATASPACE_NAME = col.OWNER and bt.TABLE_NAME = col.TABLE_NAME)";
			}
		}

		/// <summary>
		/// Oracle cannot change a column's type while it holds data: each converted column is added
		/// under a temporary name, filled from the old one, and the old one dropped and replaced.
		/// </summary>
		public override void CreateAndConvertTempTable(string dataspaceName, string tableName, ColumnDefinition[] columnDefs)
		{
			string table = dataspaceName + "." + tableName;
			foreach (ColumnDefinition c in columnDefs)
			{
				// The temporary column is built from c's type, length, precision, scale and column
				// number under the name TMP$ plus the original name, so AMOUNT becomes TMP$AMOUNT.
				ColumnDefinition temp = new ColumnDefinition("TMP$" + c.ColumnName, c.DataType, c.MaxLength, c.NumericPrecision, c.NumericScale, 0, c.ColumnNo, false);
				Execute("alter table " + table + " add " + ColumnClause(temp));
				// The copy has to run before the drop, or the column's values are lost.
				Execute("update " + table + " set " + temp.ColumnName + " = " + c.ColumnName);
				Execute("alter table " + table + " drop column " + c.ColumnName);
				// Renaming restores the original name; because Oracle appends added columns, the
				// converted column ends up last in the table's column order.
				RenameColumn(dataspaceName, tableName, temp, c);
			}
		}

		/// <summary>Converts the non-catalog columns of catalog tables to the Unicode types.</summary>
		public override void CreateAndConvertTempTable()
		{
			foreach (NonCatalogColumnDefinition c in LoadNonCatalogColumns())
			{
				// Only Character and Text columns are converted, each through the per-column
				// method above, so they take nvarchar2 or nclob.
				if (c.DataType != DataType.Character && c.DataType != DataType.Text)
					continue;
				// A name qualified as owner.table is split at the first dot, so DS.T gives owner
				// DS and table T; an unqualified name is taken as belonging to the owner user.
				int dot = c.TableName.IndexOf('.');
				string owner = dot > 0 ? c.TableName.Substring(0, dot) : ownerUser;
				string table = dot > 0 ? c.TableName.Substring(dot + 1) : c.TableName;
				CreateAndConvertTempTable(owner, table, new ColumnDefinition[] { c });
			}
		}
	}
}
