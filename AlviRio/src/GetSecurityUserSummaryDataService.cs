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
            TableDefinition tableDefinition1 = base.DeclareService("BRIDEVEL", "GET_SECURITY_USER_SUMMARY", new string[] { "ENTRY_NO" });
            tableDefinition1.AddColumn("ENTRY_NO", typeof(int));
            tableDefinition1.AddColumn("USER_ID", typeof(string));
            tableDefinition1.AddColumn("USER_EXPR", typeof(string));
            TableDefinition tableDefinition11 = tableDefinition1.AddChildTable("SECURITY_USER", new string[] { "ENTRY_NO", "USER_ID" });
            tableDefinition11.AddColumn("ENTRY_NO", typeof(int));
            tableDefinition11.AddColumn("USER_ID", typeof(string));
            TableDefinition tableDefinition12 = tableDefinition11.AddChildTable("SECURITY_USER_DETAIL", new string[] { "ENTRY_NO", "USER_ID", "ROLE_NUMBER" });
            tableDefinition12.AddColumn("ENTRY_NO", typeof(int));
            tableDefinition12.AddColumn("USER_ID", typeof(string));
            tableDefinition12.AddColumn("ROLE_NUMBER", typeof(string));
            tableDefinition12.AddColumn("ROLE_NAME", typeof(string));
            tableDefinition12.AddColumn("ACCOUNT_DISABLED", typeof(bool));
            tableDefinition12.AddColumn("SINGLE_SIGN_ON_ENABLED", typeof(bool));
            tableDefinition12.AddColumn("INSTANCE_TYPE", typeof(string));
            tableDefinition12.AddColumn("INSTANCE_NAME", typeof(string));
            tableDefinition12.AddColumn("USER_NAME", typeof(string));
            base.InputLevelCount = 1;
        }
        protected override void OnBeforeExecute(DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

        protected override void OnExecuteRow(string tableName, DataRow dataRow)
        {
            base.OnExecuteRow(tableName, dataRow);
            if (tableName == "GET_SECURITY_USER_SUMMARY")
            {
                GetSecurityUserSummary(dataRow);
                foreach (DataRow row in dataRow.Table.DataSet.Tables[1].Rows)
                {
                    foreach (object obj in row.Table.Columns)
                    {
                        DataColumn column = (DataColumn)obj;
                    }
                    foreach (DataRow row2 in row.GetChildRows("SECURITY_USER_DETAIL"))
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

        private void GetSecurityUserSummary(DataRow inputRow)
        {
            string str = inputRow.ToString("USER_ID");
            string expressionFuzzy = inputRow.ToString("USER_EXPR");
            string whereCondition = "";
            string str3 = "";
            int num = 1;
            DataTable table = (DataTable)inputRow.Table.DataSet.Tables["SECURITY_USER"];
            DataTable table2 = (DataTable) inputRow.Table.DataSet.Tables["SECURITY_USER_DETAIL"];
            DataRow row = null;
            DataRow row2 = null;
            if (expressionFuzzy.Length > 0)
            {
                RangeParser parser = new RangeParser("USER_ID", expressionFuzzy);
                whereCondition = " where " + parser.WherePhrase;
            }
            using (Query query = base.NewQuery())
            {
                try
                {
                    query.Prepare("select USER_ID, USER_NAME, ROLE_NAME, ACCOUNT_DISABLED, SINGLE_SIGN_ON_ENABLED from BRIDEVEL.USER USER_INFO " + whereCondition + " order by USER_ID");
                    query.Execute();
                    while (query.Read())
                    {
                        row = (DataRow)table.NewRow();
                        row["ENTRY_NO"] = inputRow["ENTRY_NO"];
                        row["USER_ID"] = query["USER_ID"];
                        table.Rows.Add(row);
                        row2 = (DataRow)table2.NewRow();
                        row2["ENTRY_NO"] = inputRow["ENTRY_NO"];
                        row2["USER_ID"] = query["USER_ID"];
                        row2["ACCOUNT_DISABLED"] = query["ACCOUNT_DISABLED"];
                        row2["SINGLE_SIGN_ON_ENABLED"] = query["SINGLE_SIGN_ON_ENABLED"];
                        row2["USER_NAME"] = query["USER_NAME"];
                        row2["ROLE_NAME"] = query["ROLE_NAME"];
                        row2["INSTANCE_NAME"] = "BRIDEVEL";
                        row2["INSTANCE_TYPE"] = "MASTER";
                        num = 1;
                        row2["ROLE_NUMBER"] = num;
                        table2.Rows.Add(row2);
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
            foreach (DataRow row3 in table2.Select("INSTANCE_TYPE = 'MASTER' AND ENTRY_NO = " + inputRow["ENTRY_NO"]))
            {
                str = row3["USER_ID"].ToString();
                str3 = row3["ROLE_NAME"].ToString();
                using (Query query2 = base.NewQuery())
                {
                    try
                    {
                        query2.Prepare("select I.INSTANCE_NAME AS INSTANCE_NAME, I.INSTANCE_TYPE AS INSTANCE_TYPE, C.ROLE_NAME AS ROLE_NAME from BRIDEVEL.DATABASE_INSTANCE I left outer join BRIDEVEL.CONTEXT_INSTANCE C  on I.INSTANCE_NAME = C.INSTANCE_NAME WHERE I.INSTANCE_TYPE = 'VFIN'  and C.ROLE_NAME = '" + str3.Replace("'", "''") + "'  ORDER BY C.ROLE_NAME");
                        query2.Execute();
                        while (query2.Read())
                        {
                            string str4 = query2["INSTANCE_NAME"].ToString();
                            string instanceType = query2["INSTANCE_TYPE"].ToString();
                            string str6 = LoadAppRole(instanceType, str4, str);
                            if (str6 != "")
                            {
                                row2 = (DataRow)table2.NewRow();
                                row2["ENTRY_NO"] = inputRow["ENTRY_NO"];
                                row2["USER_ID"] = str;
                                row2["ROLE_NUMBER"] = num += 1;
                                row2["ACCOUNT_DISABLED"] = row3["ACCOUNT_DISABLED"];
                                row2["SINGLE_SIGN_ON_ENABLED"] = row3["SINGLE_SIGN_ON_ENABLED"];
                                row2["USER_NAME"] = row3["USER_NAME"];
                                row2["ROLE_NAME"] = row3["ROLE_NAME"];
                                row2["INSTANCE_NAME"] = str4;
                                row2["INSTANCE_TYPE"] = instanceType;
                                table2.Rows.Add(row2);
                            }
                        }
                    }
                    finally
                    {
                        query2.Dispose();
                    }
                }
            }
            table2.DataSet.AcceptChanges();
            foreach (DataRow row4 in table2.Select("INSTANCE_TYPE = 'MASTER' AND ENTRY_NO = " + inputRow["ENTRY_NO"]))
            {
                str = row4["USER_ID"].ToString();
                str3 = row4["ROLE_NAME"].ToString();
                using (Query query3 = base.NewQuery())
                {
                    try
                    {
                        query3.Prepare("select I.INSTANCE_NAME AS INSTANCE_NAME, I.INSTANCE_TYPE AS INSTANCE_TYPE, C.ROLE_NAME AS ROLE_NAME from BRIDEVEL.DATABASE_INSTANCE I left outer join BRIDEVEL.CONTEXT_INSTANCE C  on I.INSTANCE_NAME = C.INSTANCE_NAME WHERE I.INSTANCE_TYPE = 'VTA'  and C.ROLE_NAME = '" + str3.Replace("'", "''") + "'  ORDER BY C.ROLE_NAME");
                        query3.Execute();
                        while (query3.Read())
                        {
                            string str7 = query3["INSTANCE_NAME"].ToString();
                            string str8 = query3["INSTANCE_TYPE"].ToString();
                            string str9 = LoadAppRole(str8, str7, str);
                            if (str9 != "")
                            {
                                row2 = (DataRow)table2.NewRow();
                                row2["ENTRY_NO"] = inputRow["ENTRY_NO"];
                                row2["USER_ID"] = str;
                                row2["ROLE_NUMBER"] = num += 1;
                                row2["ACCOUNT_DISABLED"] = row4["ACCOUNT_DISABLED"];
                                row2["SINGLE_SIGN_ON_ENABLED"] = row4["SINGLE_SIGN_ON_ENABLED"];
                                row2["USER_NAME"] = row4["USER_NAME"];
                                row2["ROLE_NAME"] = row4["ROLE_NAME"];
                                row2["INSTANCE_NAME"] = str7;
                                row2["INSTANCE_TYPE"] = str8;
                                table2.Rows.Add(row2);
                            }
                        }
                    }
                    finally
                    {
                        query3.Dispose();
                    }
                }
            }
            table2.DataSet.AcceptChanges();
        }

        private string LoadAppRole(string instanceType, string instanceName, string userID)
        {
            IGeneralQuery generalQuery = null;
            try
            {
                generalQuery = Helpers.GetGeneralQueryObject(instanceType, instanceName);
                if (generalQuery != null)
                {
                    generalQuery.Prepare("BROWSE", "select ROLE_NAME from BRIDEVEL.USER USER_INFO where USER_ID = '" + (userID ?? "").Replace("'", "''") + "'");
                    generalQuery.Execute("BROWSE");
                    if (generalQuery.DataSet.Tables[0].Rows.Count > 0)
                    {
                        return ((DataRow)generalQuery.DataSet.Tables[0].Rows[0]).ToString("ROLE_NAME");
                    }
                }
            }
            finally
            {
                if (generalQuery != null)
                {
                    ((IDisposable)generalQuery).Dispose();
                }
            }
            return string.Empty;
        }
   }
}
