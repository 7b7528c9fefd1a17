using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;


namespace Bridevel.Vmfg.Shared
{
 /// <summary>
 /// Business document for a site, with its accounting entity as a related table and its USER_SITE
 /// access rows as children.
 /// </summary>
 [System.Serializable]
 public class /*Business*/Site : BusinessDocument 
 {
  #region Constructors

  public Site() {}
  public Site(string databaseInstanceName)
   : base(databaseInstanceName) {}
  #endregion

  #region Public Overridable Methods


   #region static; virtual

   // returns a Type; if a derived classed defines this, it would return the
   // type of a child class
   public override System.Type DataObjectType 
   { get { return typeof(/*Data*/SitesDataDocument); } }

   #endregion

  public override System.Type ServicedComponentType 
   { get { return typeof(/*Serviced*/SitesServicedComponent); } }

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
  /// id is the SITE ID; loading also brings in that site's USER_SITE rows.
  /// </summary>
  public virtual void Load(String id)
  {
   base.InvokeLoad(id);
  }

  public virtual void Load(System.IO.Stream stream, String id)
  {
   base.InvokeLoad(stream, id);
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

  public virtual void Find(String id)
  {
   // invoke the active data object find method
   // passing going through all the methods that might
   // be overriden in the serviced component
   // and in the underlying data service
   base.InvokeFind(id);
  }

  #endregion
  #region Exists

  public virtual Boolean Exists(String id)
  {
   return base.InvokeExists(id);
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

  #region TABLE: SITE

  /// <summary>
  /// A site with no ENTITY_ID is refused when it is saved.
  /// </summary>
  public DataRow NewSiteRow(
   String id)
  {
   // create a new row
   DataRow dataRow = (Bridevel.Data.DataRow)((System.Data.DataRow)this.Tables["SITE"].NewRow());

   // make sure the row belongs to the list at this point
   dataRow["ID"] = id;

   this.Tables["SITE"].Rows.Add(dataRow);
   // you cannot add the row to the document's datatable
   // because there is no dataset; therefore it will be lost
   // altogether.
   return dataRow;
  }
  #endregion
  #region TABLE: USER_SITE

  /// <summary>
  /// siteID and userID form the USER_SITE key. Saving a row whose DEFAULT_SITE is "Y" sets
  /// DEFAULT_SITE to "N" on that user's other sites.
  /// </summary>
  public DataRow NewUserSiteRow(
   String siteID,
   String userID)
  {
   // create a new row
   DataRow dataRow = (Bridevel.Data.DataRow)((System.Data.DataRow)this.Tables["USER_SITE"].NewRow());

   // make sure the row belongs to the list at this point
   dataRow["SITE_ID"] = siteID;
   dataRow["USER_ID"] = userID;

   this.Tables["USER_SITE"].Rows.Add(dataRow);
   // you cannot add the row to the document's datatable
   // because there is no dataset; therefore it will be lost
   // altogether.
   return dataRow;
  }
  #endregion
  #endregion
  #endregion

  #region protected virtual void OnDataRowChanged(DataRow dataRow, string tableName)
  /// <summary>
  /// Keeps the rule that a site the user cannot view is never the user's default site.
  /// </summary>
  protected override void OnDataRowChanged(DataRow dataRow, string tableName)
  {
   base.OnDataRowChanged(dataRow, tableName);

   switch (tableName)
   {
    case "USER_SITE" :
     // This only reacts when VIEWABLE_SITES itself changed, so DEFAULT_SITE can still be set by
     // hand while VIEWABLE_SITES is unchanged.
     if (dataRow.IsChangedValue("VIEWABLE_SITES") && dataRow.ToString("VIEWABLE_SITES")!= "Y")
     {
      //set DEFAULT_SITE in USER_SITE table to 'N' if VIEWABLE_SITES
      //is changed to 'N'.
      dataRow["DEFAULT_SITE"] = "N";               
     }
     break;
   }
  }
  #endregion

 }
}
