/*
 * Maintains the general unit-to-unit table VMFG.UNITS_CONVERSION, keyed on FROM_UM and TO_UM,
 * which the conversion service consults after part-specific factors. UnitConversion forwards
 * browse, load, find, exists and save calls to its base document. Both UnitConversion and the
 * serviced component name UnitConversionsDataDocument as the data object. That document declares
 * the table and refuses to save a new or changed row that has no CONVERSION_FACTOR.
 */
using System;
using System.IO;
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
  [Serializable]
  class UnitConversion : BusinessDocument
  {
    public UnitConversion()
    {
    }
    public UnitConversion(string databaseInstanceName)
      : base(databaseInstanceName)
    {
    }
    public override Type DataObjectType
    {
      get { return typeof(UnitConversionsDataDocument); }
    }
    public override Type ServicedComponentType
    {
      get { return typeof(UnitConversionsServicedComponent); }
    }
    public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition, string sortColumns)
    {
      return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
    }
    public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
    {
      return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
    }
    public virtual void Load()
    {
      InvokeLoad();
    }
    public virtual void Load(string fromUM, string toUM)
    {
      InvokeLoad(fromUM, toUM);
    }
    public virtual void Load(Stream stream, string fromUM, string toUM)
    {
      InvokeLoad(stream, fromUM, toUM);
    }
    public virtual void LoadByIdentity(string recordIdentity)
    {
      InvokeLoadByIdentity(recordIdentity);
    }
    public virtual void Find(string fromUM, string toUM)
    {
      InvokeFind(fromUM, toUM);
    }
    public virtual bool Exists(string fromUM, string toUM)
    {
      return InvokeExists(fromUM, toUM);
    }
    public virtual void Save()
    {
      InvokeSave();
    }
    public DataRow NewUnitsConversionRow(string fromUM, string toUM)
    {
      // CONVERSION_FACTOR must be set before Save, because Save rejects a new row whose factor is
      // null.
      DataRow r = (DataRow)Tables["UNITS_CONVERSION"].NewRow();
      r["FROM_UM"] = fromUM;
      r["TO_UM"] = toUM;
      Tables["UNITS_CONVERSION"].Rows.Add((System.Data.DataRow) r);
      return r;
    }
  }

  class UnitConversionsServicedComponent : Bridevel.DataLogic.ServicedDocument
  {
    public override Type DataObjectType
    {
      get { return typeof(UnitConversionsDataDocument); }
    }
    public UnitConversionsServicedComponent()
    {
    }
  }

  class UnitConversionsDataDocument : Bridevel.DataLogic.DataDocument
  {
    public UnitConversionsDataDocument()
    {
      // Declare the main table in the document.
      DeclareTable("VMFG", "UNITS_CONVERSION", new string[] { "FROM_UM", "TO_UM" });
    }

    // Extend the save behavior.
    protected override void OnSaveRow(string tableName, DataRow dataRow)
    {
      base.OnSaveRow(tableName, dataRow);
      if (tableName == "UNITS_CONVERSION")
      {
        // The columns are scanned by name for CONVERSION_FACTOR; no other column has a rule here.
        foreach (Bridevel.Data.DataColumn column in dataRow.Table.Columns)
          switch (((Bridevel.Data.DataColumn)column).ColumnName)
          {
            case "CONVERSION_FACTOR":
              // Unchanged rows are not checked, so only rows being inserted or edited must carry a
              // factor. A zero factor passes this check, and the conversion service raises
              // UMConversionFailed when it uses one.
              if (dataRow.IsNewOrModified && dataRow.IsNull(column.ColumnName))
                throw new Bridevel.DataLogic.UserException(this, "MustSupplyConversionFactor");
              break;
          }
      }
    }
  }
}
