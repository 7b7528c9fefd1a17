#define DATASPACE_36
#if DATASPACE_36
#define DATASPACE_GTEQ_362
#endif
using System;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Data*/OutboundBodsDataDocument : DataDocument
 {
  public enum Action : int { Nothing, Insert, Update, Delete }

  public /*Data*/OutboundBodsDataDocument()
  {
   TableDefinition tableDefinition;

   tableDefinition = DeclareTable("VMFG", "COR_OUTBOX_ENTRY", "C_ID");
   tableDefinition.UsePrimaryKey = false;

    TableDefinition headersTableDefinition = tableDefinition.AddChildTable("COR_OUTBOX_HEADERS", "C_OUTBOX_ID", "C_ID");
    headersTableDefinition.UsePrimaryKey = false;
  }

  #region protected virtual void OnBeforeAll()
  protected override void OnBeforeAll()
  {
  }
  #endregion
  #region protected virtual void OnBeforeSave(DataSet dataSet)
  protected override void OnBeforeSave(DataSet dataSet)
  {
   base.OnBeforeSave(dataSet);
  }
  #endregion
  #region protected virtual void OnSaveRow(string tableName, DataRow dataRow)
  protected override void OnSaveRow(string tableName, DataRow dataRow)
  {
   base.OnSaveRow(tableName, dataRow);
  }
  #endregion
 }
}
