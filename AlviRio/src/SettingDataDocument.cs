/*
 * Serves single named settings as a one-table dataset, reading and writing each through
 * Dbms.GetSetting and Dbms.SetSetting under a database instance name. LoadSchema builds the empty
 * BRIDEVEL_SETTING table with NAME and SETTING string columns. Load fills it with at most one row.
 * Save walks the rows and turns each insert, rename, change or delete into setting writes. Both
 * directions treat an empty string as no setting.
 */
using System;
using System.IO;
using System.EnterpriseServices;
using System.ComponentModel;
using Bridevel;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace AlviRio
{
	/// <summary>
	/// Hidden from editor listings; its one member names SettingDataDocument as the type that does
	/// the data work behind this serviced component.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SettingServicedComponent : ServicedDocument
	{
		public override Type DataObjectType { get {return typeof(SettingDataDocument);} }
	}

	class SettingDataDocument : IDataDocument
	{
		/// <summary>
		/// Set by LoadSchema and Save from their argument; Save reads it back for each write, while
		/// Load passes its own argument straight through.
		/// </summary>
		private string databaseInstanceName;

		public SettingDataDocument()
		{}

		public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			throw new NotImplementedException();
		}
		
		/// <summary>
		/// Save checks for the dataset name BRIDEVEL_SETTING set here before it accepts a dataset;
		/// additionalRelatedColumns is not used.
		/// </summary>
		public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			DataSet dataSet = new DataSet();
			this.databaseInstanceName = databaseInstanceName;
			dataSet.DataSetName = "BRIDEVEL_SETTING";

			DataTable dataTable = new DataTable("BRIDEVEL_SETTING");
			dataTable.Columns.Add(new DataColumn("NAME", typeof(string)));
			dataTable.Columns.Add(new DataColumn("SETTING", typeof(string)));

			dataSet.Tables.Add(dataTable);
			return dataSet;
		}
		
		public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			DataSet dataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);
			DataTable table = (DataTable) dataSet.Tables["BRIDEVEL_SETTING"];

			// Only the first key value is read, as the setting name, so an empty keyValues array
			// throws IndexOutOfRangeException here. An empty name skips the lookup, and an empty
			// stored value adds no row, so a missing setting loads as an empty table.
			string name = DataRow.ConvertToString(keyValues[0]);
			string value = string.Empty;
			if(name.Length > 0)
			{
				value = Dbms.GetSetting(databaseInstanceName, name);
				if(value.Length > 0)
				{
					DataRow row = (DataRow) table.NewRow();
					row["NAME"] = name;
					row["SETTING"] = value;
					table.Rows.Add(row);
				}
			}
			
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
		
		public DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			throw new NotImplementedException();
		}
		
		public void Save(string databaseInstanceName, Stream stream, DataSet dataSet)
		{
			throw new NotImplementedException();
		}
		
		public DataSet Save(string databaseInstanceName, DataSet dataSet)
		{
			this.databaseInstanceName = databaseInstanceName;
			// Only a dataset named as LoadSchema names it is accepted; anything else raises a
			// general Exception before any setting is written.
			if(dataSet.DataSetName != "BRIDEVEL_SETTING")
				throw new Exception("Invalid dataset sent to Setting.Save()");

			foreach(DataRow row in dataSet.Tables["BRIDEVEL_SETTING"].Rows)
			{
				if(row.IsDeleted)
				{
					// A deleted row clears its setting by writing an empty value under the
					// original NAME, which Load then reports as absent.
					Dbms.SetSetting(this.databaseInstanceName, row.ToOrigString("NAME"), string.Empty);
				}
				else if(row.IsNew)
				{
					Dbms.SetSetting(this.databaseInstanceName, row.ToString("NAME"), row.ToString("SETTING"));
				}
				else if(row.IsModified)
				{
					// A renamed row moves the setting: NAME changed from A to B writes an empty
					// value to A and then the SETTING value to B; an unchanged name only rewrites
					// the value.
					string nameColumnOrigValue = row.ToOrigString("NAME");
					string nameColumnCurrValue = row.ToString("NAME");
					if(nameColumnOrigValue != nameColumnCurrValue)
						Dbms.SetSetting(this.databaseInstanceName, nameColumnOrigValue, string.Empty);
					Dbms.SetSetting(this.databaseInstanceName, nameColumnCurrValue, row.ToString("SETTING"));
				}
			}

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
	}
}
