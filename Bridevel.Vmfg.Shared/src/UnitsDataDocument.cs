/*
 * Loads and saves VMFG.UNITS rows. From dataspace version 6.5.4 on, it also keeps a matching Unit
 * Codes/ISO entry in the SOA code list in step. The table is declared in OnBeforeAll after
 * ApplGlobal loads, because the version decides whether the SOA_REQD column exists. OnBeforeSave
 * flags changed units and deletes the entries of deleted units, and OnAfterSave then creates or
 * updates the entry for each flagged unit.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using System.EnterpriseServices;

namespace Bridevel.Vmfg.Shared
{
  public class UnitsDataDocument : DataDocument
  {
    /// <summary>
    /// Set in OnBeforeAll and read by both save hooks, so those hooks rely on OnBeforeAll having
    /// run first.
    /// </summary>
    private ApplGlobal applGlobal;
    public UnitsDataDocument()
    {
    }
    protected override void OnBeforeAll()
    {
      base.OnBeforeAll();
      applGlobal = new ApplGlobal(DatabaseInstanceName);
      disposables.Add(applGlobal);
      applGlobal.Load();
      TableDefinition unitsTable = DeclareTable("VMFG", "UNITS", new string[] { "UNIT_OF_MEASURE" });
      // A result of zero or more means the dataspace is at 6.5.4 or later.
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
        unitsTable.AddColumn("SOA_REQD", DataType.Boolean);
      // CATEGORY must match a UOM_CATEGORY CODE; a missing one reports UOMCategoryNotFound.
      unitsTable.AddRelatedTable(null, "VMFG", "UOM_CATEGORY", "CATEGORY", "CODE").NotFoundErrorMessageName = "UOMCategoryNotFound";
    }
    protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
    {
      base.OnAfterLoad(dataSet, keyValues);
      // Set some column attributes.
      Bridevel.Data.DataColumn isUserDefinedColumn = (Bridevel.Data.DataColumn)dataSet.Tables["UNITS"].Columns["USER_DEFINED_UOM"];
      isUserDefinedColumn.DefaultValue = 'N';
      isUserDefinedColumn.RangeList = "N,Y";

      Bridevel.Data.DataColumn scaleColumn = (Bridevel.Data.DataColumn)dataSet.Tables["UNITS"].Columns["SCALE"];
      // A SCALE of 0 makes the conversion service round to whole units.
      scaleColumn.DefaultValue = 0;
    }
    protected override void OnBeforeSave(DataSet dataSet)
    {
      base.OnBeforeSave(dataSet);
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
      {
        foreach (DataRow row in dataSet.Tables["UNITS"].Rows)
        {
          // A deleted row's key is read with ToOrigString, and the code-list entry is removed only
          // if one exists. Other modified rows get SOA_REQD set, so OnAfterSave, which runs after
          // the units are stored, syncs them.
          if (row.IsDeleted)
          {
            // Delete corresponding row in SOA_CODE_LIST.
            SoaCodeList soaUnitCodes = new SoaCodeList(DatabaseInstanceName);
            soaUnitCodes.Load("Unit Codes", "ISO", row.ToOrigString("UNIT_OF_MEASURE"));
            if (soaUnitCodes.Rows.Count != 0)
              soaUnitCodes.Row.Delete();
            soaUnitCodes.Save();
          }
          else if (Helpers.DocumentIsModifed(row))
            row["SOA_REQD"] = true;
        }
      }
    }
    protected override void OnAfterSave(DataSet dataSet)
    {
      base.OnAfterSave(dataSet);
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
      {
        foreach (DataRow row in dataSet.Tables["UNITS"].Rows)
        {
          if (!row.IsDeleted && row.ToBoolean("SOA_REQD"))
          {
            SoaCodeList soaUnitCodes = new SoaCodeList(DatabaseInstanceName);
            soaUnitCodes.Load("Unit Codes", "ISO", row.ToString("UNIT_OF_MEASURE"));
            // No entry means the unit is new, so an OPEN read-only entry is created. Otherwise
            // only CODE_DESC is refreshed from DESCRIPTION.
            if (soaUnitCodes.Rows.Count == 0)
            {
              // The unit has just been created.
              DataRow unitCodeRow = soaUnitCodes.NewSoaCodeListRow("Unit Codes", "ISO", row.ToString("UNIT_OF_MEASURE"));
              unitCodeRow["CODE_NAME"] = row.ToString("UNIT_OF_MEASURE");
              unitCodeRow["CODE_DESC"] = row.ToString("DESCRIPTION");
              unitCodeRow["STATUS"] = "OPEN";
              unitCodeRow["READ_ONLY"] = "Y";
            }
            else
            {
              // The unit has just been updated.
              soaUnitCodes.Row["CODE_DESC"] = row.ToString("DESCRIPTION");
            }
            soaUnitCodes.Save();
          }
        }
      }
    }
  }
}
