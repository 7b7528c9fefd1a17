/*
 * Defines a business service, a serviced component and a data service that return audit entries
 * grouped into four levels: instance, table, column, then the entries themselves. Both the
 * business service and the serviced component name GetAuditDataByTableDataService as their data
 * object type, and its constructor declares the GET_AUDIT_DATA input table and its chain of child
 * result tables. A caller prepares the service, adds input rows with NewInputRow, fills their
 * filter columns and executes, in the order GetAuditData itself follows for its nested call. For
 * each GET_AUDIT_DATA row, OnExecuteRow calls GetAuditData, which runs a nested GetAuditData
 * service with the same filters and copies its flat AUDIT_DATA_ENTRY rows into the grouped tables,
 * creating each parent row only once.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace AlviRio
{
	/// <summary>
	/// Gets the audit data by table name for the specified table name and date range and filters.
	/// </summary>
	[Serializable]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class GetAuditDataByTable : BusinessService
	{
		public GetAuditDataByTable()
		{
		}

		/// <summary>
		/// Passes the database instance name to the base class.
		/// </summary>
		public GetAuditDataByTable(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		/// <summary>
		/// Tells the base class which data service declares the tables that NewInputRow and the
		/// result sets use.
		/// </summary>
		public override Type DataObjectType
		{
			get { return typeof(GetAuditDataByTableDataService); }
		}
		
		public override System.Type ServicedComponentType
		{
			get { return typeof(GetAuditDataByTableServicedComponent); }
		}
		
		/// <summary>
		/// Delegates to the base InvokePrepare.
		/// </summary>
		public virtual void Prepare()
		{
			InvokePrepare();
		}

		/// <summary>
		/// Delegates to the base InvokeExecute.
		/// </summary>
		public virtual void Execute()
		{
			InvokeExecute();
		}
		
		/// <summary>
		/// Creates a GET_AUDIT_DATA row with its ENTRY_NO set and adds it to the table before
		/// returning it, so filter values the caller sets afterwards are already part of the input.
		/// </summary>
		public virtual DataRow NewInputRow(int entryNo)
		{
			DataRow inputRow = (DataRow)Tables["GET_AUDIT_DATA"].NewRow();
			inputRow["ENTRY_NO"] = entryNo;
			Tables["GET_AUDIT_DATA"].Rows.Add(inputRow);
			return inputRow;
		}
	}

	/// <summary>
	/// Summary description for GetAuditDataByTableServicedComponent.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class GetAuditDataByTableServicedComponent : ServicedService
	{
		/// <summary>
		/// Names the same data service as the business service, so both sides work with the same
		/// table declarations.
		/// </summary>
		public override Type DataObjectType
		{
			get { return typeof(GetAuditDataByTableDataService); }
		}
		
		public GetAuditDataByTableServicedComponent()
		{
		}
	}

	/// <summary>
	/// Summary description for GetAuditDataByTableDataService.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class GetAuditDataByTableDataService : DataService
	{
		/// <summary>
		/// Declares the GET_AUDIT_DATA input table, four nested result tables and a single input
		/// level.
		/// </summary>
		public GetAuditDataByTableDataService()
		{
			// Declare input parameters...
			TableDefinition tableDefinition = 
			DeclareService("BRIDEVEL", "GET_AUDIT_DATA", "ENTRY_NO");
			tableDefinition.AddColumn("ENTRY_NO", typeof(int));
			tableDefinition.AddColumn("GET_AUDIT_DATA_BY_TABLE", typeof(bool));
			tableDefinition.AddColumn("INSTANCE_FILTER", typeof(string));
			tableDefinition.AddColumn("USER_ID", typeof(string));
			tableDefinition.AddColumn("USER_PASSWORD", typeof(string));
			tableDefinition.AddColumn("ROLE_NAME", typeof(string));
			tableDefinition.AddColumn("DOMAIN_NAME", typeof(string));
			tableDefinition.AddColumn("START_DATE", typeof(DateTime));
			tableDefinition.AddColumn("END_DATE", typeof(DateTime));
			tableDefinition.AddColumn("FILTER_TYPE", typeof(string));
			tableDefinition.AddColumn("FILTER", typeof(string));
			tableDefinition.AddColumn("ORDER_BY", typeof(string));
			// Input ACTION is typed as AuditAction, while the ACTION column of AUDIT_DATA_ENTRY
			// below holds a string.
			tableDefinition.AddColumn("ACTION", typeof(AuditAction));
		
			// Declare result sets...
			TableDefinition instanceTableDefinition = tableDefinition.AddChildTable("AUDIT_DATA_INSTANCE", "ENTRY_NO", "INSTANCE_NAME");
			// Each child table is named with its parent's columns plus one more: INSTANCE_NAME
			// here, then TABLE_NAME, COLUMN_NAME and finally AUDIT_RECORD_NO.
			instanceTableDefinition.AddColumn("ENTRY_NO", typeof(int));
			instanceTableDefinition.AddColumn("INSTANCE_NAME", typeof(string));

			TableDefinition tableTableDefinition = instanceTableDefinition.AddChildTable("AUDIT_DATA_TABLE", "ENTRY_NO", "INSTANCE_NAME", "TABLE_NAME");
			tableTableDefinition.AddColumn("ENTRY_NO", typeof(int));
			tableTableDefinition.AddColumn("INSTANCE_NAME", typeof(string));
			tableTableDefinition.AddColumn("TABLE_NAME", typeof(string));

			TableDefinition columnTableDefinition = tableTableDefinition.AddChildTable("AUDIT_DATA_COLUMN", "ENTRY_NO", "INSTANCE_NAME", "TABLE_NAME", "COLUMN_NAME");
			columnTableDefinition.AddColumn("ENTRY_NO", typeof(int));
			columnTableDefinition.AddColumn("INSTANCE_NAME", typeof(string));
			columnTableDefinition.AddColumn("TABLE_NAME", typeof(string));
			columnTableDefinition.AddColumn("COLUMN_NAME", typeof(string));
			
			// The bottom level holds one row per audit entry, carrying the grouping columns again
			// plus the entry's details.
			TableDefinition auditDataEntry = columnTableDefinition.AddChildTable("AUDIT_DATA_ENTRY", "ENTRY_NO", "INSTANCE_NAME", "TABLE_NAME", "COLUMN_NAME", "AUDIT_RECORD_NO");
			auditDataEntry.AddColumn("ENTRY_NO", typeof(int));
			auditDataEntry.AddColumn("INSTANCE_NAME", typeof(string));
			auditDataEntry.AddColumn("ROLE_NAME", typeof(string));
			auditDataEntry.AddColumn("USER_ID", typeof(string));
			auditDataEntry.AddColumn("TABLE_NAME", typeof(string));
			auditDataEntry.AddColumn("COLUMN_NAME", typeof(string));
			auditDataEntry.AddColumn("AUDIT_RECORD_NO", typeof(int));
			auditDataEntry.AddColumn("PRIMARY_KEY", typeof(string));
			auditDataEntry.AddColumn("CREATE_DATE", typeof(DateTime));
			auditDataEntry.AddColumn("ACTION", typeof(string));
			auditDataEntry.AddColumn("OLD_VALUE", typeof(string));
			auditDataEntry.AddColumn("NEW_VALUE", typeof(string));
			
			// Inform service object of the number of input parameter levels...
			InputLevelCount = 1;
		}
		
		/// <summary>
		/// Adds nothing to the base behaviour.
		/// </summary>
		protected override void OnBeforeExecute(DataSet dataSet)
		{
			base.OnBeforeExecute(dataSet);
		}

		/// <summary>
		/// The base handling runs first. Only GET_AUDIT_DATA rows start a lookup; rows of the
		/// result tables need no work here.
		/// </summary>
		protected override void OnExecuteRow(string tableName, DataRow dataRow)
		{
			base.OnExecuteRow(tableName, dataRow);

			if (tableName == "GET_AUDIT_DATA")
			{
				GetAuditData(dataRow);
			}
		}

		/// <summary>
		/// Adds nothing to the base behaviour.
		/// </summary>
		protected override void OnAfterExecute(DataSet dataSet)
		{
			base.OnAfterExecute(dataSet);
		}

		private void GetAuditData(DataRow inputRow)
		{
			// Get input row parameters...
			int entryNo = inputRow.ToInt32("ENTRY_NO");
			string instanceFilter = inputRow.ToString("INSTANCE_FILTER");
			string roleName = inputRow.ToString("ROLE_NAME");
			string domainName = inputRow.ToString("DOMAIN_NAME");
			string userId = inputRow.ToString("USER_ID");
			string userPassword = inputRow.ToString("USER_PASSWORD");
			DateTime startDate = inputRow.ToDateTime("START_DATE");
			DateTime endDate = inputRow.ToDateTime("END_DATE");
			string filterType = inputRow.ToString("FILTER_TYPE");
			string filter = inputRow.ToString("FILTER");
			string orderBy = inputRow.ToString("ORDER_BY");
			// ACTION is read as an integer and cast, so the stored value must convert to an int.
			AuditAction action = (AuditAction)inputRow.ToInt32("ACTION");

			// Get result set...
			DataTable instanceDataTable = (DataTable)((DataRow)inputRow).Table.DataSet.Tables["AUDIT_DATA_INSTANCE"];
			// The result tables come from the input row's own DataSet, so the grouped rows are
			// returned alongside the input.
			DataTable tableDataTable = (DataTable)((DataRow)inputRow).Table.DataSet.Tables["AUDIT_DATA_TABLE"];
			DataTable columnDataTable = (DataTable)((DataRow)inputRow).Table.DataSet.Tables["AUDIT_DATA_COLUMN"];
			DataTable auditDataEntry = (DataTable)((DataRow)inputRow).Table.DataSet.Tables["AUDIT_DATA_ENTRY"];
			
			// The nested service uses this data service's databaseInstanceName.
			GetAuditData getAuditData = new GetAuditData(databaseInstanceName);
			try
			{
				getAuditData.Prepare();
				
				// The nested query gets one input row with entry number 1; the outer entryNo is
				// written onto every result row below instead.
				DataRow inputRow1 = getAuditData.NewInputRow(1);
				inputRow1["INSTANCE_FILTER"] = instanceFilter;
				inputRow1["ROLE_NAME"] = roleName;
				inputRow1["DOMAIN_NAME"] = domainName;
				inputRow1["USER_ID"] = userId;
				inputRow1["USER_PASSWORD"] = userPassword;
				inputRow1["START_DATE"] = startDate;
				inputRow1["END_DATE"] = endDate;
				inputRow1["FILTER_TYPE"] = filterType;
				inputRow1["FILTER"] = filter;
				inputRow1["ORDER_BY"] = orderBy;
				inputRow1["ACTION"] = action;
				
				getAuditData.Execute();

				// Walks the nested service's flat AUDIT_DATA_ENTRY rows and spreads each one over
				// the four result levels.
				foreach (DataRow row in getAuditData.DataSet.Tables["AUDIT_DATA_ENTRY"].Select("", ""))
				{
					// Looks for an existing instance row for this entry before creating one. For
					// source rows (A,T1,C1), (A,T1,C2) and (A,T2,C1), this yields one instance
					// row, two table rows, three column rows and three entry rows.
					DataRow instanceRow = instanceDataTable.SelectRow(
						DataTable.FormatExpression("ENTRY_NO = {0} and INSTANCE_NAME = '{1}'", entryNo, row["INSTANCE_NAME"]));
					if (instanceRow == null)
					{
						instanceRow = (DataRow)instanceDataTable.NewRow();
						instanceRow["ENTRY_NO"] = entryNo;
						instanceRow["INSTANCE_NAME"] = row["INSTANCE_NAME"];
						instanceDataTable.Rows.Add(instanceRow);
					}

					// Same find-or-create step one level down, matched on instance and table name.
					DataRow tableRow = tableDataTable.SelectRow(
						DataTable.FormatExpression("ENTRY_NO = {0} and INSTANCE_NAME = '{1}' and TABLE_NAME = '{2}'", entryNo, row["INSTANCE_NAME"], row["TABLE_NAME"]));
					if (tableRow == null)
					{
						tableRow = (DataRow)tableDataTable.NewRow();
						tableRow["ENTRY_NO"] = entryNo;
						tableRow["INSTANCE_NAME"] = row["INSTANCE_NAME"];
						tableRow["TABLE_NAME"] = row["TABLE_NAME"];
						tableDataTable.Rows.Add(tableRow);
					}

					// Find-or-create at column level, matched on all three names.
					DataRow columnRow = columnDataTable.SelectRow(
						DataTable.FormatExpression("ENTRY_NO = {0} and INSTANCE_NAME = '{1}' and TABLE_NAME = '{2}' and COLUMN_NAME = '{3}'", entryNo, row["INSTANCE_NAME"], row["TABLE_NAME"], row["COLUMN_NAME"]));
					if (columnRow == null)
					{
						columnRow = (DataRow)columnDataTable.NewRow();
						columnRow["ENTRY_NO"] = entryNo;
						columnRow["INSTANCE_NAME"] = row["INSTANCE_NAME"];
						columnRow["TABLE_NAME"] = row["TABLE_NAME"];
						columnRow["COLUMN_NAME"] = row["COLUMN_NAME"];
						columnDataTable.Rows.Add(columnRow);
					}

					// Entry rows are never looked up: each source row adds exactly one, even when
					// its values repeat.
					DataRow auditDataEntryRow = (DataRow)auditDataEntry.NewRow();
					auditDataEntryRow["ENTRY_NO"] = entryNo;
					auditDataEntryRow["AUDIT_RECORD_NO"] = row["AUDIT_RECORD_NO"];
					auditDataEntryRow["INSTANCE_NAME"] = row["INSTANCE_NAME"];
					auditDataEntryRow["ROLE_NAME"] = row["ROLE_NAME"];
					auditDataEntryRow["USER_ID"] = row["USER_ID"];
					auditDataEntryRow["TABLE_NAME"] = row["TABLE_NAME"];
					auditDataEntryRow["COLUMN_NAME"] = row["COLUMN_NAME"];
					auditDataEntryRow["CREATE_DATE"] = row["CREATE_DATE"];
					auditDataEntryRow["PRIMARY_KEY"] = row["PRIMARY_KEY"];
					auditDataEntryRow["ACTION"] = row["ACTION"];
					auditDataEntryRow["OLD_VALUE"] = row["OLD_VALUE"];
					auditDataEntryRow["NEW_VALUE"] = row["NEW_VALUE"];
					auditDataEntry.Rows.Add(auditDataEntryRow);
				}
			}
			catch (Exception exception)
			{
				throw exception;
			}
			finally
			{
				// Disposes the nested service whether the copy succeeds or throws.
				if (getAuditData != null)
					getAuditData.Dispose();
			}
		}
	}
}
