using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;


namespace Bridevel.Vmfg.Shared
{
 /// <summary>
 /// Business document for a currency. From dataspace 7.1.0 on, exchange rates sit under
 /// CURRENCY_ENTITY and are keyed by entity as well; before that they sit directly under CURRENCY.
 /// </summary>
 public class /*Business*/Currency : BusinessDocument 
 {
  #region Constructors

  public Currency() {}
  public Currency(string databaseInstanceName)
   : base(databaseInstanceName) {}
  #endregion

  #region Public Overridable Methods


   #region static; virtual

   // returns a Type; if a derived classed defines this, it would return the
   // type of a child class
   public override System.Type DataObjectType 
   { get { return typeof(/*Data*/CurrencyDataDocument); } }

   #endregion

  public override System.Type ServicedComponentType 
   { get { return typeof(/*Serviced*/CurrencyServicedComponent); } }

  #region virtual Browse

  public virtual DataSet Browse(
   String columnNames,
   String searchCondition,
   String sortColumns)
  {
   return base.InvokeBrowse(columnNames, searchCondition, 
    sortColumns, 0, 0);
  }

  public virtual DataSet Browse(
   String columnNames,
   String searchCondition,
   String sortColumns,
   Int32 startRecord,
   Int32 maxRecords)
  {
   return base.InvokeBrowse(columnNames, searchCondition, 
    sortColumns, startRecord, maxRecords);
  }

  #endregion

  #region virtual Find

  public virtual void Find(String currencyID)
  {
   // invoke the active data object find method
   // passing going through all the methods that might
   // be overriden in the serviced component
   // and in the underlying data service
   base.InvokeFind(currencyID);
  }

  public virtual bool Exists(String currencyID)
  {
   return base.InvokeExists(currencyID);
  }
  #endregion
  #region virtual Load

  /// <summary>
  /// Loads the currency by its ID only; Load(currencyID, entityID) also passes the entity.
  /// </summary>
  public virtual void Load(String currencyID)
  {
   base.InvokeLoad(currencyID);
  }

  public virtual void Load(String currencyID, String entityID)
  {
   base.InvokeLoad(currencyID, entityID);
  }

  /// <summary>
  /// This calls InvokeLoadByIdentity, so recordIdentity is handled as a record identity.
  /// </summary>
  public virtual void LoadByIdentity(String recordIdentity)
  {
   base.InvokeLoadByIdentity(recordIdentity);
  }

  public virtual void Load(System.IO.Stream stream, String currencyID)
  {
   base.InvokeLoad(stream, currencyID);
  }

  #endregion
  #region New Row Methods

  #region TABLE: CURRENCY

  /// <summary>
  /// Saving a new or changed currency on dataspace 6.5.4 or later also creates an outbound Currency
  /// notice.
  /// </summary>
  public virtual DataRow NewCurrencyRow(
   String currencyID)
  {
   // create a new row
   DataRow dataRow = (Bridevel.Data.DataRow)((System.Data.DataRow)this.Tables["CURRENCY"].NewRow());

   // make sure the row belongs to the list at this point
   dataRow["ID"] = currencyID;

   this.Tables["CURRENCY"].Rows.Add(dataRow);
   // you cannot add the row to the document's datatable
   // because there is no dataset; therefore it will be lost
   // altogether.
   return dataRow;
  }
  #endregion
  #region TABLE: CURRENCY_ENTITY

  /// <summary>
  /// Returns null when the dataspace is older than 7.1.0, because CURRENCY_ENTITY is not declared
  /// then, so callers must check the result.
  /// </summary>
  public virtual DataRow NewCurrencyEntityRow(
   String currencyID,
   String entityID)
  {
   // create a new row
   if (((System.Data.DataSet)this.DataSet).Tables.Contains("CURRENCY_ENTITY"))
   {
    DataRow dataRow = (Bridevel.Data.DataRow)((System.Data.DataRow)this.Tables["CURRENCY_ENTITY"].NewRow());

    // make sure the row belongs to the list at this point
    dataRow["CURRENCY_ID"] = currencyID;
    dataRow["ENTITY_ID"] = entityID;

    this.Tables["CURRENCY_ENTITY"].Rows.Add(dataRow);
    // you cannot add the row to the document's datatable
    // because there is no dataset; therefore it will be lost
    // altogether.
    return dataRow;
   }
   return null;
  }
  #endregion
  #region TABLE: CURRENCY_EXCHANGE
  /// <summary>
  /// entityID is used only when the column exists, which is from dataspace 7.1.0 on; on older
  /// dataspaces it is ignored.
  /// </summary>
  public virtual DataRow NewCurrencyExchangeRow(
   String currencyID,
   DateTime effectiveDate,
   String entityID)
  {
   // create a new row
   DataRow dataRow = (Bridevel.Data.DataRow)((System.Data.DataRow)this.Tables["CURRENCY_EXCHANGE"].NewRow());

   // make sure the row belongs to the list at this point
   dataRow["CURRENCY_ID"] = currencyID;
   dataRow["EFFECTIVE_DATE"] = effectiveDate;
   if (dataRow.Table.Columns.Contains("ENTITY_ID"))
   {
    dataRow["ENTITY_ID"] = entityID;
   }
   // Saving each new or changed exchange row on dataspace 6.5.4 or later creates a
   // CurrencyExchangeRate notice.
   this.Tables["CURRENCY_EXCHANGE"].Rows.Add(dataRow);
   // you cannot add the row to the document's datatable
   // because there is no dataset; therefore it will be lost
   // altogether.
   return dataRow;
  }
  #endregion
  #endregion
  #endregion
 }
}
