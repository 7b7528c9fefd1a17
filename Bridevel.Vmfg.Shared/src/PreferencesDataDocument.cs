#define DATASPACE_71000
#if DATASPACE_71000
#define DATASPACE_GTEQ_710
#endif
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Data*/PreferencesDataDocument : DataDocument
 {
  #region variable declarations
  private ApplGlobal applGlobal;
  #endregion

  public /*Data*/PreferencesDataDocument()
  {
   base.DeclareTable("VMFG", "PREFERENCES", "USER_ID", "SECTION", "ENTRY");
  }

  #region protected virtual void OnBeforeAll()
  protected override void OnBeforeAll()
  {
   base.OnBeforeAll();
   
   applGlobal = new ApplGlobal(databaseInstanceName);
   this.disposables.Add(applGlobal);
   applGlobal.Load();

   base.DeclareTable("VMFG", "PREFERENCES", "USER_ID", "SECTION", "ENTRY");
  }
  #endregion
  #region protected virtual void OnAfterLoad(DataSet dataSet, object[] keyValues)
  protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
  {
   base.OnAfterLoad(dataSet, keyValues);
  }
  #endregion
  #region protected virtual void OnBeforeSave(DataSet dataSet)
  protected override void OnBeforeSave(DataSet dataSet)
  {

   base.OnBeforeSave(dataSet);
   if(this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "9.0.0") >= 0)
   {
    foreach(DataRow dataRow in dataSet.Tables["PREFERENCES"].Rows)
    {
     if (dataRow.IsNew)
     {
      if(dataRow.IsNull("IS_GLOBAL"))
      {
       dataRow["IS_GLOBAL"] = "N";
      }
    
      if(dataRow.IsNull("IS_ACTIVE"))
      {
       dataRow["IS_ACTIVE"] = "Y";
      }

     }
    }
   }
  }
  #endregion
 }
}
