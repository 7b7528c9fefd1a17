using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;


namespace Bridevel.Vmfg.Shared
{
 /// <summary>
 /// Business document for the COUNTRY table, keyed by ID.
 /// </summary>
 [System.Serializable]
 public class /*Business*/Country : BusinessDocument 
 {
  #region Constructors

  public Country() {}
  public Country(string databaseInstanceName)
   : base(databaseInstanceName) {}
  #endregion

  #region Public Overridable Methods


   #region static; virtual

   // returns a Type; if a derived classed defines this, it would return the
   // type of a child class
   public override System.Type DataObjectType 
   { get { return typeof(/*Data*/CountryDataDocument); } }

   #endregion

  public override System.Type ServicedComponentType 
   { get { return typeof(/*Serviced*/CountryServicedComponent); } }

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
  #region virtual Load

  public virtual void Load()
  {
   // invoke the active data object load method
   // passing going through all the methods that might
   // be overriden in the serviced component
   // and in the underlying data service
   base.InvokeLoad();
  }

  /// <summary>
  /// countryID is the ID key of COUNTRY.
  /// </summary>
  public virtual void Load(String countryID)
  {
   base.InvokeLoad(countryID);
  }

  public virtual void Load(System.IO.Stream stream, String countryID)
  {
   base.InvokeLoad(stream, countryID);
  }

  #endregion
  #region virtual LoadByIdentity

  public virtual void LoadByIdentity(String recordIdentity)
  {
   // invoke the active data object loadByIdentity method
   // passing going through all the methods that might
   // be overriden in the serviced component
   // and in the underlying data service
   base.InvokeLoadByIdentity(recordIdentity);
  }

  #endregion
  #region virtual Find

  /// <summary>
  /// Find goes through the same base path as Load, keyed by countryID.
  /// </summary>
  public virtual void Find(String countryID)
  {
   // invoke the active data object find method
   // passing going through all the methods that might
   // be overriden in the serviced component
   // and in the underlying data service
   base.InvokeFind(countryID);
  }

  #endregion
  #region Exists

  /// <summary>
  /// Checks only whether the key exists; the document's tables are not filled.
  /// </summary>
  public virtual Boolean Exists(String countryID)
  {
   return base.InvokeExists(countryID);
  }

  #endregion
  #region virtual Save

  public virtual void Save()
  {
   // invoke the active data object save method
   // passing going through all the methods that might
   // be overriden in the serviced component
   // and in the underlying data service
   base.InvokeSave();
  }
  #endregion
  #region New Row Methods

  #region TABLE: COUNTRY

  /// <summary>
  /// New countries get defaults of "N" for INTRASTAT_REQD and esl_country, taken from the column
  /// setup done after load.
  /// </summary>
  public DataRow NewCountryRow(
   String countryID)
  {
   // create a new row
   DataRow dataRow = (Bridevel.Data.DataRow)((System.Data.DataRow)this.Tables["COUNTRY"].NewRow());

   // make sure the row belongs to the list at this point
   dataRow["ID"] = countryID;

   // The row is added straight away so Save sees it as new.
   this.Tables["COUNTRY"].Rows.Add(dataRow);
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
