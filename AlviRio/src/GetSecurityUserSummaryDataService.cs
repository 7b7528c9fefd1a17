/*
 * Builds a per-user summary of the instances where each user has a role. For each
 * GET_SECURITY_USER_SUMMARY input row it lists users in SECURITY_USER and, under each user,
 * SECURITY_USER_DETAIL rows. The first detail row per user describes the BRIDEVEL master login.
 * Further rows are added for each VFIN and then each VTA instance linked to the user's role, where
 * LoadAppRole finds a role for that user in the instance. The instance passes read the master rows
 * back by INSTANCE_TYPE and ENTRY_NO, so the user query must run first.
 */
namespace AlviRio
{
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using Bridevel.DataLogic;
    using System;
    using System.ComponentModel;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GetSecurityUserSummaryDataService : DataService
    {
        public GetSecurityUserSummaryDataService()
        {
            // ENTRY_NO keys the input row and is copied into every result row; USER_EXPR narrows
            // which users are listed.
            TableDefinition services = base.DeclareService("BRIDEVEL", "GET_SECURITY_USER_SUMMARY", new string[] { "ENTRY_NO" });
            services.AddColumn("ENTRY_NO", typeof(int));
            services.AddColumn("USER_ID", typeof(string));
            services.AddColumn("USER_EXPR", typeof(string));
            TableDefinition users = services.AddChildTable("SECURITY_USER", new string[] { "ENTRY_NO", "USER_ID" });
            users.AddColumn("ENTRY_NO", typeof(int));
            users.AddColumn("USER_ID", typeof(string));
            // Detail rows are keyed by ENTRY_NO, USER_ID and ROLE_NUMBER, so ROLE_NUMBER must
            // differ among one user's rows; the master row takes 1 and instance rows take higher
            // numbers.
            TableDefinition userDetails = users.AddChildTable("SECURITY_USER_DETAIL", new string[] { "ENTRY_NO", "USER_ID", "ROLE_NUMBER" });
            userDetails.AddColumn("ENTRY_NO", typeof(int));
            userDetails.AddColumn("USER_ID", typeof(string));
            userDetails.AddColumn("ROLE_NUMBER", typeof(string));
            userDetails.AddColumn("ROLE_NAME", typeof(string));
            userDetails.AddColumn("ACCOUNT_DISABLED", typeof(bool));
            userDetails.AddColumn("SINGLE_SIGN_ON_ENABLED", typeof(bool));
            userDetails.AddColumn("INSTANCE_TYPE", typeof(string));
            userDetails.AddColumn("INSTANCE_NAME", typeof(string));
            userDetails.AddColumn("USER_NAME", typeof(string));
            base.InputLevelCount = 1;
        }
        protected override void OnBeforeExecute(DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

        protected override void OnExecuteRow(string tableName, DataRow dataRow)
        {
            base.OnExecuteRow(tableName, dataRow);
            // Only top-level input rows start the summary build; child rows get only the base
            // handling.
            if (tableName == "GET_SECURITY_USER_SUMMARY")
            {
                GetSecurityUserSummary(dataRow);
                foreach (DataRow userRow in dataRow.Table.DataSet.Tables[1].Rows)
                {
                    foreach (object obj in userRow.Table.Columns)
                    {
                        DataColumn column = (DataColumn)obj;
                    }
                    foreach (DataRow detailRow in userRow.GetChildRows("SECURITY_USER_DETAIL"))
                    {
                        foreach (object obj in detailRow.Table.Columns)
                        {
                            DataColumn column = (DataColumn)obj;
                        }
                    }
                }
            }
        }

        protected override void OnAfterExecute(DataSet dataSet)
        {
            base.OnAfterExecute(dataSet);
        }

        private void GetSecurityUserSummary(DataRow inputRow)
        {
            string userId = inputRow.ToString("USER_ID");
            string expressionFuzzy = inputRow.ToString("USER_EXPR");
            string whereCondition = "";
            string roleName = "";
            // roleNumber is shared by the user query and both instance passes.
            int roleNumber = 1;
            DataTable userTable = (DataTable)inputRow.Table.DataSet.Tables["SECURITY_USER"];
            DataTable detailTable = (DataTable) inputRow.Table.DataSet.Tables["SECURITY_USER_DETAIL"];
            DataRow userRow = null;
            DataRow detailRow = null;
            // An empty USER_EXPR leaves whereCondition empty, so every user in BRIDEVEL.USER is
            // listed.
            if (expressionFuzzy.Length > 0)
            {
                RangeParser parser = new RangeParser("USER_ID", expressionFuzzy);
                whereCondition = " where " + parser.WherePhrase;
            }
            using (Query query = base.NewQuery())
            {
                try
                {
                    // Rows come back ordered by USER_ID; each one produces one SECURITY_USER row
                    // and one master detail row.
                    query.Prepare("select USER_ID, USER_NAME, ROLE_NAME, ACCOUNT_DISABLED, SINGLE_SIGN_ON_ENABLED from BRIDEVEL.USER USER_INFO " + whereCondition + " order by USER_ID");
                    query.Execute();
                    while (query.Read())
                    {
                        userRow = (DataRow)userTable.NewRow();
                        userRow["ENTRY_NO"] = inputRow["ENTRY_NO"];
                        userRow["USER_ID"] = query["USER_ID"];
                        userTable.Rows.Add(userRow);
                        detailRow = (DataRow)detailTable.NewRow();
                        detailRow["ENTRY_NO"] = inputRow["ENTRY_NO"];
                        detailRow["USER_ID"] = query["USER_ID"];
                        detailRow["ACCOUNT_DISABLED"] = query["ACCOUNT_DISABLED"];
                        detailRow["SINGLE_SIGN_ON_ENABLED"] = query["SINGLE_SIGN_ON_ENABLED"];
                        detailRow["USER_NAME"] = query["USER_NAME"];
                        detailRow["ROLE_NAME"] = query["ROLE_NAME"];
                        // The master row gets the fixed instance BRIDEVEL, type MASTER and
                        // ROLE_NUMBER 1; the instance passes select on INSTANCE_TYPE = 'MASTER' to
                        // find these rows again.
                        detailRow["INSTANCE_NAME"] = "BRIDEVEL";
                        detailRow["INSTANCE_TYPE"] = "MASTER";
                        roleNumber = 1;
                        detailRow["ROLE_NUMBER"] = roleNumber;
                        detailTable.Rows.Add(detailRow);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    query.Dispose();
                }
            }
            // Select returns only this request's master rows, so detail rows added inside this
            // loop carry VFIN as their type and are not visited.
            foreach (DataRow masterRow in detailTable.Select("INSTANCE_TYPE = 'MASTER' AND ENTRY_NO = " + inputRow["ENTRY_NO"]))
            {
                userId = masterRow["USER_ID"].ToString();
                roleName = masterRow["ROLE_NAME"].ToString();
                using (Query vfinInstanceQuery = base.NewQuery())
                {
                    try
                    {
                        // The condition on C.ROLE_NAME makes the left outer join return only
                        // instances that have a CONTEXT_INSTANCE row for this role; single quotes
                        // in the role name are doubled so the name stays inside the string
                        // literal.
                        vfinInstanceQuery.Prepare("select I.INSTANCE_NAME AS INSTANCE_NAME, I.INSTANCE_TYPE AS INSTANCE_TYPE, C.ROLE_NAME AS ROLE_NAME from BRIDEVEL.DATABASE_INSTANCE I left outer join BRIDEVEL.CONTEXT_INSTANCE C  on I.INSTANCE_NAME = C.INSTANCE_NAME WHERE I.INSTANCE_TYPE = 'VFIN'  and C.ROLE_NAME = '" + roleName.Replace("'", "''") + "'  ORDER BY C.ROLE_NAME");
                        vfinInstanceQuery.Execute();
                        while (vfinInstanceQuery.Read())
                        {
                            string instanceName = vfinInstanceQuery["INSTANCE_NAME"].ToString();
                            string instanceType = vfinInstanceQuery["INSTANCE_TYPE"].ToString();
                            // A row is added only when LoadAppRole returns a non-empty role; e.g.
                            // an instance linked to the role whose own USER table has no row for
                            // this user returns an empty string and adds nothing.
                            string appRoleName = LoadAppRole(instanceType, instanceName, userId);
                            if (appRoleName != "")
                            {
                                detailRow = (DataRow)detailTable.NewRow();
                                detailRow["ENTRY_NO"] = inputRow["ENTRY_NO"];
                                detailRow["USER_ID"] = userId;
                                // roleNumber is incremented before assignment and is not reset
                                // between users in this pass, so numbers keep rising across the
                                // whole request; e.g. after the user query leaves it at 1, the
                                // first instance row gets 2 and the next, for any user, gets 3.
                                detailRow["ROLE_NUMBER"] = roleNumber += 1;
                                detailRow["ACCOUNT_DISABLED"] = masterRow["ACCOUNT_DISABLED"];
                                detailRow["SINGLE_SIGN_ON_ENABLED"] = masterRow["SINGLE_SIGN_ON_ENABLED"];
                                detailRow["USER_NAME"] = masterRow["USER_NAME"];
                                detailRow["ROLE_NAME"] = masterRow["ROLE_NAME"];
                                detailRow["INSTANCE_NAME"] = instanceName;
                                detailRow["INSTANCE_TYPE"] = instanceType;
                                detailTable.Rows.Add(detailRow);
                            }
                        }
                    }
                    finally
                    {
                        vfinInstanceQuery.Dispose();
                    }
                }
            }
            // AcceptChanges is called on the whole data set, so it covers the input and
            // SECURITY_USER tables as well as the detail rows.
            detailTable.DataSet.AcceptChanges();
            // Second instance pass, the same as the VFIN one but for VTA instances; its numbers
            // continue after the last one the VFIN pass used.
            foreach (DataRow masterRow in detailTable.Select("INSTANCE_TYPE = 'MASTER' AND ENTRY_NO = " + inputRow["ENTRY_NO"]))
            {
                userId = masterRow["USER_ID"].ToString();
                roleName = masterRow["ROLE_NAME"].ToString();
                using (Query vtaInstanceQuery = base.NewQuery())
                {
                    try
                    {
                        vtaInstanceQuery.Prepare("select I.INSTANCE_NAME AS INSTANCE_NAME, I.INSTANCE_TYPE AS INSTANCE_TYPE, C.ROLE_NAME AS ROLE_NAME from BRIDEVEL.DATABASE_INSTANCE I left outer join BRIDEVEL.CONTEXT_INSTANCE C  on I.INSTANCE_NAME = C.INSTANCE_NAME WHERE I.INSTANCE_TYPE = 'VTA'  and C.ROLE_NAME = '" + roleName.Replace("'", "''") + "'  ORDER BY C.ROLE_NAME");
                        vtaInstanceQuery.Execute();
                        while (vtaInstanceQuery.Read())
                        {
                            string instanceName = vtaInstanceQuery["INSTANCE_NAME"].ToString();
                            string instanceType = vtaInstanceQuery["INSTANCE_TYPE"].ToString();
                            string appRoleName = LoadAppRole(instanceType, instanceName, userId);
                            if (appRoleName != "")
                            {
                                detailRow = (DataRow)detailTable.NewRow();
                                detailRow["ENTRY_NO"] = inputRow["ENTRY_NO"];
                                detailRow["USER_ID"] = userId;
                                detailRow["ROLE_NUMBER"] = roleNumber += 1;
                                detailRow["ACCOUNT_DISABLED"] = masterRow["ACCOUNT_DISABLED"];
                                detailRow["SINGLE_SIGN_ON_ENABLED"] = masterRow["SINGLE_SIGN_ON_ENABLED"];
                                detailRow["USER_NAME"] = masterRow["USER_NAME"];
                                detailRow["ROLE_NAME"] = masterRow["ROLE_NAME"];
                                detailRow["INSTANCE_NAME"] = instanceName;
                                detailRow["INSTANCE_TYPE"] = instanceType;
                                detailTable.Rows.Add(detailRow);
                            }
                        }
                    }
                    finally
                    {
                        vtaInstanceQuery.Dispose();
                    }
                }
            }
            detailTable.DataSet.AcceptChanges();
        }

        /// <summary>
        /// Returns the user's ROLE_NAME from the named instance's own BRIDEVEL.USER table, or an
        /// empty string when Helpers supplies no query object or no row matches. The finally block
        /// disposes the query object even when the result is returned from inside the try.
        /// </summary>
        private string LoadAppRole(string instanceType, string instanceName, string userID)
        {
            IGeneralQuery generalQuery = null;
            try
            {
                generalQuery = Helpers.GetGeneralQueryObject(instanceType, instanceName);
                if (generalQuery != null)
                {
                    // A null userID becomes an empty string before quotes are doubled, so Replace
                    // is never called on null.
                    generalQuery.Prepare("BROWSE", "select ROLE_NAME from BRIDEVEL.USER USER_INFO where USER_ID = '" + (userID ?? "").Replace("'", "''") + "'");
                    generalQuery.Execute("BROWSE");
                    if (generalQuery.DataSet.Tables[0].Rows.Count > 0)
                    {
                        // Only the first matching row is read.
                        return ((DataRow)generalQuery.DataSet.Tables[0].Rows[0]).ToString("ROLE_NAME");
                    }
                }
            }
            finally
            {
                if (generalQuery != null)
                {
                    generalQuery.Dispose();
                }
            }
            return string.Empty;
        }
   }
}
