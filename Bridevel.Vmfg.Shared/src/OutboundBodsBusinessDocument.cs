using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;


namespace Bridevel.Vmfg.Shared
{
 /// <summary>
 /// Business document over the outbound message tables, COR_OUTBOX_ENTRY with its
 /// COR_OUTBOX_HEADERS children.
 /// </summary>
 [System.Serializable]
 public class /*Business*/OutboundBod : BusinessDocument 
 {
  #region Constructors

  public OutboundBod() {}
  public OutboundBod(string databaseInstanceName)
   : base(databaseInstanceName) {}
  #endregion

  #region Public Overridable Methods


   #region static; virtual

   // returns a Type; if a derived classed defines this, it would return the
   // type of a child class
   public override System.Type DataObjectType 
   { get { return typeof(/*Data*/OutboundBodsDataDocument); } }

   #endregion

  public override System.Type ServicedComponentType 
   { get { return typeof(/*Serviced*/OutboundBodsServicedComponent); } }

  #region virtual Browse

  /// <summary>
  /// Passing zero for startRecord and maxRecords asks the base browse for no paging.
  /// </summary>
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
  /// id is the C_ID key of COR_OUTBOX_ENTRY.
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

  /// <summary>
  /// Find goes through the same base path as Load, but it is keyed by id alone.
  /// </summary>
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

  /// <summary>
  /// Checks only whether the key exists; the document's tables are not filled.
  /// </summary>
  public virtual Boolean Exists(String id)
  {
   return base.InvokeExists(id);
  }

  #endregion
  #region virtual Save

  /// <summary>
  /// Writes the changed entry and header rows through the serviced component.
  /// </summary>
  public virtual void Save()
  {
   // invoke the active data object save method
   // passing going through all the methods that might
   // be overriden in the serviced component
   // and in the underlying data service
   base.InvokeSave();
  }
  #endregion
  #endregion
 }
}
