/*
 * For each GET_SECURITY_USER_DETAIL input row, fills two child tables. SECURITY_USER_ROLE gets one
 * row per user from BRIDEVEL.USER together with the joined role's password settings, and
 * SECURITY_USER_ROLE_DOMAIN gets the login contexts and database instances of each user's role.
 * OnExecuteRow calls GetSecurityUserDetail, which runs three passes in order: the user query, then
 * a COMMAND_PERMISSION query per user that sets four Tools flags, then a domain query per user.
 * The second and third passes find the first pass's rows by ENTRY_NO, so the user query must run
 * first.
 */
namespace AlviRio
{
    using Bridevel.Data;
    using Bridevel.DataLogic;
    using System;
    using System.ComponentModel;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class GetSecurityUserDetailDataService : DataService
    {
        public GetSecurityUserDetailDataService()
        {
            // ENTRY_NO keys each input row and is copied into every child row, tying results to
            // the request that produced them; USER_EXPR is an optional range expression over user
            // IDs.
            TableDefinition services = base.DeclareService("BRIDEVEL", "GET_SECURITY_USER_DETAIL", new string[] { "ENTRY_NO" });
            services.AddColumn("ENTRY_NO", typeof(int));
            services.AddColumn("USER_EXPR", typeof(string));
            // User rows are keyed by ENTRY_NO plus USER_ID, which keeps results of separate input
            // rows apart in the shared table.
            TableDefinition userRoles = services.AddChildTable("SECURITY_USER_ROLE", new string[] { "ENTRY_NO", "USER_ID" });
            userRoles.AddColumn("ENTRY_NO", typeof(int));
            userRoles.AddColumn("USER_ID", typeof(string));
            userRoles.AddColumn("ROLE_NAME", typeof(string));
            userRoles.AddColumn("ACCOUNT_DISABLED", typeof(bool));
            userRoles.AddColumn("SINGLE_SIGN_ON_ENABLED", typeof(bool));
            userRoles.AddColumn("USER_NAME", typeof(string));
            // The four status columns are not filled by the user query; the second pass in
            // GetSecurityUserDetail sets them.
            userRoles.AddColumn("OPTIONS_STATUS", typeof(bool));
            userRoles.AddColumn("CUSTOMIZE_STATUS", typeof(bool));
            userRoles.AddColumn("SET_PERMISSIONS_STATUS", typeof(bool));
            userRoles.AddColumn("CLEAR_SETTINGS_STATUS", typeof(bool));
            // The password columns come from the joined ROLE row and fall back to 0 or false when
            // the user's role has no ROLE row.
            userRoles.AddColumn("PASSWORD_ALENGTH", typeof(int));
            userRoles.AddColumn("PASSWORD_NLENGTH", typeof(int));
            userRoles.AddColumn("PASSWORD_INTERVAL", typeof(int));
            userRoles.AddColumn("PASSWORD_FAILS", typeof(int));
            userRoles.AddColumn("PASSWORD_REUSE", typeof(int));
            userRoles.AddColumn("PASSWORD_SIM", typeof(bool));
            // Domain rows extend the user key with DOMAIN and INSTANCE_NAME, so one domain can
            // carry several instance rows for the same user.
            TableDefinition domains = userRoles.AddChildTable("SECURITY_USER_ROLE_DOMAIN", new string[] { "ENTRY_NO", "USER_ID", "DOMAIN", "INSTANCE_NAME" });
            domains.AddColumn("ENTRY_NO", typeof(int));
            domains.AddColumn("USER_ID", typeof(string));
            domains.AddColumn("DOMAIN", typeof(string));
            domains.AddColumn("DOMAIN_DESCRIPTION", typeof(string));
            domains.AddColumn("INSTANCE_TYPE", typeof(string));
            domains.AddColumn("INSTANCE_NAME", typeof(string));
            base.InputLevelCount = 1;
        }
        protected override void OnBeforeExecute(DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

        protected override void OnExecuteRow(string tableName, DataRow dataRow)
        {
            base.OnExecuteRow(tableName, dataRow);
            // Only rows of the top service table start the lookup; child rows reaching this hook
            // get only the base handling.
            if (tableName == "GET_SECURITY_USER_DETAIL")
            {
                GetSecurityUserDetail(dataRow);
                foreach (DataRow userRoleRow in dataRow.Table.DataSet.Tables["SECURITY_USER_ROLE"].Rows)
                {
                    foreach (object obj in userRoleRow.Table.Columns)
                    {
                        DataColumn column = (DataColumn)obj;
                    }
                    foreach (DataRow domainRow in userRoleRow.GetChildRows("SECURITY_USER_ROLE_DOMAIN"))
                    {
                        foreach (object obj in domainRow.Table.Columns)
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

        private void GetSecurityUserDetail(DataRow inputRow)
        {
            // An empty USER_EXPR leaves whereCondition empty, so every user in BRIDEVEL.USER is
            // returned.
            string userExpr = inputRow.ToString("USER_EXPR");
            string whereCondition = "";
            // These are reused for every user, but TryParse sets its out value to 0 on failure, so
            // a null or non-numeric column stores 0 rather than the previous user's value.
            int passwordALength = 0;
            int passwordNLength = 0;
            int passwordInterval = 0;
            int passwordFails = 0;
            int passwordReuse = 0;
            bool passwordSIM = false;
            DataTable userRoleTable = (DataTable)inputRow.Table.DataSet.Tables["SECURITY_USER_ROLE"];
            DataTable domainTable = (DataTable)inputRow.Table.DataSet.Tables["SECURITY_USER_ROLE_DOMAIN"];
            DataRow userRoleRow = null;
            DataRow domainRow = null;
            if (userExpr.Length > 0)
            {
                // The parser is bound to the U alias that the query below gives BRIDEVEL.USER.
                RangeParser parser = new RangeParser("U.USER_ID", userExpr);
                whereCondition = " where " + parser.WherePhrase;
            }
            using (Query query = base.NewQuery())
            {
                try
                {
                    // The left outer join keeps users whose ROLE_NAME has no ROLE row; for them
                    // every R column is null and the parsing below supplies defaults. Rows come
                    // back ordered by USER_ID.
                    query.Prepare("select U.USER_ID AS USER_ID, U.USER_NAME AS USER_NAME, U.ROLE_NAME AS ROLE_NAME,  U.ACCOUNT_DISABLED AS ACCOUNT_DISABLED, U.SINGLE_SIGN_ON_ENABLED AS SINGLE_SIGN_ON_ENABLED,  R.PASSWORD_ALENGTH AS PASSWORD_ALENGTH, R.PASSWORD_NLENGTH AS PASSWORD_NLENGTH,  R.PASSWORD_SIM AS PASSWORD_SIM, R.PASSWORD_INTERVAL AS PASSWORD_INTERVAL, R.PASSWORD_REUSE AS PASSWORD_REUSE,  R.PASSWORD_FAILS AS PASSWORD_FAILS from BRIDEVEL.USER U  left outer join BRIDEVEL.ROLE R  on U.ROLE_NAME = R.ROLE_NAME " + whereCondition + " order by U.USER_ID");
                    query.Execute();
                    while (query.Read())
                    {
                        userRoleRow = (DataRow)userRoleTable.NewRow();
                        // ENTRY_NO copied from the input row is what the later Select calls filter
                        // on to find this request's users.
                        userRoleRow["ENTRY_NO"] = inputRow["ENTRY_NO"];
                        userRoleRow["USER_ID"] = query["USER_ID"];
                        userRoleRow["ACCOUNT_DISABLED"] = query["ACCOUNT_DISABLED"];
                        userRoleRow["SINGLE_SIGN_ON_ENABLED"] = query["SINGLE_SIGN_ON_ENABLED"];
                        userRoleRow["USER_NAME"] = query["USER_NAME"];
                        userRoleRow["ROLE_NAME"] = query["ROLE_NAME"];
                        // Values go through ToString and then TryParse so that nulls and provider
                        // numeric types both end as an int; e.g. a null PASSWORD_ALENGTH gives an
                        // empty string, which fails to parse and stores 0.
                        int.TryParse(query["PASSWORD_ALENGTH"].ToString(), out passwordALength);
                        userRoleRow["PASSWORD_ALENGTH"] = passwordALength;
                        int.TryParse(query["PASSWORD_NLENGTH"].ToString(), out passwordNLength);
                        userRoleRow["PASSWORD_NLENGTH"] = passwordNLength;
                        int.TryParse(query["PASSWORD_INTERVAL"].ToString(), out passwordInterval);
                        userRoleRow["PASSWORD_INTERVAL"] = passwordInterval;
                        int.TryParse(query["PASSWORD_REUSE"].ToString(), out passwordReuse);
                        userRoleRow["PASSWORD_REUSE"] = passwordReuse;
                        int.TryParse(query["PASSWORD_FAILS"].ToString(), out passwordFails);
                        userRoleRow["PASSWORD_FAILS"] = passwordFails;
                        try
                        {
                            // Convert.ToBoolean throws on a database null, so the catch turns a
                            // missing or unconvertible value into false.
                            passwordSIM = Convert.ToBoolean(query["PASSWORD_SIM"]);
                        }
                        catch
                        {
                            passwordSIM = false;
                        }
                        userRoleRow["PASSWORD_SIM"] = passwordSIM;
                        userRoleTable.Rows.Add(userRoleRow);
                        query["ROLE_NAME"].ToString();
                        query["USER_ID"].ToString();
                        query["USER_NAME"].ToString();
                        try
                        {
                            Convert.ToBoolean(query["SINGLE_SIGN_ON_ENABLED"]);
                        }
                        catch
                        {
                        }
                        try
                        {
                            Convert.ToBoolean(query["ACCOUNT_DISABLED"]);
                        }
                        catch
                        {
                        }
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
            // Second pass: selects only the user rows added for this request, since rows from
            // other input rows share the table with a different ENTRY_NO.
            foreach (DataRow roleRow in userRoleTable.Select("ENTRY_NO = " + inputRow["ENTRY_NO"]))
            {
                using (Query permissionQuery = base.NewQuery())
                {
                    // All four flags start true; one becomes false only when the role has that
                    // command with PERMISSION_TYPE NONE, so a role with no Tools rows keeps all
                    // four true.
                    roleRow["OPTIONS_STATUS"] = true;
                    roleRow["CUSTOMIZE_STATUS"] = true;
                    roleRow["SET_PERMISSIONS_STATUS"] = true;
                    roleRow["CLEAR_SETTINGS_STATUS"] = true;
                    try
                    {
                        // The role name is formatted into an extra condition appended after the
                        // LIKE 'Tools.%' filter, restricting rows to this user's role.
                        string roleFilter = DataTable.FormatExpression(" AND ROLE_NAME = '{0}'", new object[] { roleRow["ROLE_NAME"].ToString() });
                        permissionQuery.Prepare("select COMMAND_ID, PERMISSION_TYPE from BRIDEVEL.COMMAND_PERMISSION  WHERE COMMAND_ID LIKE 'Tools.%' " + roleFilter + " order by COMMAND_ID");
                        permissionQuery.Execute();
                        while (permissionQuery.Read())
                        {
                            string commandId = permissionQuery["COMMAND_ID"].ToString();
                            string permissionType = permissionQuery["PERMISSION_TYPE"].ToString();
                            // Other Tools commands, and permission types other than NONE, leave
                            // the flags as they are; e.g. Tools.Options with NONE sets
                            // OPTIONS_STATUS false, while Tools.Options with any other type keeps
                            // it true.
                            switch (commandId)
                            {
                                case "Tools.Customize":
                                    if (permissionType == "NONE")
                                    {
                                        roleRow["CUSTOMIZE_STATUS"] = false;
                                    }
                                    break;

                                case "Tools.SetPermissions":
                                    if (permissionType == "NONE")
                                    {
                                        roleRow["SET_PERMISSIONS_STATUS"] = false;
                                    }
                                    break;

                                case "Tools.Options":
                                    if (permissionType == "NONE")
                                    {
                                        roleRow["OPTIONS_STATUS"] = false;
                                    }
                                    break;

                                case "Tools.ClearSettings":
                                    if (permissionType == "NONE")
                                    {
                                        roleRow["CLEAR_SETTINGS_STATUS"] = false;
                                    }
                                    break;
                            }
                        }
                    }
                    finally
                    {
                        permissionQuery.Dispose();
                    }
                }
            }
            // Third pass: each user row of this request gets the login contexts of its role, with
            // the instance and instance type linked to each context.
            foreach (DataRow roleRow in userRoleTable.Select("ENTRY_NO = " + inputRow["ENTRY_NO"]))
            {
                // prevDomain is reset for each user, so the blanking of repeated domains below
                // applies only within one user's rows.
                string prevDomain = "";
                using (Query domainQuery = base.NewQuery())
                {
                    try
                    {
                        string roleFilter = DataTable.FormatExpression("C.ROLE_NAME = '{0}'", new object[] { roleRow["ROLE_NAME"].ToString() });
                        // The left outer joins keep contexts with no linked instance; for those,
                        // INSTANCE_NAME and INSTANCE_TYPE read as empty strings. Ordering by
                        // DOMAIN_NAME puts repeats of a domain next to each other.
                        domainQuery.Prepare("NATIVE_SYNTAX:select C.DOMAIN_NAME AS DOMAIN_NAME, C.DESCRIPTION AS DESCRIPTION,  I.INSTANCE_NAME AS INSTANCE_NAME, D.INSTANCE_TYPE AS INSTANCE_TYPE  from BRIDEVEL_LOGIN_CONTEXT C left outer join BRIDEVEL_CONTEXT_INSTANCE I  on I.ROLE_NAME = C.ROLE_NAME and I.DOMAIN_NAME = C.DOMAIN_NAME left outer join BRIDEVEL_DATABASE_INSTANCE D  on D.INSTANCE_NAME = I.INSTANCE_NAME  WHERE " + roleFilter + " order by C.DOMAIN_NAME");
                        domainQuery.Execute();
                        while (domainQuery.Read())
                        {
                            string instanceName = domainQuery["INSTANCE_NAME"].ToString();
                            string instanceType = domainQuery["INSTANCE_TYPE"].ToString();
                            string domainName = domainQuery["DOMAIN_NAME"].ToString();
                            string domainDescription = domainQuery["DESCRIPTION"].ToString();
                            // Because rows are sorted by domain, only the first row of each domain
                            // keeps its description; e.g. domains A, A, B give descriptions on
                            // rows one and three and an empty one on row two.
                            if (domainName == prevDomain)
                            {
                                domainName = "";
                                domainDescription = "";
                            }
                            else
                            {
                                prevDomain = domainName;
                            }
                            domainRow = (DataRow)domainTable.NewRow();
                            domainRow["ENTRY_NO"] = inputRow["ENTRY_NO"];
                            domainRow["USER_ID"] = roleRow["USER_ID"].ToString();
                            domainRow["INSTANCE_NAME"] = instanceName;
                            domainRow["INSTANCE_TYPE"] = instanceType;
                            // DOMAIN is read again from the query rather than from domainName, so
                            // it stays filled on repeated rows and the row key stays complete;
                            // only DOMAIN_DESCRIPTION is blanked.
                            domainRow["DOMAIN"] = domainQuery["DOMAIN_NAME"].ToString();
                            domainRow["DOMAIN_DESCRIPTION"] = domainDescription;
                            domainTable.Rows.Add(domainRow);
                        }
                    }
                    finally
                    {
                        domainQuery.Dispose();
                    }
                }
            }
        }
    }
}
