#define DATASPACE_36
#if DATASPACE_36
#define DATASPACE_GTEQ_362
#endif
using System;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Data*/GetUserProgramAuthorityDataService : DataService
 {
  #region Members

  private Bridevel.Vmfg.Shared.Utility utility = new Bridevel.Vmfg.Shared.Utility()
   ;
  #endregion

  public /*Data*/GetUserProgramAuthorityDataService()
  {
   TableDefinition tableDefinition;

    // get the non-database table
    tableDefinition = base.DeclareService("SHARED", "USER_PGM_AUTHORITY", "ENTRY_NO");
    tableDefinition.AddColumn("ENTRY_NO", typeof(System.Int32));
    tableDefinition.AddColumn("USER_ID", typeof(System.String));
    tableDefinition.AddColumn("PROGRAM_ID", typeof(System.String));
    tableDefinition.AddColumn("PROGRAM_COMPONENT", typeof(System.String));

     TableDefinition resultTableDefinition = tableDefinition.AddChildTable("USER_PGM_AUTHORITY_RESULT", "ENTRY_NO", "USER_ID", "PROGRAM_ID", "PROGRAM_COMPONENT");
      resultTableDefinition.AddColumn("ENTRY_NO", typeof(System.Int32));
      resultTableDefinition.AddColumn("USER_ID", typeof(System.String));
      resultTableDefinition.AddColumn("PROGRAM_ID", typeof(System.String));
      resultTableDefinition.AddColumn("PROGRAM_COMPONENT", typeof(System.String));
      resultTableDefinition.AddColumn("PERMISSION", typeof(System.String));
      resultTableDefinition.AddColumn("PROFILE_STRING", typeof(System.String));
  }

  #region protected virtual void OnBeforeExecute(DataSet dataSet)
  protected override void OnBeforeExecute(DataSet dataSet)
  {
   base.OnBeforeExecute(dataSet);
  }
  #endregion
  #region protected virtual void OnExecuteRow(string tableName, DataRow dataRow)
  protected override void OnExecuteRow(string tableName, DataRow dataRow)
  {
   base.OnExecuteRow(tableName, dataRow);
   switch(tableName)
   {
    case "USER_PGM_AUTHORITY" :
     GetUserProgramAuthority(dataRow);
     break;
   }
  }
  #endregion
  #region protected virtual void OnAfterExecute(DataSet dataSet)
  protected override void OnAfterExecute(DataSet dataSet)
  {
   base.OnAfterExecute(dataSet);
  }
  #endregion
  #region private void GetUserProgramAuthority(DataRow dataRow)
  private void GetUserProgramAuthority(DataRow dataRow)
  {
   Query query = NewQuery();
   DataTable resultsTable;
   DataRow resultRow;
   int i = 0;
   String whereClause = "";
   String queryString = "";

   // extract all data from data row
   int entryNo = dataRow.ToInt32("ENTRY_NO");
   string userID = dataRow.IsNull("USER_ID") ? "" : dataRow.ToString("USER_ID");
   string programID = dataRow.IsNull("PROGRAM_ID") ? "" : dataRow.ToString("PROGRAM_ID");
   string programComponent = dataRow.IsNull("PROGRAM_COMPONENT") ? "" : dataRow.ToString("PROGRAM_COMPONENT");

   // leave user SYSADM out of results for performance sake
   if (userID != "SYSADM")
   {
    utility.ConstructProfileWhere(databaseInstanceName, userID, ref whereClause);

    // now start the query
    queryString =
     @"select USER_ID,
       PROGRAM_ID,
       PROGRAM_COMPONENT,
       PERMISSION,
       PROFILE_STRING
       from VMFG.USER_PGM_AUTHORITY
       where 1 = 1" 
     + @"   and user_id " + whereClause 
     + @"   and program_component = ?" 
     + @"   and program_id = ? ";

    query.Prepare(queryString);
    query.Parameters[i++] = programComponent;
    query.Parameters[i++] = programID;
    query.Execute();

    // there should only be one row returned, but we'll
    // enumerate anyway

    // we need to add result-set to the result table
    resultsTable = (Bridevel.Data.DataTable)((System.Data.DataRow)dataRow).Table.DataSet.Tables["USER_PGM_AUTHORITY_RESULT"];
    while (query.Read())
    {
     resultRow = (Bridevel.Data.DataRow)resultsTable.NewRow();

     resultRow["ENTRY_NO"] = entryNo;
     resultRow["USER_ID"] = userID;
     resultRow["PROGRAM_ID"] = query["PROGRAM_ID"];
     resultRow["PROGRAM_COMPONENT"] = query["PROGRAM_COMPONENT"];
     resultRow["PERMISSION"] = query["PERMISSION"];
     resultRow["PROFILE_STRING"] = query["PROFILE_STRING"];
     
     resultsTable.Rows.Add(resultRow);
    }
   }

   // dispose of the query object
   query.Dispose();
  }
  #endregion
 }
}
