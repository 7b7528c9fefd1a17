/*
 * Returns audit records for a requested date range, filter and set of actions. A caller adds rows
 * to GET_AUDIT_DATA with NewInputRow, fills in the criteria columns, then calls Prepare and
 * Execute, which only pass the call to the base class. For each GET_AUDIT_DATA row, OnExecuteRow
 * runs GetAuditData. It finds the instances the request's role and domain can reach and logs into
 * each with the request's user and password. It then reads that instance's audit table and adds
 * every row the user may view to AUDIT_DATA_ENTRY. The permission field is shared between
 * GetAuditData and UserCanViewAuditRecord and is reloaded for each instance.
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
	/// Gets the audit data for the specified date range and filters.
	/// </summary>
	[Serializable]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class GetAuditData : BusinessService
	{
		public GetAuditData()
		{
		}

		public GetAuditData(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		/// <summary>
		/// Names GetAuditDataDataService, whose constructor declares the input and result tables
		/// used here, as this object's data object type.
		/// </summary>
		public override Type DataObjectType
		{
			get { return typeof(GetAuditDataDataService); }
		}
		
		public override System.Type ServicedComponentType
		{
			get { return typeof(GetAuditDataServicedComponent); }
		}
		
		public virtual void Prepare()
		{
			InvokePrepare();
		}

		public virtual void Execute()
		{
			InvokeExecute();
		}
		
		/// <summary>
		/// Adds a GET_AUDIT_DATA row with only ENTRY_NO set, so the caller must fill the other
		/// criteria before Execute. ENTRY_NO is the key the service is declared with and is also
		/// the link that ties result rows back to this input row.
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
	/// Summary description for GetAuditDataServicedComponent.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class GetAuditDataServicedComponent : ServicedService
	{
		public override Type DataObjectType
		{
			get { return typeof(GetAuditDataDataService); }
		}
		
		public GetAuditDataServicedComponent()
		{
		}
	}

	/// <summary>
	/// Summary description for GetAuditDataDataService.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class GetAuditDataDataService : DataService
	{
		/// <summary>
		/// Holds the command permissions for the instance currently being read. GetAuditData sets
		/// it inside its instance loop, and UserCanViewAuditRecord reads it, so that method depends
		/// on being called within that loop.
		/// </summary>
		private CommandPermission permission;

		public GetAuditDataDataService()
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
			// Holds AuditAction flags, and GetAuditData turns the INSERT, UPDATE, DELETE and
			// RPT_AUDIT bits into an SQL in-list.
			tableDefinition.AddColumn("ACTION", typeof(AuditAction));
		
			// Declare result sets...
			TableDefinition auditDataEntry = tableDefinition.AddChildTable("AUDIT_DATA_ENTRY", "ENTRY_NO", "AUDIT_RECORD_NO");
			// Result rows are children of the input row through ENTRY_NO and are keyed by ENTRY_NO
			// plus AUDIT_RECORD_NO, which GetAuditData numbers 1, 2, 3 and onward.
			auditDataEntry.AddColumn("ENTRY_NO", typeof(int));
			auditDataEntry.AddColumn("INSTANCE_NAME", typeof(string));
			auditDataEntry.AddColumn("ROLE_NAME", typeof(string));
			auditDataEntry.AddColumn("DOMAIN_NAME", typeof(string));
			auditDataEntry.AddColumn("USER_ID", typeof(string));
			auditDataEntry.AddColumn("TABLE_NAME", typeof(string));
			auditDataEntry.AddColumn("COLUMN_NAME", typeof(string));
			auditDataEntry.AddColumn("PRIMARY_KEY", typeof(string));
			auditDataEntry.AddColumn("AUDIT_RECORD_NO", typeof(int));
			auditDataEntry.AddColumn("CREATE_DATE", typeof(DateTime));
			auditDataEntry.AddColumn("ACTION", typeof(string));
			auditDataEntry.AddColumn("OLD_VALUE", typeof(string));
			auditDataEntry.AddColumn("NEW_VALUE", typeof(string));
			
			// Inform service object of the number of input parameter levels...
			InputLevelCount = 1;
		}
		
		protected override void OnBeforeExecute(DataSet dataSet)
		{
			base.OnBeforeExecute(dataSet);
		}

		protected override void OnExecuteRow(string tableName, DataRow dataRow)
		{
			base.OnExecuteRow(tableName, dataRow);

			// Only input rows start a query; rows from any other table get just the base handling.
			if (tableName == "GET_AUDIT_DATA")
			{
				GetAuditData(dataRow);
			}
		}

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
			// An end date at exact midnight is moved to 23:59:59 of the same day so that the whole
			// day is included. An end date that already has a time of day is kept as it is, and
			// MinValue means no upper bound.
			if (endDate != DateTime.MinValue && endDate.TimeOfDay.Ticks == 0)
				endDate = endDate.Add(new TimeSpan(23, 59, 59));
			string filterType = inputRow.ToString("FILTER_TYPE");
			string filter = inputRow.ToString("FILTER");
			string orderBy = inputRow.ToString("ORDER_BY");
			AuditAction action = (AuditAction)(inputRow["ACTION"]);

			// Get result set...
			string[] databaseInstanceArray;
			DataTable auditDataEntry = (DataTable)((DataRow)inputRow).Table.DataSet.Tables["AUDIT_DATA_ENTRY"];

			string selectClause = "";
			string whereClause = "";
			// The USER, TABLE or ROLE filter value, bound as the only parameter of the audit query.
			string filterParameter = null;

			try
			{
				if (instanceFilter.Length > 0)
					databaseInstanceArray = instanceFilter.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

				// Get instance access rights for user...
				DataSet dataSet = new DataSet();
	
				using (Query query = this.NewQuery())
				{
					// Builds one placeholder per comma-separated name, so "A, B" gives " and
					// INSTANCE_NAME in (?, ?)". An empty filter adds nothing, so every BRIDEVEL,
					// VFIN or VTA instance linked to the role and domain is returned.
					string[] instanceFilterItems = instanceFilter.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					string instanceFilterClause = "";
					for (int itemIndex = 0; itemIndex < instanceFilterItems.Length; itemIndex++)
						instanceFilterClause += (itemIndex > 0 ? ", ?" : "?");
					if (instanceFilterItems.Length > 0)
						instanceFilterClause = " and INSTANCE_NAME in (" + instanceFilterClause + ")";
					query.Prepare(
						"NATIVE_SYNTAX:select C.INSTANCE_NAME from BRIDEVEL_LOGIN_CONTEXT L, BRIDEVEL_CONTEXT_INSTANCE C where L.ROLE_NAME = ? and L.DOMAIN_NAME = ? and L.ROLE_NAME = C.ROLE_NAME and L.DOMAIN_NAME = C.DOMAIN_NAME and C.INSTANCE_NAME in  (select instance_name from BRIDEVEL_DATABASE_INSTANCE where INSTANCE_TYPE IN ('BRIDEVEL', 'VFIN', 'VTA')" + instanceFilterClause + ")");
					// Parameters are bound in order: role, domain, then the instance names from
					// index 2. Each name is trimmed of spaces and single quotes, so 'A' and A
					// match the same instance.
					query.Parameters[0] = roleName;
					query.Parameters[1] = domainName;
					for (int itemIndex = 0; itemIndex < instanceFilterItems.Length; itemIndex++)
						query.Parameters[2 + itemIndex] = instanceFilterItems[itemIndex].Trim().Trim('\'');
					query.FillDataSet(dataSet, "DATABASE_INSTANCE");
	
					// Build list of database instance...
					databaseInstanceArray = new string[dataSet.Tables["DATABASE_INSTANCE"].Rows.Count];
					for (int rowIndex = 0; rowIndex < dataSet.Tables["DATABASE_INSTANCE"].Rows.Count; rowIndex++)
						databaseInstanceArray[rowIndex] = dataSet.Tables[0].Rows[rowIndex]["INSTANCE_NAME"].ToString();
				}

				// Build select clause and where clause for query...
				if (startDate != DateTime.MinValue)
				{
					whereClause += (whereClause.Length > 0 ? " and" : " where");
					whereClause += DataTable.FormatExpression(" A.CREATE_DATE >= #{0}#", startDate);
				}

				if (endDate != DateTime.MinValue)
				{
					whereClause += (whereClause.Length > 0 ? " and" : " where");
					whereClause += DataTable.FormatExpression(" A.CREATE_DATE <= #{0}#", endDate);
				}

				// At most one of USER, TABLE or ROLE applies. Any other FILTER_TYPE adds no
				// condition and leaves filterParameter null, so no parameter is bound. ROLE
				// compares against the role in the joined user table.
				if (filterType == "USER")
				{
					whereClause += (whereClause.Length > 0 ? " and" : " where");
					whereClause += " A.USER_ID = ?";
					filterParameter = filter;
				}
				else if (filterType == "TABLE")
				{
					whereClause += (whereClause.Length > 0 ? " and" : " where");
					whereClause += " A.TABLE_NAME = ?";
					filterParameter = filter;
				}
				else if (filterType == "ROLE")
				{
					whereClause += (whereClause.Length > 0 ? " and" : " where");
					whereClause += " U.ROLE_NAME = ?";
					filterParameter = filter;
				}

				// For example, INSERT combined with DELETE gives "'INSERT' ,'DELETE'". If none of
				// the four bits is set, the query instead selects only actions outside those four.
				string actionList = "";
				if ((action & AuditAction.INSERT) == AuditAction.INSERT)
					actionList = "'INSERT'";
				if ((action & AuditAction.UPDATE) == AuditAction.UPDATE)
				{
					if (actionList.Length > 0)
						actionList += " ,";
					actionList += "'UPDATE'";
				}
				if ((action & AuditAction.DELETE) == AuditAction.DELETE)
				{
					if (actionList.Length > 0)
						actionList += " ,";
					actionList += "'DELETE'";
				}
				if ((action & AuditAction.RPT_AUDIT) == AuditAction.RPT_AUDIT)
				{
					if (actionList.Length > 0)
						actionList += " ,";
					actionList += "'RPT_AUDIT'";
				}
				if (actionList.Length > 0)
				{
					whereClause += (whereClause.Length > 0 ? " and" : " where");
					whereClause += " A.ACTION in (" + actionList + ")";
				}
				else
				{
					whereClause += (whereClause.Length > 0 ? " and" : " where");
					whereClause += " A.ACTION not in ('INSERT', 'UPDATE', 'DELETE', 'RPT_AUDIT')";
				}

				// Counts across all instances, so AUDIT_RECORD_NO stays distinct within one entry
				// even when rows come from several instances.
				int auditRecordNumber = 0;
				foreach (string databaseInstance in databaseInstanceArray)
				{
					try
					{
						if (databaseInstance.Length == 0)
							continue;

						// When a login instance group is set, the instance is addressed as
						// "group:instance".
						string databaseName = 
							(BusinessObject.LoginInstanceGroup.Length > 0 ? BusinessObject.LoginInstanceGroup + ":" : "") + 
							databaseInstance;

						// Log into database instance with user and password from request...
						try
						{
							// A failed login skips that instance without any error, so the result
							// covers only instances the user can open. The finally block still
							// runs for a skipped instance.
							Dbms.OpenLocal(databaseName, userId, userPassword);
						}
						catch (Exception)
						{
							// User doesn't have permission to this database, so skip it...
							continue;
						}

						// Get user's role in this database...
						string userRoleName = "";
						// Looks up the user's role inside this instance. If no row is found, the
						// role stays empty, and that empty role is what permission.Load receives.
						using (Query query = Dbms.Query(databaseName))
						{
							query.Prepare(
								"NATIVE_SYNTAX:select ROLE_NAME from BRIDEVEL_USER where USER_ID = ?");
							query.Parameters[0] = userId;
							query.Execute();
		
							if (query.Read())
							{
								userRoleName = query.ToString("ROLE_NAME");
							}
						}

						// Get data...
						using (Query query = Dbms.Query(databaseName))
						{
							// Permissions are loaded for this instance's role before any rows are
							// read, and the finally block disposes them after each instance.
							permission = new CommandPermission(this.databaseInstanceName);
							permission.Load(userRoleName, databaseInstance);

							// selectClause stays empty, so the statement is the fixed join plus
							// whereClause. The filter's placeholder, if present, is the only one
							// and sits at index 0. Rows come back ordered by table, column and
							// date within an instance, and instances follow one another in the
							// order of databaseInstanceArray.
							query.Prepare(
								"select U.ROLE_NAME, A.USER_ID, A.TABLE_NAME, A.COLUMN_NAME, A.CREATE_DATE, A.PRIMARY_KEY, A.ACTION, A.OLD_VALUE, A.NEW_VALUE from BRIDEVEL.AUDIT_DATA A" + selectClause + " left outer join BRIDEVEL.USER U on A.USER_ID = U.USER_ID " + whereClause + " order by TABLE_NAME, COLUMN_NAME, CREATE_DATE");
							if (filterParameter != null)
								query.Parameters[0] = filterParameter;
							query.Execute();

							while (query.Read())
							{
								// Rows the user may not view are dropped before they are numbered,
								// so AUDIT_RECORD_NO has no gaps.
								if (UserCanViewAuditRecord(query.ToString("TABLE_NAME")))
								{
									DataRow auditDataEntryRow = (DataRow)auditDataEntry.NewRow();
									auditDataEntryRow["ENTRY_NO"] = entryNo;
									auditDataEntryRow["AUDIT_RECORD_NO"] = ++auditRecordNumber;
									auditDataEntryRow["INSTANCE_NAME"] = databaseInstance;
									auditDataEntryRow["ROLE_NAME"] = query["ROLE_NAME"];
									auditDataEntryRow["USER_ID"] = query["USER_ID"];
									auditDataEntryRow["TABLE_NAME"] = query["TABLE_NAME"];
									auditDataEntryRow["COLUMN_NAME"] = query["COLUMN_NAME"];
									auditDataEntryRow["PRIMARY_KEY"] = query["PRIMARY_KEY"];
									auditDataEntryRow["CREATE_DATE"] = query["CREATE_DATE"];
									auditDataEntryRow["ACTION"] = query["ACTION"];
									auditDataEntryRow["OLD_VALUE"] = query["OLD_VALUE"];
									auditDataEntryRow["NEW_VALUE"] = query["NEW_VALUE"];
									auditDataEntry.Rows.Add(auditDataEntryRow);
								}
							}
						}
					}
					finally
					{
						if (permission != null)
							permission.Dispose();
					}
				}
			}
			catch (Exception exception)
			{
				throw exception;
			}
		}

		/// <summary>
		/// Allows records from every table except LABOR_EMPLOYEE_PAY_RATE. Those records are hidden
		/// only when the loaded permission row for Employee.PayRatePieceworkRuleTab has
		/// PERMISSION_TYPE NONE, and they are shown when no such row exists.
		/// </summary>
		private bool UserCanViewAuditRecord(string tableName)
		{
			bool ok = true;

			if (tableName == "LABOR_EMPLOYEE_PAY_RATE")
			{
				DataRow dataRow = ((DataTable)permission.DataSet.Tables["COMMAND_PERMISSION"]).SelectRow(
					DataTable.FormatExpression("COMMAND_ID = '{0}'", "Employee.PayRatePieceworkRuleTab"));
				if (dataRow != null)
					ok = dataRow.ToString("PERMISSION_TYPE") != "NONE";
			}

			return ok;
		}
	}
}
