#define DATASPACE_36
#if DATASPACE_36
#define DATASPACE_GTEQ_362
#endif
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Data*/SitesDataDocument : DataDocument
 {
  public /*Data*/SitesDataDocument()
  {
   TableDefinition tableDefinition;

   tableDefinition = DeclareTable("VMFG", "SITE", "ID");

    RelatedTableDefinition entityTableDefinition = tableDefinition.AddRelatedTable(null, "VMFG", "ACCOUNTING_ENTITY", "ENTITY_ID", "ID");
    entityTableDefinition.NotFoundErrorMessageName = "EntityNotFound";

    tableDefinition.AddChildTable("USER_SITE", "SITE_ID", "USER_ID");
  }

  #region protected virtual void OnAfterLoad(DataSet dataSet, object[] keyValues)
  protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
  {
   base.OnAfterLoad(dataSet, keyValues);

   DataColumn dataColumn;

   dataColumn = (DataColumn)dataSet.Tables["SITE"].Columns["DEF_SHIPPER_STATUS"];
   dataColumn.DefaultValue = "A";
   dataColumn.RangeList = "A,1,2,3,S";

   dataColumn = (DataColumn)dataSet.Tables["SITE"].Columns["ADD_LOC_ON_FLY"];
   dataColumn.DefaultValue = "N";
   dataColumn.RangeList = "N,C,Y";

   dataColumn = (DataColumn)dataSet.Tables["SITE"].Columns["ALLOC_TO_LATER_DEM"];
   dataColumn.DefaultValue = "N";
   dataColumn.RangeList = "N,Y";

   dataColumn = (DataColumn)dataSet.Tables["SITE"].Columns["ISSUE_NEGATIVE"];
   dataColumn.DefaultValue = "N";
   dataColumn.RangeList = "N,Y";

   dataColumn = (DataColumn)dataSet.Tables["SITE"].Columns["BACKFLUSH_SUB_IDS"];
   dataColumn.DefaultValue = "N";
   dataColumn.RangeList = "N,Y";
    
   dataSet.Tables["SITE"].Columns["PERIODS_PER_YEAR"].DefaultValue = 12;
   dataSet.Tables["SITE"].Columns["PERIOD_TYPE"].DefaultValue = "M";

   dataColumn = (DataColumn)dataSet.Tables["SITE"].Columns["VENDOR_EXCLUSION"];
   dataColumn.DefaultValue = "U";
   dataColumn.RangeList = "U,B";

       
   dataColumn = (DataColumn)dataSet.Tables["USER_SITE"].Columns["VIEWABLE_SITES"];
   dataColumn.DefaultValue = "Y";
   dataColumn.RangeList = "N,Y";

   dataColumn = (DataColumn)dataSet.Tables["USER_SITE"].Columns["DEFAULT_SITE"];
   dataColumn.DefaultValue = "Y";
   dataColumn.RangeList = "N,Y";
  }
  #endregion

  #region protected virtual void OnSaveRow(string tableName, DataRow dataRow)
  protected override void OnSaveRow(string tableName, DataRow dataRow)
  {
   base.OnSaveRow(tableName, dataRow);
   
   if (!dataRow.IsNewOrModified) return;
   
   switch(tableName)
   {
    case "SITE" :
     FinalizeSite(dataRow);
     break;
    case "USER_SITE" :
     FinalizeUserSite(dataRow);
     break;
   }
   
  }
  #endregion
  #region private void FinalizeSite(DataRow dataRow)
  private void FinalizeSite(DataRow dataRow)
  {
   if (dataRow.IsNull("ENTITY_ID"))
   {
    // entity must exist
    throw new Bridevel.DataLogic.UserException(this, 
    	"StieEntityReqd");
   }
  }
  #endregion
  #region private void FinalizeUserSite(DataRow dataRow)
  private void FinalizeUserSite(DataRow dataRow)
  {
   string userID = dataRow.ToString("USER_ID");
   string siteID = dataRow.ToString("SITE_ID");

    if (dataRow.ToString("DEFAULT_SITE") != "Y")
    {
     return;
     }

    using (Updater updater = NewUpdater("VMFG", "USER_SITE"))
    {
     updater.Prepare(
      "update USER_SITE set DEFAULT_SITE = 'N' where USER_ID = ? " 
      + " and SITE_ID <> ? ");
     updater.Parameters[0] = userID;
     updater.Parameters[1] = siteID;
     updater.Execute();
    }
  }
  #endregion
 }
}
