using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;


namespace Bridevel.Vmfg.Shared
{
 /// <summary>
 /// Internal transaction over _CURRENCY input rows, each with _CURRENCY_DETAIL rows that share its
 /// ENTRY_NO.
 /// </summary>
 internal class /*Business*/_CurrencyProfile : BusinessTransaction 
 {
   #region Constructors

   public _CurrencyProfile() {}
   public _CurrencyProfile(string databaseInstanceName)
    : base(databaseInstanceName) {}
   #endregion

   #region Public Overridable Methods


   #region static; virtual

   // returns a Type; if a derived classed defines this, it would return the
   // type of a child class
   public override System.Type DataObjectType 
   { get { return typeof(/*Data*/_CurrencyProfileDataTransaction); } }

   #endregion

  public override System.Type ServicedComponentType 
   { get { return typeof(/*Serviced*/_CurrencyProfileServicedComponent); } }

  #region virtual Prepare Method

  /// <summary>
  /// Must run before NewInputRow or NewDetailRow, since both look up their tables by name.
  /// </summary>
  public virtual void Prepare()
  {
   // prepare the schema with generic datatypes
   base.InvokePrepare();
  }
  #endregion
  #region Save

  public virtual void Save()
  {
   // invoke the active data object save method
   // passing going through all the methods that might
   // be overriden in the serviced component
   // and in the underlying data service
   base.InvokeSave();
  }
  #endregion

  #region New Functions

  public virtual DataRow NewInputRow(int entryNo)
  {
   // create a new row
   DataRow dataRow = (DataRow)this.Tables["_CURRENCY"].NewRow();

   // make sure the row belongs to the list at this point
   dataRow["ENTRY_NO"] = entryNo;

   this.Tables["_CURRENCY"].Rows.Add(dataRow);
   // you cannot add the row to the document's datatable
   // because there is no dataset; therefore it will be lost
   // altogether.
   return dataRow;
  }

  /// <summary>
  /// entryNo should match an input row already added, because that is what ties the detail row to
  /// its parent.
  /// </summary>
  public virtual DataRow NewDetailRow(int entryNo,
   string currencyID)
  {
   // create a new row
   DataRow dataRow = (DataRow)this.Tables["_CURRENCY_DETAIL"].NewRow();

   // make sure the row belongs to the list at this point
   dataRow["ENTRY_NO"] = entryNo;
   dataRow["CURRENCY_ID"] = currencyID;

   this.Tables["_CURRENCY_DETAIL"].Rows.Add(dataRow);
   // you cannot add the row to the document's datatable
   // because there is no dataset; therefore it will be lost
   // altogether.
   return dataRow;
  }

  #endregion
  #endregion
 }
}
