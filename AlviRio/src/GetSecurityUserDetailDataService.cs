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
            TableDefinition tableDefinition1 = base.DeclareService("BRIDEVEL", "GET_SECURITY_USER_DETAIL", new string[] { "ENTRY_NO" });
            tableDefinition1.AddColumn("ENTRY_NO", typeof(int));
            tableDefinition1.AddColumn("USER_EXPR", typeof(string));
            TableDefinition tableDefinition11 = tableDefinition1.AddChildTable("SECURITY_USER_ROLE", new string[] { "ENTRY_NO", "USER_ID" });
            tableDefinition11.AddColumn("ENTRY_NO", typeof(int));
            tableDefinition11.AddColumn("USER_ID", typeof(string));
            tableDefinition11.AddColumn("ROLE_NAME", typeof(string));
            tableDefinition11.AddColumn("ACCOUNT_DISABLED", typeof(bool));
            tableDefinition11.AddColumn("SINGLE_SIGN_ON_ENABLED", typeof(bool));
            tableDefinition11.AddColumn("USER_NAME", typeof(string));
            tableDefinition11.AddColumn("OPTIONS_STATUS", typeof(bool));
            tableDefinition11.AddColumn("CUSTOMIZE_STATUS", typeof(bool));
            tableDefinition11.AddColumn("SET_PERMISSIONS_STATUS", typeof(bool));
            tableDefinition11.AddColumn("CLEAR_SETTINGS_STATUS", typeof(bool));
            tableDefinition11.AddColumn("PASSWORD_ALENGTH", typeof(int));
            tableDefinition11.AddColumn("PASSWORD_NLENGTH", typeof(int));
            tableDefinition11.AddColumn("PASSWORD_INTERVAL", typeof(int));
            tableDefinition11.AddColumn("PASSWORD_FAILS", typeof(int));
            tableDefinition11.AddColumn("PASSWORD_REUSE", typeof(int));
            tableDefinition11.AddColumn("PASSWORD_SIM", typeof(bool));
            TableDefinition tableDefinition12 = tableDefinition11.AddChildTable("SECURITY_USER_ROLE_DOMAIN", new string[] { "ENTRY_NO", "USER_ID", "DOMAIN", "INSTANCE_NAME" });
            tableDefinition12.AddColumn("ENTRY_NO", typeof(int));
            tableDefinition12.AddColumn("USER_ID", typeof(string));
            tableDefinition12.AddColumn("DOMAIN", typeof(string));
            tableDefinition12.AddColumn("DOMAIN_DESCRIPTION", typeof(string));
            tableDefinition12.AddColumn("INSTANCE_TYPE", typeof(string));
            tableDefinition12.AddColumn("INSTANCE_NAME", typeof(string));
            base.InputLevelCount = 1;
        }
        protected override void OnBeforeExecute(DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

        protected override void OnExecuteRow(string tableName, DataRow dataRow)
        {
            base.OnExecuteRow(tableName, dataRow);
            if (tableName == "GET_SECURITY_USER_DETAIL")
            {
                GetSecurityUserDetail(dataRow);
                foreach (DataRow row in dataRow.Table.DataSet.Tables["SECURITY_USER_ROLE"].Rows)
                {
                    foreach (object obj in row.Table.Columns)
                    {
                        DataColumn column = (DataColumn)obj;
                    }
                    foreach (DataRow row2 in row.GetChildRows("SECURITY_USER_ROLE_DOMAIN"))
                    {
                        foreach (object obj in row2.Table.Columns)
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
            string str = inputRow.ToString("USER_EXPR");
            string whereCondition = "";
            int passwordALength = 0;
            int passwordNLength = 0;
            int passwordInterval = 0;
            int passwordFails = 0;
            int passwordReuse = 0;
            bool passwordSIM = false;
            DataTable table = (DataTable)inputRow.Table.DataSet.Tables["SECURITY_USER_ROLE"];
            DataTable table2 = (DataTable)inputRow.Table.DataSet.Tables["SECURITY_USER_ROLE_DOMAIN"];
            DataRow row = null;
            DataRow row2 = null;
            if (str.Length > 0)
            {
                RangeParser parser = new RangeParser("U.USER_ID", str);
                whereCondition = " where " + parser.WherePhrase;
            }
            using (Query query = base.NewQuery())
            {
                try
                {
                    query.Prepare("select U.USER_ID AS USER_ID, U.USER_NAME AS USER_NAME, U.ROLE_NAME AS ROLE_NAME,  U.ACCOUNT_DISABLED AS ACCOUNT_DISABLED, U.SINGLE_SIGN_ON_ENABLED AS SINGLE_SIGN_ON_ENABLED,  R.PASSWORD_ALENGTH AS PASSWORD_ALENGTH, R.PASSWORD_NLENGTH AS PASSWORD_NLENGTH,  R.PASSWORD_SIM AS PASSWORD_SIM, R.PASSWORD_INTERVAL AS PASSWORD_INTERVAL, R.PASSWORD_REUSE AS PASSWORD_REUSE,  R.PASSWORD_FAILS AS PASSWORD_FAILS from BRIDEVEL.USER U  left outer join BRIDEVEL.ROLE R  on U.ROLE_NAME = R.ROLE_NAME " + whereCondition + " order by U.USER_ID");
                    query.Execute();
                    while (query.Read())
                    {
                        row = (DataRow)table.NewRow();
                        row["ENTRY_NO"] = inputRow["ENTRY_NO"];
                        row["USER_ID"] = query["USER_ID"];
                        row["ACCOUNT_DISABLED"] = query["ACCOUNT_DISABLED"];
                        row["SINGLE_SIGN_ON_ENABLED"] = query["SINGLE_SIGN_ON_ENABLED"];
                        row["USER_NAME"] = query["USER_NAME"];
                        row["ROLE_NAME"] = query["ROLE_NAME"];
                        int.TryParse(query["PASSWORD_ALENGTH"].ToString(), out passwordALength);
                        row["PASSWORD_ALENGTH"] = passwordALength;
                        int.TryParse(query["PASSWORD_NLENGTH"].ToString(), out passwordNLength);
                        row["PASSWORD_NLENGTH"] = passwordNLength;
                        int.TryParse(query["PASSWORD_INTERVAL"].ToString(), out passwordInterval);
                        row["PASSWORD_INTERVAL"] = passwordInterval;
                        int.TryParse(query["PASSWORD_REUSE"].ToString(), out passwordReuse);
                        row["PASSWORD_REUSE"] = passwordReuse;
                        int.TryParse(query["PASSWORD_FAILS"].ToString(), out passwordFails);
                        row["PASSWORD_FAILS"] = passwordFails;
                        try
                        {
                            passwordSIM = Convert.ToBoolean(query["PASSWORD_SIM"]);
                        }
                        catch
                        {
                            passwordSIM = false;
                        }
                        row["PASSWORD_SIM"] = passwordSIM;
                        table.Rows.Add(row);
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
            foreach (DataRow row3 in table.Select("ENTRY_NO = " + inputRow["ENTRY_NO"]))
            {
                using (Query query2 = base.NewQuery())
                {
                    row3["OPTIONS_STATUS"] = true;
                    row3["CUSTOMIZE_STATUS"] = true;
                    row3["SET_PERMISSIONS_STATUS"] = true;
                    row3["CLEAR_SETTINGS_STATUS"] = true;
                    try
                    {
                        string str5 = DataTable.FormatExpression(" AND ROLE_NAME = '{0}'", new object[] { row3["ROLE_NAME"].ToString() });
                        query2.Prepare("select COMMAND_ID, PERMISSION_TYPE from BRIDEVEL.COMMAND_PERMISSION  WHERE COMMAND_ID LIKE 'Tools.%' " + str5 + " order by COMMAND_ID");
                        query2.Execute();
                        while (query2.Read())
                        {
                            string str6 = query2["COMMAND_ID"].ToString();
                            string str7 = query2["PERMISSION_TYPE"].ToString();
                            switch (str6)
                            {
                                case "Tools.Customize":
                                    if (str7 == "NONE")
                                    {
                                        row3["CUSTOMIZE_STATUS"] = false;
                                    }
                                    break;

                                case "Tools.SetPermissions":
                                    if (str7 == "NONE")
                                    {
                                        row3["SET_PERMISSIONS_STATUS"] = false;
                                    }
                                    break;

                                case "Tools.Options":
                                    if (str7 == "NONE")
                                    {
                                        row3["OPTIONS_STATUS"] = false;
                                    }
                                    break;

                                case "Tools.ClearSettings":
                                    if (str7 == "NONE")
                                    {
                                        row3["CLEAR_SETTINGS_STATUS"] = false;
                                    }
                                    break;
                            }
                        }
                    }
                    finally
                    {
                        query2.Dispose();
                    }
                }
            }
            foreach (DataRow row4 in table.Select("ENTRY_NO = " + inputRow["ENTRY_NO"]))
            {
                string str3 = "";
                using (Query query3 = base.NewQuery())
                {
                    try
                    {
                        string str8 = DataTable.FormatExpression("C.ROLE_NAME = '{0}'", new object[] { row4["ROLE_NAME"].ToString() });
                        query3.Prepare("NATIVE_SYNTAX:select C.DOMAIN_NAME AS DOMAIN_NAME, C.DESCRIPTION AS DESCRIPTION,  I.INSTANCE_NAME AS INSTANCE_NAME, D.INSTANCE_TYPE AS INSTANCE_TYPE  from BRIDEVEL_LOGIN_CONTEXT C left outer join BRIDEVEL_CONTEXT_INSTANCE I  on I.ROLE_NAME = C.ROLE_NAME and I.DOMAIN_NAME = C.DOMAIN_NAME left outer join BRIDEVEL_DATABASE_INSTANCE D  on D.INSTANCE_NAME = I.INSTANCE_NAME  WHERE " + str8 + " order by C.DOMAIN_NAME");
                        query3.Execute();
                        while (query3.Read())
                        {
                            string str9 = query3["INSTANCE_NAME"].ToString();
                            string str10 = query3["INSTANCE_TYPE"].ToString();
                            string str11 = query3["DOMAIN_NAME"].ToString();
                            string str12 = query3["DESCRIPTION"].ToString();
                            if (str11 == str3)
                            {
                                str11 = "";
                                str12 = "";
                            }
                            else
                            {
                                str3 = str11;
                            }
                            row2 = (DataRow)table2.NewRow();
                            row2["ENTRY_NO"] = inputRow["ENTRY_NO"];
                            row2["USER_ID"] = row4["USER_ID"].ToString();
                            row2["INSTANCE_NAME"] = str9;
                            row2["INSTANCE_TYPE"] = str10;
                            row2["DOMAIN"] = query3["DOMAIN_NAME"].ToString();
                            row2["DOMAIN_DESCRIPTION"] = str12;
                            table2.Rows.Add(row2);
                        }
                    }
                    finally
                    {
                        query3.Dispose();
                    }
                }
            }
        }
    }
}
