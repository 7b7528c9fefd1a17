#define DATASPACE_36
#if DATASPACE_36
#define DATASPACE_GTEQ_362
#endif
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Data*/CurrencyDataDocument : DataDocument
 {

  #region variable declarations
  private ApplGlobal applGlobal;
  #endregion
  public /*Data*/CurrencyDataDocument()
  {
  }
  #region protected virtual void OnBeforeAll()
  protected override void OnBeforeAll()
  {
   base.OnBeforeAll();

   applGlobal = new ApplGlobal(databaseInstanceName);
   this.disposables.Add(applGlobal);
   applGlobal.Load();

   TableDefinition tableDefinition = base.DeclareTable("VMFG", "CURRENCY", "ID");
    if(this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
    {
     TableDefinition currencyEntityTableDefinition = tableDefinition.AddChildTable("CURRENCY_ENTITY", "CURRENCY_ID", "ENTITY_ID");

      TableDefinition exchangeTableDefinition = currencyEntityTableDefinition.AddChildTable("CURRENCY_EXCHANGE", "CURRENCY_ID", "ENTITY_ID", "EFFECTIVE_DATE");
    }
   else
    {
     tableDefinition.AddChildTable("CURRENCY_EXCHANGE", "CURRENCY_ID", "EFFECTIVE_DATE");
     }

  }
  #endregion
  #region protected virtual void OnAfterSave(DataSet dataSet)
  protected override void OnAfterSave(DataSet dataSet)
  {
   base.OnAfterSave(dataSet);

    SaveCurrencyExchange(dataSet);

   dataSet.AcceptChanges();
  }
  #endregion
  #region public void SaveCurrencyExchange(DataSet currencyDataSet)
  public void SaveCurrencyExchange(DataSet currencyDataSet)
  {
   DataSet dsFunctionalCurrency = new Bridevel.Data.DataSet();
   string strEntityID ="";
   string strFunctionalCurrencyID ="";
   if(currencyDataSet.Tables.Count > 2)
   {
    if(currencyDataSet.Tables["CURRENCY_EXCHANGE"].Rows.Count > 0)
    {
     Query queryFunctionalCurrency = this.NewQuery(); 
     queryFunctionalCurrency.Prepare("select FUNCTIONAL_CURRENCY_ID, ID " +
      " from VMFG.ACCOUNTING_ENTITY");
     queryFunctionalCurrency.FillDataSet(dsFunctionalCurrency, "FUNCTIONAL_CURRENCY");
     //Delete Currency Exchange record that is already exist
     foreach(DataRow drFunctionalCurrency in dsFunctionalCurrency.Tables["FUNCTIONAL_CURRENCY"].Rows)
     {
      strEntityID = drFunctionalCurrency["ID"].ToString();
      strFunctionalCurrencyID = drFunctionalCurrency["FUNCTIONAL_CURRENCY_ID"].ToString();
      Updater updaterDeleteCurrencyExchange = this.NewUpdater("VMFG", "CURRENCY_EXCHANGE");
      updaterDeleteCurrencyExchange.Prepare("delete from CURRENCY_EXCHANGE " +
       "where CURRENCY_ID = ? " +
       "and ENTITY_ID = ? ");

      updaterDeleteCurrencyExchange.Parameters[0] = strFunctionalCurrencyID;
      updaterDeleteCurrencyExchange.Parameters[1] = strEntityID;
      updaterDeleteCurrencyExchange.Execute();
      updaterDeleteCurrencyExchange.Dispose();
     }
    }
   }
  }
  #endregion
  #region protected virtual void OnSaveRow(string tableName, DataRow dataRow)
  protected override void OnSaveRow(string tableName, DataRow dataRow)
  {
   base.OnSaveRow(tableName, dataRow);

   switch(tableName)
   {
    case "CURRENCY" :
     if (dataRow.IsNewOrModified && this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
      Bridevel.Vmfg.Shared.Helpers.CreateBod(databaseInstanceName, "Currency", "Currency",
       dataRow.IsNew ? "Add" : "Replace", dataRow.ToString("ID"));
     break;
    case "CURRENCY_EXCHANGE" :
     if (dataRow.IsNewOrModified && this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
      Bridevel.Vmfg.Shared.Helpers.CreateBod(databaseInstanceName, "CurrencyExchangeRate", "Exchange Rates",
       dataRow.IsNew ? "Add" : "Replace", dataRow.ToString("CURRENCY_ID"));
     break;
   }
  }
  #endregion
 }
}
