/*
 * Defines a data service that answers a GET_AUDIT_DATA request by running the GetAuditData
 * business object and reshaping its flat list of audit entries into a six-level tree of tables
 * nested under the input row: instance, role, user, table, column and entry. The constructor
 * declares the schema, and the framework then calls OnExecuteRow for each row; only GET_AUDIT_DATA
 * rows reach GetAuditData. That method forwards the input filters and sorts the returned entries.
 * For each entry it finds or creates one row per level before adding the entry row, so entries
 * that agree on their path share parent rows.
 */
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
    /// Marked EditorBrowsable Never, so code editors hide this class from completion lists.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GetAuditDataByUserDataService : DataService
    {
        /// <summary>
        /// Builds the request schema, where each child table's key is its parent's key plus one
        /// more column, so a row at any level is identified by its request's ENTRY_NO and the whole
        /// path of names above it.
        /// </summary>
        public GetAuditDataByUserDataService()
        {
            TableDefinition inputTableDefinition, instanceTableDefinition, roleTableDefinition,
							userTableDefinition, tableTableDefinition, columnTableDefinition;

            #region GET_AUDIT_DATA

            // ENTRY_NO is the input key, and GetAuditData copies it into every output row it
            // creates, so results from different input rows stay apart in the shared child tables.
            inputTableDefinition = this.DeclareService("BRIDEVEL", "GET_AUDIT_DATA", new string[] { "ENTRY_NO" });
            inputTableDefinition.AddColumn("ENTRY_NO", typeof(int));
            inputTableDefinition.AddColumn("GET_AUDIT_DATA_BY_TABLE", typeof(bool));
			inputTableDefinition.AddColumn("INSTANCE_FILTER", typeof(string));
			inputTableDefinition.AddColumn("USER_ID", typeof(string));
			inputTableDefinition.AddColumn("USER_PASSWORD", typeof(string));
			inputTableDefinition.AddColumn("ROLE_NAME", typeof(string));
			inputTableDefinition.AddColumn("DOMAIN_NAME", typeof(string));
			inputTableDefinition.AddColumn("START_DATE", typeof(DateTime));
            inputTableDefinition.AddColumn("END_DATE", typeof(DateTime));
			inputTableDefinition.AddColumn("FILTER_TYPE", typeof(string));
            inputTableDefinition.AddColumn("FILTER", typeof(string));
            inputTableDefinition.AddColumn("ORDER_BY", typeof(string));
            // ACTION is declared as AuditAction, but GetAuditData reads it back with ToInt32 and
            // casts it, so the stored value must convert to the enum's integer.
            inputTableDefinition.AddColumn("ACTION", typeof(AuditAction));

            // The child chain runs instance, role, user, table, column, entry, and GetAuditData
            // fills the levels in that order so a parent row exists before its children are added.
            instanceTableDefinition = inputTableDefinition.AddChildTable("AUDIT_DATA_INSTANCE", new string[] { "ENTRY_NO", "INSTANCE_NAME" });
			instanceTableDefinition.AddColumn("ENTRY_NO", typeof(int));
			instanceTableDefinition.AddColumn("INSTANCE_NAME", typeof(string));

			roleTableDefinition = instanceTableDefinition.AddChildTable("AUDIT_DATA_ROLE", new string[] { "ENTRY_NO", "INSTANCE_NAME", "ROLE_NAME" });
			roleTableDefinition.AddColumn("ENTRY_NO", typeof(int));
			roleTableDefinition.AddColumn("INSTANCE_NAME", typeof(string));
			roleTableDefinition.AddColumn("ROLE_NAME", typeof(string));

			userTableDefinition = roleTableDefinition.AddChildTable("AUDIT_DATA_USER", new string[] { "ENTRY_NO", "INSTANCE_NAME", "ROLE_NAME", "USER_ID" });
			userTableDefinition.AddColumn("ENTRY_NO", typeof(int));
			userTableDefinition.AddColumn("INSTANCE_NAME", typeof(string));
			userTableDefinition.AddColumn("ROLE_NAME", typeof(string));
			userTableDefinition.AddColumn("USER_ID", typeof(string));
			userTableDefinition.AddColumn("DOMAIN_NAME", typeof(string));

            tableTableDefinition = userTableDefinition.AddChildTable("AUDIT_DATA_TABLE", new string[] { "ENTRY_NO", "INSTANCE_NAME", "ROLE_NAME", "USER_ID", "TABLE_NAME" });
			tableTableDefinition.AddColumn("ENTRY_NO", typeof(int));
			tableTableDefinition.AddColumn("INSTANCE_NAME", typeof(string));
			tableTableDefinition.AddColumn("USER_ID", typeof(string));
			tableTableDefinition.AddColumn("ROLE_NAME", typeof(string));
			tableTableDefinition.AddColumn("TABLE_NAME", typeof(string));

			columnTableDefinition = tableTableDefinition.AddChildTable("AUDIT_DATA_COLUMN", new string[] { "ENTRY_NO", "INSTANCE_NAME", "ROLE_NAME", "USER_ID", "TABLE_NAME", "COLUMN_NAME" });
			columnTableDefinition.AddColumn("ENTRY_NO", typeof(int));
			columnTableDefinition.AddColumn("INSTANCE_NAME", typeof(string));
			columnTableDefinition.AddColumn("ROLE_NAME", typeof(string));
			columnTableDefinition.AddColumn("USER_ID", typeof(string));
			columnTableDefinition.AddColumn("TABLE_NAME", typeof(string));
			columnTableDefinition.AddColumn("COLUMN_NAME", typeof(string));

			// AUDIT_RECORD_NO joins the key only at this level, so several changes to the same
			// column are kept as separate entry rows.
			TableDefinition entryTableDefinition = columnTableDefinition.AddChildTable("AUDIT_DATA_ENTRY", new string[] { "ENTRY_NO", "INSTANCE_NAME", "ROLE_NAME", "USER_ID", "TABLE_NAME", "COLUMN_NAME", "AUDIT_RECORD_NO" });
			entryTableDefinition.AddColumn("ENTRY_NO", typeof(int));
			entryTableDefinition.AddColumn("INSTANCE_NAME", typeof(string));
			entryTableDefinition.AddColumn("ROLE_NAME", typeof(string));
			entryTableDefinition.AddColumn("USER_ID", typeof(string));
			entryTableDefinition.AddColumn("TABLE_NAME", typeof(string));
			entryTableDefinition.AddColumn("COLUMN_NAME", typeof(string));
			entryTableDefinition.AddColumn("AUDIT_RECORD_NO", typeof(int));
			entryTableDefinition.AddColumn("PRIMARY_KEY", typeof(string));
			entryTableDefinition.AddColumn("CREATE_DATE", typeof(DateTime));
			entryTableDefinition.AddColumn("ACTION", typeof(string));
			entryTableDefinition.AddColumn("OLD_VALUE", typeof(string));
			entryTableDefinition.AddColumn("NEW_VALUE", typeof(string));
			
			this.InputLevelCount = 1;

			#endregion!
        }

        protected override void OnBeforeExecute(Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

        /// <summary>
        /// Calls the base handler first for every row, then does extra work only for top-level
        /// GET_AUDIT_DATA rows; rows of the child tables get just the base handling.
        /// </summary>
        protected override void OnExecuteRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
            base.OnExecuteRow(tableName, dataRow);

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
		/// Runs one audit query for one input row and appends the results under that row's
		/// ENTRY_NO. The nested tables are looked up by name in the input row's own DataSet, so the
		/// output goes into the same dataset that carried the request.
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
				
				// The business object gets its own input row numbered 1 regardless of entryNo; the
				// caller's entryNo is applied to each output row later instead.
				Bridevel.Data.DataRow auditDataInputRow = businessObject.NewInputRow(1);
				auditDataInputRow["INSTANCE_FILTER"]	= instanceFilter;
				auditDataInputRow["ROLE_NAME"]			= roleName;
				auditDataInputRow["DOMAIN_NAME"]		= domainName;
				auditDataInputRow["USER_ID"]			= userId;
				auditDataInputRow["USER_PASSWORD"]		= userPassword;
				auditDataInputRow["START_DATE"]			= startDate;
				auditDataInputRow["END_DATE"]			= endDate;
				auditDataInputRow["FILTER_TYPE"]		= filterType;
				auditDataInputRow["FILTER"]				= filter;
				auditDataInputRow["ORDER_BY"]			= orderBy;
				auditDataInputRow["ACTION"]				= action;

				// Execute fills the business object's dataset, and only its AUDIT_DATA_ENTRY table
				// is read back, as a flat list in which each row carries its full
				// instance-to-column path.
				businessObject.Execute();

				System.Data.DataTable tblAuditTrails = businessObject.DataSet.Tables["AUDIT_DATA_ENTRY"];

				// If ORDER_BY is exactly "ROLE", entries are sorted by ROLE_NAME then CREATE_DATE;
				// any other value sorts them by USER_ID then CREATE_DATE, and rows are added to
				// the tree in that order.
				System.Data.DataRow [] auditTrailRows = tblAuditTrails.Select("", (orderBy == "ROLE") ? "ROLE_NAME, CREATE_DATE" : "USER_ID, CREATE_DATE");
				foreach (Bridevel.Data.DataRow auditTrailRow in auditTrailRows)
				{
					#region BUSINESS_INSTANCE

					// This is the find-or-create step for the instance level: it looks for a row
					// with this ENTRY_NO and instance name and adds one only when SelectRow
					// returns null. For example, three entries from instance A and one from
					// instance B under entry 5 give two instance rows, (5, A) and (5, B).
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

					// The role, user, table and column levels repeat the same find-or-create step,
					// each matching one more name than its parent, so two entries that differ only
					// in COLUMN_NAME share one row at every level above column.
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

					Bridevel.Data.DataRow curUserRow		= usersDataTable.SelectRow("ENTRY_NO = " + entryNo.ToString() + " AND " + Bridevel.Data.DataTable.FormatExpression("INSTANCE_NAME = '{0}' AND ROLE_NAME = '{1}' and USER_ID = '{2}'", auditTrailRow.ToString("INSTANCE_NAME"), auditTrailRow.ToString("ROLE_NAME"), auditTrailRow.ToString("USER_ID")));

					if(curUserRow == null)
						{
						// DOMAIN_NAME is copied only when the user row is first created; a later
						// entry for the same user with a different domain does not change it.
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

					// The entry row is added with no lookup, so every sorted audit entry yields
					// exactly one entry row; in the example above, four entries give four entry
					// rows.
					Bridevel.Data.DataRow curDataRow			= (Bridevel.Data.DataRow)dataDataTable.NewRow();

					curDataRow["ENTRY_NO"]				= entryNo;
					curDataRow["AUDIT_RECORD_NO"]		= auditTrailRow.ToString("AUDIT_RECORD_NO");
					curDataRow["INSTANCE_NAME"]			= auditTrailRow.ToString("INSTANCE_NAME");
					curDataRow["ROLE_NAME"]				= auditTrailRow.ToString("ROLE_NAME");
					curDataRow["USER_ID"]				= auditTrailRow.ToString("USER_ID");
					curDataRow["TABLE_NAME"]			= auditTrailRow.ToString("TABLE_NAME");
					curDataRow["COLUMN_NAME"]			= auditTrailRow.ToString("COLUMN_NAME");
					curDataRow["PRIMARY_KEY"]			= auditTrailRow.ToString("PRIMARY_KEY");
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
				// The finally block disposes the business object whether Execute succeeds or
				// throws, and the catch above rethrows the exception.
				if (businessObject != null) businessObject.Dispose();
			}
		
		}
    }

}
