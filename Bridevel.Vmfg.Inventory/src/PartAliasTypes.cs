/*
 * Exposes the PART_ALIAS_TYPE table as a business document. The browse, load, find, exists and
 * save methods each forward to the matching Invoke call of BusinessDocument. The two type
 * properties tell the base class which data document and serviced component to pair with it.
 * NewPartAliasTypeRow appends rows to the loaded table.
 */
#region Using

using System;
using System.IO;

using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

#endregion
namespace Bridevel.Vmfg.Inventory
{
  [Serializable]
  public class PartAliasTypes: BusinessDocument
  {
    #region Constructors

    public PartAliasTypes(): base()
    {
    }
		
    public PartAliasTypes(string databaseInstanceName): base(databaseInstanceName)
    {
    }
    #endregion

    public override Type DataObjectType
    {
      get
      {
        return typeof(PartAliasTypesDataDocument);
      }
    }

    public override Type ServicedComponentType
    {
      get
      {
        return typeof(PartAliasTypesServicedComponent);
      }
    }

    public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
    {
      // Passes 0 for both startRecord and maxRecords and leaves it to the base class to interpret
      // those zeros.
      return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
    }

    public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
    {
      return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
    }

    public virtual void Load()
    {
      InvokeLoad();
    }
		
    public virtual void Load(string id)
    {
      InvokeLoad(id);
    }

    public virtual void Load(Stream stream, string id)
    {
      InvokeLoad(stream, id);
    }

    public virtual void Find(string id)
    {
      InvokeFind(id);
    }

    public virtual bool Exists(string id)
    {
      return InvokeExists(id);
    }
		
    public virtual void Save()
    {
      InvokeSave();
    }
		
    public virtual void Save(Stream stream)
    {
      InvokeSave(stream);
    }

    public DataRow NewPartAliasTypeRow(string id)
    {
      // ID is set before the row joins the table, and the row is returned so the caller can fill
      // the remaining columns.
      DataRow dataRow = (DataRow)Tables["PART_ALIAS_TYPE"].NewRow();
      dataRow["ID"] = id;
      Tables["PART_ALIAS_TYPE"].Rows.Add(dataRow);
      return dataRow;
    }
  }
}
