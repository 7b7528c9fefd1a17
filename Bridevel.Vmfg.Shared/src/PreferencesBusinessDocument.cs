using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;


namespace Bridevel.Vmfg.Shared
{
 /// <summary>
 /// Business document over user preferences, keyed by user, section and entry.
 /// </summary>
 [System.Serializable]
 public class /*Business*/Preferences : BusinessDocument 
 {
  #region Constructors

  public Preferences() {}
  public Preferences(string databaseInstanceName)
   : base(databaseInstanceName) {}
  #endregion

  #region Public Overridable Methods


   #region static; virtual

   // returns a Type; if a derived classed defines this, it would return the
   // type of a child class
   public override System.Type DataObjectType 
   { get { return typeof(/*Data*/PreferencesDataDocument); } }

   #endregion

  public override System.Type ServicedComponentType 
   { get { return typeof(/*Serviced*/PreferencesServicedComponent); } }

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
  /// Loads every entry in one section for the user, using a partial key.
  /// </summary>
  public virtual void Load(
   String userID,
   String section)
  {
   base.InvokeLoad(userID, section);
  }

  /// <summary>
  /// Loads the single preference row for the full three-part key.
  /// </summary>
  public virtual void Load(
   String userID,
   String section,
   String entry)
  {
   base.InvokeLoad(userID, section, entry);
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

  public virtual void Find()
  {
   // invoke the active data object find method
   // passing going through all the methods that might
   // be overriden in the serviced component
   // and in the underlying data service
   base.InvokeFind();
  }

  #endregion
  #region Exists

  /// <summary>
  /// All three key parts are needed, because the preference key is the whole triple.
  /// </summary>
  public virtual Boolean Exists(
   String userID,
   String section,
   String entry)
  {
   return base.InvokeExists(userID, section, entry);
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

  #region TABLE: PREFERENCES

  /// <summary>
  /// The three values given make up the whole key, so the same triple twice would clash on save.
  /// When the dataspace is at least 9.0.0, IS_GLOBAL and IS_ACTIVE are filled in on save if left
  /// null.
  /// </summary>
  public DataRow NewPreferencesRow(
   String userID,
   String section,
   String entry)
  {
   // create a new row
   DataRow dataRow = (Bridevel.Data.DataRow)((System.Data.DataRow)this.Tables["PREFERENCES"].NewRow());

   // make sure the row belongs to the list at this point
   dataRow["USER_ID"] = userID;
   dataRow["SECTION"] = section;
   dataRow["ENTRY"] = entry;

   // The row is added straight away so Save sees it as new.
   this.Tables["PREFERENCES"].Rows.Add(dataRow);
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
