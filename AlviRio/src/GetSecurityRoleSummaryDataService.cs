/*
 * Builds a role summary, one child row per role, for each GET_SECURITY_ROLE_SUMMARY input row.
 * Roles come first from the main database, optionally filtered by ROLE_EXPR, then from every VFIN
 * instance and every VTA instance in BRIDEVEL.DATABASE_INSTANCE. Each role row then gets its users
 * as line-separated IDs, names and flags. LoadAppRole fills the shared roleNames field for one
 * instance, and the caller must emit that instance's rows before the next call clears the list. A
 * single roleNo counter numbers the rows across all three sections.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace AlviRio
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class
    GetSecurityRoleSummaryDataService : DataService
    {
        /// <summary>
        /// Holds only the role names of the latest LoadAppRole call; each call clears it first.
        /// </summary>
        List<string> roleNames = new List<string>();
        public GetSecurityRoleSummaryDataService()
        {
            // The summary table is keyed by ENTRY_NO and carries the ROLE_EXPR filter read by
            // GetSecurityRoleSummary.
            TableDefinition outputTable = DeclareService("BRIDEVEL", "GET_SECURITY_ROLE_SUMMARY", "ENTRY_NO");
            outputTable.AddColumn("ENTRY_NO", typeof(int));
            outputTable.AddColumn("ROLE_EXPR", typeof(string));

            // Child rows link to their summary row through ENTRY_NO, and ROLE_NUMBER tells them
            // apart within one entry.
            TableDefinition groupOutputTable = outputTable.AddChildTable("SECURITY_ROLE_DETAIL", "ENTRY_NO", "ROLE_NUMBER");
            groupOutputTable.AddColumn("ENTRY_NO", typeof(int));
            groupOutputTable.AddColumn("ROLE_NUMBER", typeof(string));
            groupOutputTable.AddColumn("ROLE_NAME", typeof(string));
            groupOutputTable.AddColumn("INSTANCE_TYPE", typeof(string));
            groupOutputTable.AddColumn("ROLE_TYPE", typeof(string));
            groupOutputTable.AddColumn("INSTANCE_NAME", typeof(string));
            groupOutputTable.AddColumn("ATTACHED_USER_IDS", typeof(string));
            groupOutputTable.AddColumn("ATTACHED_USER_NAMES", typeof(string));
            groupOutputTable.AddColumn("ATTACHED_USER_ENABLED_FLAGS", typeof(string));

            this.InputLevelCount = 1;
        }

        protected override void OnBeforeExecute(DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

        protected override void OnExecuteRow(string tableName, DataRow dataRow)
        {
            base.OnExecuteRow(tableName, dataRow);

            // Only rows of the summary table trigger the role lookup; rows of any other table get
            // just the base handling.
            switch (tableName)
            {
                case "GET_SECURITY_ROLE_SUMMARY":
                    GetSecurityRoleSummary(dataRow); break;
            }
        }

        protected override void OnAfterExecute(DataSet dataSet)
        {
            base.OnAfterExecute(dataSet);
        }

        private void GetSecurityRoleSummary(DataRow inputRow)
        {
            string userId = "";
            string roleExpr = inputRow.ToString("ROLE_EXPR");
            string whereClause = "";
            string userName = "";
            bool isDisabled = false;
            int roleNo = 0;
            // All three sections write to this one child table in the input row's own DataSet.
            DataTable outputTable = ((DataTable)inputRow.Table.DataSet.Tables["SECURITY_ROLE_DETAIL"]);
            DataRow outputRow = null;

            // An empty ROLE_EXPR leaves whereClause empty, so every master role is listed.
            if (roleExpr.Length > 0)
            {
                // Use RangeParser to parse the role expression and create the WHERE phrase
                RangeParser exclusionParser = new RangeParser("ROLE_NAME", roleExpr);
                // The parser turns the expression into a condition on the ROLE_NAME column.
                whereClause = " where " + exclusionParser.WherePhrase;
            }

            // Get role BRIDEVEL software roles
            using (Query securityRoleQuery = NewQuery())
            {
                try
                {
                    // Ordering by ROLE_NAME makes the master roles' numbers follow name order.
                    securityRoleQuery.Prepare("select  ROLE_NAME from BRIDEVEL.ROLE ROLE_INFO " + whereClause + " order by ROLE_NAME");

                    securityRoleQuery.Execute();

                    while (securityRoleQuery.Read())
                    {
                        outputRow = (DataRow)outputTable.NewRow();
                        outputRow["ENTRY_NO"] = inputRow["ENTRY_NO"];
                        outputRow["ROLE_NAME"] = securityRoleQuery["ROLE_NAME"];
                        outputRow["INSTANCE_NAME"] = "BRIDEVEL";
                        outputRow["INSTANCE_TYPE"] = "MASTER";
                        outputRow["ROLE_TYPE"] = "MASTER";
                        // roleNo is local to this call, so numbering restarts at 1 for each input
                        // row. The first master role gets 1, and with three master roles the first
                        // VFIN role later gets 4. This keeps ENTRY_NO plus ROLE_NUMBER unique.
                        roleNo++;
                        outputRow["ROLE_NUMBER"] = roleNo;
                        outputTable.Rows.Add(outputRow);
                        string str = securityRoleQuery["ROLE_NAME"].ToString();
                    }
                    
                }
                catch
                {
                    throw;
                }
                finally
                {
                    securityRoleQuery.Dispose();
                }
            }

            // Find user role vs users data
            foreach (DataRow roleRow in outputTable.Select("ENTRY_NO = " + inputRow["ENTRY_NO"]))
            {
                // This loop runs before any instance roles are added, so the ENTRY_NO select above
                // returns only the master rows just created for this entry.
                string roleDetailwhereClause = DataTable.FormatExpression(" WHERE ROLE_NAME = '{0}'", roleRow["ROLE_NAME"].ToString());
                StringBuilder userArray = new StringBuilder();
                StringBuilder userNameArray = new StringBuilder();
                StringBuilder userEnabledArray = new StringBuilder();
                // Parses "2713" as hexadecimal and converts that code point to a one-character
                // string, used below as the disabled-account marker.
                string tickMark = char.ConvertFromUtf32(int.Parse("2713", System.Globalization.NumberStyles.HexNumber)).ToString();

                using (Query securityRoleQuery = NewQuery())
                {
                    try
                    {
                        // Master users are read from the main database's BRIDEVEL.USER for this
                        // row's role, ordered by USER_ID.
                        securityRoleQuery.Prepare("select  USER_ID, USER_NAME, ACCOUNT_DISABLED  from BRIDEVEL.USER USER_INFO " + roleDetailwhereClause + " order by USER_ID");

                       securityRoleQuery.Execute();

                        while (securityRoleQuery.Read())
                        {
                            userId = securityRoleQuery["USER_ID"].ToString();
                            userName = securityRoleQuery["USER_NAME"].ToString();

                            try
                            {
                                // Convert.ToBoolean throws on DBNull or on text other than
                                // "True"/"False" (for example "Y"); the catch treats any such
                                // value as not disabled.
                                isDisabled = Convert.ToBoolean(securityRoleQuery["ACCOUNT_DISABLED"]);
                            }
                            catch { isDisabled = false; }

                            userArray.AppendLine(userId);
                            userNameArray.AppendLine(userName);
                            // A disabled account gets the tick mark and an enabled one gets a
                            // space, so the flags keep one line per user in step with IDs and
                            // names.
                            userEnabledArray.AppendLine((isDisabled ? tickMark : " "));
                        }

                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        securityRoleQuery.Dispose();
                    }
                }

                // AppendLine ends every entry with a line break, so the three columns list users
                // line by line in the same order. A role with no users gets empty builders.
                roleRow["ATTACHED_USER_IDS"] = userArray;
                roleRow["ATTACHED_USER_NAMES"] = userNameArray;
                roleRow["ATTACHED_USER_ENABLED_FLAGS"] = userEnabledArray;
            }

            using (Query DatabaseInstanceQuery = NewQuery())
            {
                try
                {
                    // Each VFIN instance is visited in name order. Its roles get consecutive
                    // numbers following the master roles.
                    DatabaseInstanceQuery.Prepare("select  INSTANCE_NAME from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_TYPE = 'VFIN' ORDER BY INSTANCE_NAME ");

                    DatabaseInstanceQuery.Execute();

                    while (DatabaseInstanceQuery.Read())
                    {
                        string targetInstanceName = DatabaseInstanceQuery["INSTANCE_NAME"].ToString();
                        string targetInstanceType = "VFIN";

                        // LoadAppRole replaces roleNames with this instance's roles, so the loop
                        // below must run before the next instance is read.
                        LoadAppRole(targetInstanceType, targetInstanceName);

                        // Output user role information for this client
                        foreach (string roleName in roleNames)
                        {
                            // Empty role names are skipped and do not use up a role number.
                            if (roleName == "")
                                continue;

                            outputRow = (DataRow)outputTable.NewRow();
                            outputRow["ENTRY_NO"] = inputRow["ENTRY_NO"];
                            outputRow["ROLE_NUMBER"] = ++roleNo;
                            outputRow["ROLE_NAME"] = roleName;
                            outputRow["INSTANCE_NAME"] = targetInstanceName;
                            outputRow["INSTANCE_TYPE"] = targetInstanceType;
                            outputRow["ROLE_TYPE"] = "VFIN";
                            outputTable.Rows.Add(outputRow);
                        }
                    }
                }
                finally
                {
                    DatabaseInstanceQuery.Dispose();
                }
            }

            // Find user role vs users data
            foreach (DataRow roleRow in outputTable.Select("INSTANCE_TYPE = 'VFIN'"))
            {
                // Unlike the master pass, this select does not filter on ENTRY_NO, so it returns
                // VFIN rows of every entry already in the table.
                StringBuilder userArray = new StringBuilder();
                StringBuilder userNameArray = new StringBuilder();
                StringBuilder userEnabledArray = new StringBuilder();
                string targetInstanceType = roleRow["INSTANCE_TYPE"].ToString();
                string targetInstanceName = roleRow["INSTANCE_NAME"].ToString();
                string roleDetailwhereClause = DataTable.FormatExpression(" WHERE ROLE_NAME = '{0}'", roleRow["ROLE_NAME"].ToString());

                // Users are read from the role's own instance, named on the row, not from the main
                // database.
                using (IGeneralQuery q = Helpers.GetGeneralQueryObject(targetInstanceType, targetInstanceName))
                {
                    q.Prepare("VFIN_USERS", "select USER_ID, USER_NAME, ACCOUNT_DISABLED from BRIDEVEL.USER USER_INFO " + roleDetailwhereClause);
                
                    q.Execute("VFIN_USERS");

                    foreach (DataRow vfinRow in ((DataTable)q.DataSet.Tables["VFIN_USERS"]).Rows)
                    {
                        userId = vfinRow["USER_ID"].ToString();
                        userName = vfinRow["USER_NAME"].ToString();

                        try
                        {
                            isDisabled = Convert.ToBoolean(vfinRow["ACCOUNT_DISABLED"]);
                        }
                        catch { isDisabled = false; }

                        userArray.AppendLine(userId);
                        userNameArray.AppendLine(userName);
                        // Here a disabled account is flagged "N" and any other account "Y", unlike
                        // the tick mark used for master roles.
                        userEnabledArray.AppendLine((isDisabled ? "N" : "Y"));
                    }
                }

                roleRow["ATTACHED_USER_IDS"] = userArray;
                roleRow["ATTACHED_USER_NAMES"] = userNameArray;
                roleRow["ATTACHED_USER_ENABLED_FLAGS"] = userEnabledArray;
            }

            using (Query DatabaseInstanceQuery = NewQuery())
            {
                try
                {
                    // Same steps as the VFIN pass for VTA instances; their numbers continue from
                    // the last VFIN role.
                    DatabaseInstanceQuery.Prepare("select  INSTANCE_NAME from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_TYPE = 'VTA' ORDER BY INSTANCE_NAME ");

                    DatabaseInstanceQuery.Execute();

                    while (DatabaseInstanceQuery.Read())
                    {
                        string targetInstanceName = DatabaseInstanceQuery["INSTANCE_NAME"].ToString();
                        string targetInstanceType = "VTA";

                        LoadAppRole(targetInstanceType, targetInstanceName);

                        // Output user role information for this client
                        foreach (string roleName in roleNames)
                        {
                            if (roleName == "")
                                continue;

                            outputRow = (DataRow)outputTable.NewRow();
                            outputRow["ENTRY_NO"] = inputRow["ENTRY_NO"];
                            outputRow["ROLE_NUMBER"] = ++roleNo;
                            outputRow["ROLE_NAME"] = roleName;
                            outputRow["INSTANCE_NAME"] = targetInstanceName;
                            outputRow["INSTANCE_TYPE"] = targetInstanceType;
                            outputRow["ROLE_TYPE"] = "VTA";
                            outputTable.Rows.Add(outputRow);
                        }
                    }
                
                }
                finally
                {
                    DatabaseInstanceQuery.Dispose();
                }
            }

            // Find user role vs users data
            foreach (DataRow roleRow in outputTable.Select("INSTANCE_TYPE = 'VTA'"))
            {
                // As in the VFIN pass, this select covers VTA rows of every entry, and users come
                // from each row's own instance.
                StringBuilder userArray = new StringBuilder();
                StringBuilder userNameArray = new StringBuilder();
                StringBuilder userEnabledArray = new StringBuilder();
                string targetInstanceType = roleRow["INSTANCE_TYPE"].ToString();
                string targetInstanceName = roleRow["INSTANCE_NAME"].ToString();
                string roleDetailwhereClause = DataTable.FormatExpression(" WHERE ROLE_NAME = '{0}'", roleRow["ROLE_NAME"].ToString());

                using (IGeneralQuery q = Helpers.GetGeneralQueryObject(targetInstanceType, targetInstanceName))
                {
                    q.Prepare("VTA_USERS", "select USER_ID, USER_NAME, ACCOUNT_DISABLED from BRIDEVEL.USER USER_INFO " + roleDetailwhereClause);

                    q.Execute("VTA_USERS");

                    foreach (DataRow vtaRow in ((DataTable)q.DataSet.Tables["VTA_USERS"]).Rows)
                    {
                        userId = vtaRow["USER_ID"].ToString();
                        userName = vtaRow["USER_NAME"].ToString();

                        try
                        {
                            isDisabled = Convert.ToBoolean(vtaRow["ACCOUNT_DISABLED"]);
                        }
                        catch { isDisabled = false; }

                        userArray.AppendLine(userId);
                        userNameArray.AppendLine(userName);
                        // Flags follow the VFIN convention: "N" when disabled, "Y" otherwise.
                        userEnabledArray.AppendLine((isDisabled ? "N" : "Y"));
                    }
                }

                roleRow["ATTACHED_USER_IDS"] = userArray;
                roleRow["ATTACHED_USER_NAMES"] = userNameArray;
                roleRow["ATTACHED_USER_ENABLED_FLAGS"] = userEnabledArray;
            }

        }

        /// <summary>
        /// Replaces roleNames with the ROLE_NAME values of one instance, in name order. The list is
        /// cleared first, so if no query object is returned, the list stays empty and the caller
        /// adds no rows for that instance. Any exception propagates after the query is disposed.
        /// </summary>
        private void LoadAppRole(string instanceType, string instanceName)
        {
            this.roleNames.Clear();
            IGeneralQuery q = null;
            try
            {
                q = Helpers.GetGeneralQueryObject(instanceType, instanceName);
                if (q != null)
                {
                    q.Prepare("BROWSE", "select ROLE_NAME from BRIDEVEL.ROLE ROLE_INFO" +
                                        " order by ROLE_NAME");

                    q.Execute("BROWSE");

                    // Tables[0] is read instead of Tables["BROWSE"]; this works on the assumption
                    // that the BROWSE result is the first table in the query's DataSet.
                    foreach (DataRow targetRow in q.DataSet.Tables[0].Rows)
                    {
                        this.roleNames.Add(targetRow["ROLE_NAME"].ToString());
                    }
                }
            }
            finally
            {
                // The null check covers both a null query object and an exception thrown before q
                // was assigned.
                if (q != null)
                    q.Dispose();
            }
        }


    }
}
