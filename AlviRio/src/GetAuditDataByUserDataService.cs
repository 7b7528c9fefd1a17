namespace AlviRio
{
    using System;
    using System.Data;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    using Bridevel.Data;
    using Bridevel.BusinessLogic;
    using Bridevel.DataLogic;

    /// <summary>
    /// Declares the audit query as a seven-level hierarchy: instance, role, user, table, column,
    /// then one row per audit entry, each level keyed by the parent key plus one name.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GetAuditDataByUserDataService : DataService
    {
        public GetAuditDataByUserDataService()
        {
            TableDefinition tableDefinition0, tableDefinition1, tableDefinition2,
							tableDefinition3, tableDefinition4, tableDefinition5;

            #region GET_AUDIT_DATA

            tableDefinition0 = this.DeclareService("BRIDEVEL", "GET_AUDIT_DATA", new string[] { "ENTRY_NO" });
            tableDefinition0.AddColumn("ENTRY_NO", typeof(int));
            tableDefinition0.AddColumn("GET_AUDIT_DATA_BY_TABLE", typeof(bool));
			tableDefinition0.AddColumn("INSTANCE_FILTER", typeof(string));
			tableDefinition0.AddColumn("USER_ID", typeof(string));
			tableDefinition0.AddColumn("USER_PASSWORD", typeof(string));
			tableDefinition0.AddColumn("ROLE_NAME", typeof(string));
			tableDefinition0.AddColumn("DOMAIN_NAME", typeof(string));
			tableDefinition0.AddColumn("START_DATE", typeof(DateTime));
            tableDefinition0.AddColumn("END_DATE", typeof(DateTime));
			tableDefinition0.AddColumn("FILTER_TYPE", typeof(string));
            tableDefinition0.AddColumn("FILTER", typeof(string));
            tableDefinition0.AddColumn("ORDER_BY", typeof(string));
            tableDefinition0.AddColumn("ACTION", typeof(AuditAction));

            // Every child key repeats ENTRY_NO, so rows from several input requests can share
            // these tables without colliding.
            tableDefinition1 = tableDefinition0.AddChildTable("AUDIT_DATA_INSTANCE", new string[] { "ENTRY_NO", "INSTANCE_NAME" });
			tableDefinition1.AddColumn("ENTRY_NO", typeof(int));
			tableDefinition1.AddColumn("INSTANCE_NAME", typeof(string));

			tableDefinition2 = tableDefinition1.AddChildTable("AUDIT_DATA_ROLE", new string[] { "ENTRY_NO", "INSTANCE_NAME", "ROLE_NAME" });
			tableDefinition2.AddColumn("ENTRY_NO", typeof(int));
			tableDefinition2.AddColumn("INSTANCE_NAME", typeof(string));
			tableDefinition2.AddColumn("ROLE_NAME", typeof(string));

			tableDefinition3 = tableDefinition2.AddChildTable("AUDIT_DATA_USER", new string[] { "ENTRY_NO", "INSTANCE_NAME", "ROLE_NAME", "USER_ID" });
			tableDefinition3.AddColumn("ENTRY_NO", typeof(int));
			tableDefinition3.AddColumn("INSTANCE_NAME", typeof(string));
			tableDefinition3.AddColumn("ROLE_NAME", typeof(string));
			tableDefinition3.AddColumn("USER_ID", typeof(string));
			tableDefinition3.AddColumn("DOMAIN_NAME", typeof(string));

            // This level has no DOMAIN_NAME column, unlike the user level above it.
            tableDefinition4 = tableDefinition3.AddChildTable("AUDIT_DATA_TABLE", new string[] { "ENTRY_NO", "INSTANCE_NAME", "ROLE_NAME", "USER_ID", "TABLE_NAME" });
			tableDefinition4.AddColumn("ENTRY_NO", typeof(int));
			tableDefinition4.AddColumn("INSTANCE_NAME", typeof(string));
			tableDefinition4.AddColumn("USER_ID", typeof(string));
			tableDefinition4.AddColumn("ROLE_NAME", typeof(string));
			tableDefinition4.AddColumn("TABLE_NAME", typeof(string));

			tableDefinition5 = tableDefinition4.AddChildTable("AUDIT_DATA_COLUMN", new string[] { "ENTRY_NO", "INSTANCE_NAME", "ROLE_NAME", "USER_ID", "TABLE_NAME", "COLUMN_NAME" });
			tableDefinition5.AddColumn("ENTRY_NO", typeof(int));
			tableDefinition5.AddColumn("INSTANCE_NAME", typeof(string));
			tableDefinition5.AddColumn("ROLE_NAME", typeof(string));
			tableDefinition5.AddColumn("USER_ID", typeof(string));
			tableDefinition5.AddColumn("TABLE_NAME", typeof(string));
			tableDefinition5.AddColumn("COLUMN_NAME", typeof(string));

			TableDefinition tableDefinition6 = tableDefinition5.AddChildTable("AUDIT_DATA_ENTRY", new string[] { "ENTRY_NO", "INSTANCE_NAME", "ROLE_NAME", "USER_ID", "TABLE_NAME", "COLUMN_NAME", "AUDIT_RECORD_NO" });
			tableDefinition6.AddColumn("ENTRY_NO", typeof(int));
			tableDefinition6.AddColumn("INSTANCE_NAME", typeof(string));
			tableDefinition6.AddColumn("ROLE_NAME", typeof(string));
			tableDefinition6.AddColumn("USER_ID", typeof(string));
			tableDefinition6.AddColumn("TABLE_NAME", typeof(string));
			tableDefinition6.AddColumn("COLUMN_NAME", typeof(string));
			tableDefinition6.AddColumn("AUDIT_RECORD_NO", typeof(int));
			tableDefinition6.AddColumn("PRIMARY_KEY", typeof(string));
			tableDefinition6.AddColumn("CREATE_DATE", typeof(DateTime));
			tableDefinition6.AddColumn("ACTION", typeof(string));
			tableDefinition6.AddColumn("OLD_VALUE", typeof(string));
			tableDefinition6.AddColumn("NEW_VALUE", typeof(string));
			
			// Only GET_AUDIT_DATA is input; the six child tables are filled by GetAuditData during
			// execution.
			this.InputLevelCount = 1;

			#endregion!
        }

        protected override void OnBeforeExecute(Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

        protected override void OnExecuteRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
            base.OnExecuteRow(tableName, dataRow);

            // Child tables are filled only while the input row is being processed, never as rows
            // of their own.
            if (tableName == "GET_AUDIT_DATA")
            {
                this.GetAuditData(dataRow);
            }
        }

        protected override void OnAfterExecute(Bridevel.Data.DataSet dataSet)
        {
            base.OnAfterExecute(dataSet);
        }


		/// <summary>
		/// Runs the GetAuditData business service with the same filters, then splits each returned
		/// entry into the instance/role/user/table/column hierarchy, adding a group row only the
		/// first time its key combination appears.
		/// </summary>
		private void GetAuditData(Bridevel.Data.DataRow inputRow)
		{

			int entryNo					= inputRow.ToInt32("ENTRY_NO");
			string instanceFilter		= inputRow.ToString("INSTANCE_FILTER");
			string roleName				= inputRow.ToString("ROLE_NAME");
			string domainName			= inputRow.ToString("DOMAIN_NAME");
			string userId				= inputRow.ToString("USER_ID");
			string userPassword			= inputRow.ToString("USER_PASSWORD");
			DateTime startDate			= inputRow.ToDateTime("START_DATE");
			DateTime endDate			= inputRow.ToDateTime("END_DATE");
			string filterType			= inputRow.ToString("FILTER_TYPE");
			string filter				= inputRow.ToString("FILTER");
			string orderBy				= inputRow.ToString("ORDER_BY");
			AuditAction action			= (AuditAction)inputRow.ToInt32("ACTION");

			// Output tables are taken from the input row's own data set, so the results travel
			// back with the request.
			Bridevel.Data.DataTable instancesDataTable	= (Bridevel.Data.DataTable)inputRow.Table.DataSet.Tables["AUDIT_DATA_INSTANCE"];
			Bridevel.Data.DataTable rolesDataTable		= (Bridevel.Data.DataTable)inputRow.Table.DataSet.Tables["AUDIT_DATA_ROLE"];
			Bridevel.Data.DataTable usersDataTable		= (Bridevel.Data.DataTable)inputRow.Table.DataSet.Tables["AUDIT_DATA_USER"];
			Bridevel.Data.DataTable tablesDataTable		= (Bridevel.Data.DataTable)inputRow.Table.DataSet.Tables["AUDIT_DATA_TABLE"];
			Bridevel.Data.DataTable columnsDataTable		= (Bridevel.Data.DataTable)inputRow.Table.DataSet.Tables["AUDIT_DATA_COLUMN"];
			Bridevel.Data.DataTable dataDataTable		= (Bridevel.Data.DataTable)inputRow.Table.DataSet.Tables["AUDIT_DATA_ENTRY"];

			// Get audit trails.
			GetAuditData businessObject = new GetAuditData(this.databaseInstanceName);
			try
			{
				businessObject.Prepare();
				
				Bridevel.Data.DataRow inputRow1 = businessObject.NewInputRow(1);
				inputRow1["INSTANCE_FILTER"]	= instanceFilter;
				inputRow1["ROLE_NAME"]			= roleName;
				inputRow1["DOMAIN_NAME"]		= domainName;
				inputRow1["USER_ID"]			= userId;
				inputRow1["USER_PASSWORD"]		= userPassword;
				inputRow1["START_DATE"]			= startDate;
				inputRow1["END_DATE"]			= endDate;
				inputRow1["FILTER_TYPE"]		= filterType;
				inputRow1["FILTER"]				= filter;
				inputRow1["ORDER_BY"]			= orderBy;
				inputRow1["ACTION"]				= action;

				businessObject.Execute();

				System.Data.DataTable tblAuditTrails = businessObject.DataSet.Tables["AUDIT_DATA_ENTRY"];

				// ORDER_BY "ROLE" sorts by role then date; any other value, including empty, sorts
				// by user then date. The order of the returned entry rows follows this sort.
				System.Data.DataRow [] auditTrailRows = tblAuditTrails.Select("", (orderBy == "ROLE") ? "ROLE_NAME, CREATE_DATE" : "USER_ID, CREATE_DATE");
				foreach (Bridevel.Data.DataRow auditTrailRow in auditTrailRows)
				{
					#region BUSINESS_INSTANCE

					// A lookup before each insert keeps one group row per key; if it were dropped,
					// the second entry for the same instance would add a duplicate row and break
					// the table key.
					Bridevel.Data.DataRow curInstanceRow		= instancesDataTable.SelectRow("ENTRY_NO = " + entryNo.ToString() + " AND " + Bridevel.Data.DataTable.FormatExpression("INSTANCE_NAME = '{0}'", auditTrailRow.ToString("INSTANCE_NAME")));

					if(curInstanceRow == null)
						{
						curInstanceRow				= (Bridevel.Data.DataRow)instancesDataTable.NewRow();
						curInstanceRow["ENTRY_NO"]	= entryNo;
						curInstanceRow["INSTANCE_NAME"] = auditTrailRow["INSTANCE_NAME"];

						instancesDataTable.Rows.Add(curInstanceRow);
						}
						

					#endregion!

					#region ROLE

					// Roles are looked up within their instance, so the same role name under two
					// instances gives two role rows.
					Bridevel.Data.DataRow curRoleRow		= rolesDataTable.SelectRow("ENTRY_NO = " + entryNo.ToString() + " AND " + Bridevel.Data.DataTable.FormatExpression("INSTANCE_NAME = '{0}' AND ROLE_NAME = '{1}'", auditTrailRow.ToString("INSTANCE_NAME"), auditTrailRow.ToString("ROLE_NAME")));

					if(curRoleRow == null)
						{
						curRoleRow					= (Bridevel.Data.DataRow)rolesDataTable.NewRow();
						curRoleRow["ENTRY_NO"]		= entryNo;
						curRoleRow["INSTANCE_NAME"] = auditTrailRow.ToString("INSTANCE_NAME");
						curRoleRow["ROLE_NAME"]		= auditTrailRow.ToString("ROLE_NAME");

						rolesDataTable.Rows.Add(curRoleRow);
						}
						

					#endregion!

					#region USER

					// Domain is copied from the first entry seen for this user; it is not part of
					// the lookup, so later entries with another domain do not add a row.
					Bridevel.Data.DataRow curUserRow		= usersDataTable.SelectRow("ENTRY_NO = " + entryNo.ToString() + " AND " + Bridevel.Data.DataTable.FormatExpression("INSTANCE_NAME = '{0}' AND ROLE_NAME = '{1}' and USER_ID = '{2}'", auditTrailRow.ToString("INSTANCE_NAME"), auditTrailRow.ToString("ROLE_NAME"), auditTrailRow.ToString("USER_ID")));

					if(curUserRow == null)
						{
						curUserRow					= (Bridevel.Data.DataRow)usersDataTable.NewRow();
						curUserRow["ENTRY_NO"]		= entryNo;
						curUserRow["INSTANCE_NAME"] = auditTrailRow.ToString("INSTANCE_NAME");
						curUserRow["ROLE_NAME"]		= auditTrailRow.ToString("ROLE_NAME");
						curUserRow["DOMAIN_NAME"]	= auditTrailRow.ToString("DOMAIN_NAME");
						curUserRow["USER_ID"]		= auditTrailRow.ToString("USER_ID");

						usersDataTable.Rows.Add(curUserRow);
						}
						

					#endregion!

					#region TABLE

					Bridevel.Data.DataRow curTableRow		= tablesDataTable.SelectRow("ENTRY_NO = " + entryNo.ToString() + " AND " + Bridevel.Data.DataTable.FormatExpression("INSTANCE_NAME = '{0}' AND ROLE_NAME = '{1}' and USER_ID = '{2}' and TABLE_NAME = '{3}'", auditTrailRow.ToString("INSTANCE_NAME"), auditTrailRow.ToString("ROLE_NAME"), auditTrailRow.ToString("USER_ID"), auditTrailRow.ToString("TABLE_NAME")));

					if(curTableRow == null)
						{
						curTableRow					= (Bridevel.Data.DataRow)tablesDataTable.NewRow();
						curTableRow["ENTRY_NO"]		= entryNo;
						curTableRow["INSTANCE_NAME"] = auditTrailRow.ToString("INSTANCE_NAME");
						curTableRow["ROLE_NAME"]		= auditTrailRow.ToString("ROLE_NAME");
						curTableRow["USER_ID"]		= auditTrailRow.ToString("USER_ID");
						curTableRow["TABLE_NAME"]	= auditTrailRow.ToString("TABLE_NAME");

						tablesDataTable.Rows.Add(curTableRow);
						}
						

					#endregion!

					#region COLUMN

					Bridevel.Data.DataRow curColumnRow		= columnsDataTable.SelectRow("ENTRY_NO = " + entryNo.ToString() + " AND " + Bridevel.Data.DataTable.FormatExpression("INSTANCE_NAME = '{0}' AND ROLE_NAME = '{1}' and USER_ID = '{2}' and TABLE_NAME = '{3}' and COLUMN_NAME = '{4}'", auditTrailRow.ToString("INSTANCE_NAME"), auditTrailRow.ToString("ROLE_NAME"), auditTrailRow.ToString("USER_ID"), auditTrailRow.ToString("TABLE_NAME"), auditTrailRow.ToString("COLUMN_NAME")));

					if(curColumnRow == null)
						{
						curColumnRow					= (Bridevel.Data.DataRow)columnsDataTable.NewRow();
						curColumnRow["ENTRY_NO"]		= entryNo;
						curColumnRow["INSTANCE_NAME"]	= auditTrailRow.ToString("INSTANCE_NAME");
						curColumnRow["ROLE_NAME"]		= auditTrailRow.ToString("ROLE_NAME");
						curColumnRow["USER_ID"]			= auditTrailRow.ToString("USER_ID");
						curColumnRow["TABLE_NAME"]		= auditTrailRow.ToString("TABLE_NAME");
						curColumnRow["COLUMN_NAME"]		= auditTrailRow.ToString("COLUMN_NAME");

						columnsDataTable.Rows.Add(curColumnRow);
						}
						

					#endregion!

					#region DATA

					// Entry rows are always added, one per returned audit trail, with no duplicate
					// check; AUDIT_RECORD_NO completes the key.
					Bridevel.Data.DataRow curDataRow			= (Bridevel.Data.DataRow)dataDataTable.NewRow();

					curDataRow["ENTRY_NO"]				= entryNo;
					curDataRow["AUDIT_RECORD_NO"]		= auditTrailRow.ToString("AUDIT_RECORD_NO");
					curDataRow["INSTANCE_NAME"]			= auditTrailRow.ToString("INSTANCE_NAME");
					curDataRow["ROLE_NAME"]				= auditTrailRow.ToString("ROLE_NAME");
					curDataRow["USER_ID"]				= auditTrailRow.ToString("USER_ID");
					curDataRow["TABLE_NAME"]			= auditTrailRow.ToString("TABLE_NAME");
					curDataRow["COLUMN_NAME"]			= auditTrailRow.ToString("COLUMN_NAME");
					curDataRow["PRIMARY_KEY"]			= auditTrailRow.ToString("PRIMARY_KEY");
					// Date and record number are passed as strings and rely on conversion to the
					// DateTime and int column types on assignment.
					curDataRow["CREATE_DATE"]			= auditTrailRow.ToString("CREATE_DATE");
					curDataRow["ACTION"]				= auditTrailRow.ToString("ACTION");
					curDataRow["OLD_VALUE"]				= auditTrailRow.ToString("OLD_VALUE");
					curDataRow["NEW_VALUE"]				= auditTrailRow.ToString("NEW_VALUE");

					dataDataTable.Rows.Add(curDataRow);
					
					
					#endregion!

					}

			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				// The business object is disposed whether the query succeeds or throws.
				if (businessObject != null) businessObject.Dispose();
			}
		
		}
    }

}
