using System;

using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Class for program WBS.P
	/// </summary>
	public class Wbs : BusinessDocument 
	{
		/// <summary>
		/// Unlike the outbound documents, this one can only be created with an instance name.
		/// </summary>
		public Wbs(string databaseInstanceName) : base(databaseInstanceName) {}

		public override Type DataObjectType { get { return typeof(WbsDataDocument); } }
		public override Type ServicedComponentType { get { return typeof(WbsServicedComponent); } }

		#region Database functions

		/// <summary>
		/// Returns a dataset containing the information specified by the search criteria.
		/// </summary>
		/// <param name="columnNames">List of column names for the DataTable.</param>
		/// <param name="searchCondition">The search criteria used to identify the data to load.</param>
		/// <param name="sortColumns">List of column names to order by.</param>
		/// <returns>Reference to a DataSet that contains the information specified by the search criteria.</returns>
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{ 
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		/// <summary>
		/// Returns a dataset containing the information specified by the search criteria.
		/// </summary>
		/// <param name="columnNames">List of column names for the DataTable.</param>
		/// <param name="searchCondition">The search criteria used to identify the data to load.</param>
		/// <param name="sortColumns">List of column names to order by.</param>
		/// <param name="startRecord">A value identifying the first record to load. This value is always 1-based,
		/// even if the database's rows don't start at 1.</param>
		/// <param name="maxRecords">The maximum number of rows to return.</param>
		/// <returns>Reference to a DataSet that contains the information specified by the search criteria.</returns>
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{ 
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		/// <summary>
		/// Fills the DataSet with information for a new record.
		/// </summary>
		public virtual void Load()
		{ 
			InvokeLoad();
		}

		/// <summary>
		/// Fills the DataSet with information for the specified record.
		/// </summary>
		/// <param name="code">The code of the record to load.</param>
		/// <param name="projectID">The projectID of the record to load.</param>
		public virtual void Load(string code, string projectID)
		{ 
			// The key is the pair code and project ID, in the same order as the declared key
			// columns.
			InvokeLoad(code, projectID);
		}

		/// <summary>
		/// Loads a stream containing a serialized DataSet.
		/// </summary>
		/// <param name="stream">The stream used to load the information.</param>
		/// <param name="code">The code of the record to load.</param>
		/// <param name="projectID">The projectID of the record to load.</param>
		public virtual void Load(System.IO.Stream stream, string code, string projectID)
		{
			InvokeLoad(stream, code, projectID);
		}

		/// <summary>
		///  Fills the DataSet with information for all related records of the specified WBS code.
		/// </summary>
		/// <param name="code">The code of the record to load.</param>
		/// <param name="projectID">The projectID of the record to load.</param>
		public virtual void Find(string code, string projectID)
		{ 
			InvokeFind(code, projectID);
		}

		/// <summary>
		/// Checks for the existence of the code.
		/// </summary>
		/// <param name="code">The code of the record to load.</param>
		/// <param name="projectID">The projectID of the record to load.</param>
		public virtual bool Exists(string code, string projectID)
		{ 
			return InvokeExists(code, projectID);
		}

		/// <summary>
		/// Save the DataSet.
		/// </summary>
		public virtual void Save()
		{ 
			InvokeSave();
		}
		
		#endregion

		/// <summary>
		/// Creates the DataRows that should be added to the child table named WBS.
		/// </summary>
		/// <param name="code">Wbs code.</param>
		/// <param name="projectID">Project id.</param>
		/// <restrictions>
		/// The caller is responsible for assigning values to the child table's remaining columns.
		/// </restrictions>
		/// <returns>Reference to the newly created row.</returns>
		public DataRow NewWbsRow(string code, string projectID)
		{
			DataRow returnDataRow = (DataRow) Tables["WBS"].NewRow();
			returnDataRow["CODE"] = code;
			returnDataRow["PROJECT_ID"] = projectID;
			Tables["WBS"].Rows.Add(returnDataRow);
			return returnDataRow;
		}

		#region WbsServicedComponent class
		/// <summary>
		/// Provides the ServicedComponent behavior for queries/commands against the WbsDataDocument data document.
		/// </summary>
		public class WbsServicedComponent : ServicedDocument
		{
			public override Type DataObjectType{ get { return typeof(WbsDataDocument); } }
		
			public WbsServicedComponent() {}

		}
		#endregion

		#region WbsDataDocument
		/// <summary>
		/// Represents a DataDocument for Wbss
		/// </summary>
		public class WbsDataDocument : DataDocument
		{
			#region Constructor / Destructor
			/// <summary>
			/// Default constructor for a WbsDataDocument.
			/// </summary>
			public WbsDataDocument()
			{
				// WBS rows are keyed by CODE and PROJECT_ID together.
				TableDefinition parentTable = DeclareTable("VMFG", "WBS", "CODE", "PROJECT_ID");
				// DEF_DEPARTMENT_ID must refer to an existing DEPARTMENT.ID; if it does not,
				// DepartmentNotFound is reported.
				parentTable.AddRelatedTable(null, "VMFG", "DEPARTMENT", "DEF_DEPARTMENT_ID", "ID", new string[] {}).NotFoundErrorMessageName = "DepartmentNotFound";
			}
			#endregion

			#region Load
			protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
			{
				// Defaults and allowed values are set after every load, so new rows start with
				// BILLABLE B, STATUS U and TRANSFER_COSTS N.
				base.OnAfterLoad (dataSet, keyValues);

				// Assign default values in WBS
				DataColumn column;
				
				// Billable
				column = (DataColumn)dataSet.Tables["WBS"].Columns["BILLABLE"];
				column.DefaultValue = "B";
				column.RangeList = "B,N";

				// Status
				column = (DataColumn)dataSet.Tables["WBS"].Columns["STATUS"];
				column.DefaultValue = "U";
				column.RangeList = "U,F,R,X,C,N";

				// Transfer costs
				column = (DataColumn)dataSet.Tables["WBS"].Columns["TRANSFER_COSTS"];
				column.DefaultValue = "N";
				column.RangeList = "N,Y";				
			}
			#endregion

			#region Save
			protected override void OnSaveRow(string tableName, DataRow dataRow)
			{
				base.OnSaveRow(tableName, dataRow);

				// Deleted and unchanged rows skip validation.
				if (!dataRow.IsNewOrModified)
					return;

				switch (tableName)
				{
					case "WBS":
						FinalizeWbs(dataRow);
						break;
				}	
			}

			private void FinalizeWbs(DataRow dataRow)
			{
				// A default department is required on every new or changed WBS row.
				if (dataRow.IsNull("DEF_DEPARTMENT_ID"))
					throw new UserException(this, "Wbs_DefDeptIdReqd");
			}
			#endregion
		}
		#endregion
	}
}
