/*
 * Exposes the user-defined columns of a database instance as a three-level dataset of dataspaces,
 * tables and columns, and writes column changes back. LoadSchema builds the empty tables, keys and
 * relations. Load calls LoadSchema and then fills the three tables from the instance. Save walks
 * the pending row states of the column table and turns each row into one create, edit or delete
 * call on Dbms. Load and Save both end with AcceptChanges, so a returned dataset carries no
 * pending changes until the caller edits it and passes it back to Save.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace AlviRio
{
	/// <summary>
	/// Data side of the column catalog: callers get a keyed, related dataset from Load, change rows
	/// in its USER_COLUMN table, and hand the same dataset back to Save.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class UserColumnCatalogDataDocument : IDataDocument
	{
		public UserColumnCatalogDataDocument()
		{
		}

		public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			throw new NotImplementedException();
		}

		#region IDataDocument Members

		/// <summary>
		/// Builds the empty catalog shape without touching the database, so Load can reuse it
		/// before filling. The dataset name set here is the marker Save checks. The three tables
		/// are keyed by growing prefixes of the same name columns.
		/// </summary>
		public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			this.databaseInstanceName = databaseInstanceName;

			DataSet dataSet = new DataSet();
			dataSet.DataSetName = "USER_COLUMN_CATALOG";

			DataTable dataSpaceTable = new DataTable("USER_COLUMN_CATALOG");
			dataSpaceTable.Columns.Add(new DataColumn("DATASPACE_NAME", DataType.String));
			dataSpaceTable.Columns.Add(new DataColumn("SCHEMA_VERSION", DataType.String));
			dataSpaceTable.Columns.Add(new DataColumn("DOCUMENTATION", DataType.String));
			dataSet.Tables.Add(dataSpaceTable);

			DataTable tableTable = new DataTable("TABLE");
			tableTable.Columns.Add(new DataColumn("DATASPACE_NAME", DataType.String));
			tableTable.Columns.Add(new DataColumn("TABLE_NAME", DataType.String));
			tableTable.Columns.Add(new DataColumn("DOCUMENTATION", DataType.String));
			dataSet.Tables.Add(tableTable);

			DataTable userColumnTable = new DataTable("USER_COLUMN");
			userColumnTable.Columns.Add(new DataColumn("DATASPACE_NAME", DataType.String));
			userColumnTable.Columns.Add(new DataColumn("TABLE_NAME", DataType.String));
			userColumnTable.Columns.Add(new DataColumn("COLUMN_NAME", DataType.String));
			userColumnTable.Columns.Add(new DataColumn("DOMAIN_NAME", DataType.String));
			userColumnTable.Columns.Add(new DataColumn("ENUM_NAME", DataType.String));
			userColumnTable.Columns.Add(new DataColumn("DATA_TYPE", DataType.String));
			userColumnTable.Columns.Add(new DataColumn("MAX_LENGTH", DataType.Int32));
			userColumnTable.Columns.Add(new DataColumn("NUMERIC_PREC", DataType.Int32));
			userColumnTable.Columns.Add(new DataColumn("NUMERIC_SCALE", DataType.Int32));
			userColumnTable.Columns.Add(new DataColumn("RANGE_LOW", DataType.String));
			userColumnTable.Columns.Add(new DataColumn("RANGE_HIGH", DataType.String));
			userColumnTable.Columns.Add(new DataColumn("RANGE_LIST", DataType.String));
			userColumnTable.Columns.Add(new DataColumn("DEFAULT_VALUE", DataType.String));
			userColumnTable.Columns.Add(new DataColumn("DOCUMENTATION", DataType.String));
			dataSet.Tables.Add(userColumnTable);

			// Setting primary keys makes each table reject a duplicate key, such as a second
			// USER_COLUMN row for the same dataspace, table and column.
			dataSpaceTable.PrimaryKey = new System.Data.DataColumn[] { dataSpaceTable.Columns["DATASPACE_NAME"] };
			tableTable.PrimaryKey = new System.Data.DataColumn[] { tableTable.Columns["DATASPACE_NAME"], tableTable.Columns["TABLE_NAME"] };
			userColumnTable.PrimaryKey = new System.Data.DataColumn[] { userColumnTable.Columns["DATASPACE_NAME"], userColumnTable.Columns["TABLE_NAME"], userColumnTable.Columns["COLUMN_NAME"] };

			// The relations chain the tables: a USER_COLUMN row keyed (DS1, ORDERS, NOTE) is a
			// child of the TABLE row (DS1, ORDERS), which is a child of the USER_COLUMN_CATALOG
			// row DS1.
			dataSet.Relations.Add("TABLE", new System.Data.DataColumn[] { dataSpaceTable.Columns["DATASPACE_NAME"] }, new System.Data.DataColumn[] { tableTable.Columns["DATASPACE_NAME"] });
			dataSet.Relations.Add("USER_COLUMN", new System.Data.DataColumn[] { tableTable.Columns["DATASPACE_NAME"], tableTable.Columns["TABLE_NAME"] }, new System.Data.DataColumn[] { userColumnTable.Columns["DATASPACE_NAME"], userColumnTable.Columns["TABLE_NAME"] });

			return dataSet;
		}

		/// <summary>
		/// Ignores keyValues, so the whole catalog is returned. One Query object is prepared and
		/// filled three times in turn.
		/// </summary>
		public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			DataSet dataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);

			Query query = Dbms.Query(databaseInstanceName);
			// Parent tables are filled before USER_COLUMN, so the parent rows of each relation are
			// already present when the child rows arrive.
			query.Prepare("BRIDEVEL_DATASPACE");
			query.FillDataSet(dataSet, "USER_COLUMN_CATALOG");
			query.Prepare("BRIDEVEL_TABLE");
			query.FillDataSet(dataSet, "TABLE");
			// Only columns numbered 1000 or higher are read, sorted by dataspace, table and column
			// name.
			query.Prepare("select DATASPACE_NAME, TABLE_NAME, COLUMN_NAME, COLUMN_NO, PRIMARY_KEY, DOMAIN_NAME, ENUM_NAME, " +
				" DATA_TYPE, MAX_LENGTH, NUMERIC_PREC, NUMERIC_SCALE, RANGE_LOW, RANGE_HIGH, DEFAULT_VALUE, " +
				" RANGE_LIST, NOT_NULL, DOCUMENTATION " +
				"from BRIDEVEL.COLUMN as C " +
				"where C.COLUMN_NO >= 1000 " +
				"order by DATASPACE_NAME, TABLE_NAME, COLUMN_NAME");
			query.FillDataSet(dataSet, "USER_COLUMN");

			// Marks the freshly loaded rows as unchanged, so Save later sees only the caller's
			// additions, edits and deletions.
			dataSet.AcceptChanges();
			return dataSet;
		}

		public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
		{
			throw new NotImplementedException();
		}

		public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			throw new NotImplementedException();
		}

		public bool Exists(string databaseInstanceName, params object[] keyValues)
		{
			throw new NotImplementedException();
		}

		public DataSet Load(System.IO.Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			throw new NotImplementedException();
		}

		public void Save(string databaseInstanceName, System.IO.Stream stream, DataSet dataSet)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Applies pending changes in the USER_COLUMN table only; edits to dataspace or table rows
		/// are not sent. If a Dbms call throws, the loop stops before AcceptChanges, so every row
		/// keeps its pending state, including rows already written.
		/// </summary>
		public DataSet Save(string databaseInstanceName, DataSet dataSet)
		{
			this.databaseInstanceName = databaseInstanceName;

			// The dataset name set by LoadSchema is the only check that the dataset has the
			// catalog's shape.
			if (dataSet.DataSetName != "USER_COLUMN_CATALOG") throw new Exception("Invalid dataset sent to UserColumnCatalog.Save()");

			System.Data.DataTable dataTable = dataSet.Tables["USER_COLUMN"];
			foreach (DataRow dataRow in dataTable.Rows)
			{
				// A deleted row is identified through the original-value accessors, because its
				// current values are gone. A row whose key was edited before it was deleted is
				// still deleted under the key it was loaded with.
				if (dataRow.IsDeleted)
				{
					string dataSpaceName = (string)dataRow.ToOrigString("DATASPACE_NAME");
					string tableName = (string)dataRow.ToOrigString("TABLE_NAME");
					string columnName = (string)dataRow.ToOrigString("COLUMN_NAME");
					Dbms.DeleteUserColumn(databaseInstanceName, dataSpaceName, tableName, columnName);
				}
				else if (dataRow.IsNew)
				{
					// A new row passes every column, including data type, length, precision and
					// scale, to CreateUserColumn.
					string dataSpaceName = (string)dataRow.ToString("DATASPACE_NAME");
					string tableName = (string)dataRow.ToString("TABLE_NAME");
					string columnName = (string)dataRow.ToString("COLUMN_NAME");
					string dataType = (string)dataRow.ToString("DATA_TYPE");
					int maxLength = (int)dataRow.ToInt32("MAX_LENGTH");
					int numericPrec = (int)dataRow.ToInt32("NUMERIC_PREC");
					int numericScale = (int)dataRow.ToInt32("NUMERIC_SCALE");
					string rangeLow = (string)dataRow.ToString("RANGE_LOW");
					string rangeHigh = (string)dataRow.ToString("RANGE_HIGH");
					string rangeList = (string)dataRow.ToString("RANGE_LIST");
					string defaultValue = (string)dataRow.ToString("DEFAULT_VALUE");
					string documentation = (string)dataRow.ToString("DOCUMENTATION");
					Dbms.CreateUserColumn(databaseInstanceName, dataSpaceName, tableName, columnName, dataType, maxLength, numericPrec, numericScale, rangeLow, rangeHigh, rangeList, defaultValue, documentation);
				}
				else if (dataRow.IsModified)
				{
					// An edited row can change only the range, list, default and documentation
					// values; new data type, length, precision or scale values are not passed on.
					// The three name columns come from current values, so the column is located by
					// its edited names.
					string dataSpaceName = (string)dataRow.ToString("DATASPACE_NAME");
					string tableName = (string)dataRow.ToString("TABLE_NAME");
					string columnName = (string)dataRow.ToString("COLUMN_NAME");
					string rangeLow = (string)dataRow.ToString("RANGE_LOW");
					string rangeHigh = (string)dataRow.ToString("RANGE_HIGH");
					string rangeList = (string)dataRow.ToString("RANGE_LIST");
					string defaultValue = (string)dataRow.ToString("DEFAULT_VALUE");
					string documentation = (string)dataRow.ToString("DOCUMENTATION");
					Dbms.EditUserColumn(databaseInstanceName, dataSpaceName, tableName, columnName, rangeLow, rangeHigh, rangeList, defaultValue, documentation);
				}
			}

			// Clears row states only after every call has succeeded, so deleted rows leave the
			// table and a repeated Save sends nothing.
			dataSet.AcceptChanges();
			return dataSet;
		}

		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			return new object[0];
		}

		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
		{
			return null;
		}

		public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity)
		{
			throw new NotImplementedException();
		}

		public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, string workflowData, bool active)
		{
			throw new NotImplementedException();
		}

		public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes)
		{
			throw new NotImplementedException();
		}

		#endregion IDataDocument Members

		private string databaseInstanceName;
	}
}
