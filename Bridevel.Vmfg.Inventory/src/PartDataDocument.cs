/*
 * Defines the PART record set: the PART table with lookups into units, vendor, tariff and label
 * formats, plus its child tables, with column defaults and allowed values set after each load. On
 * save, row hooks add missing warehouse and location rows for new part sites, refuse to delete
 * parts that have inventory transactions, and log each part insert, update or delete to PART_SYNC.
 * When CompareDataspaceVersions puts the dataspace at or after 6.5.4, part sites carry a BOD_REQD
 * flag. Changed sites are flagged before the save and get Add or Replace BODs after it, while
 * deleted sites get a Delete BOD beforehand.
 */
#region Using
using System;

using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

using Bridevel.Vmfg;
using Bridevel.Vmfg.Shared;
#endregion

namespace Bridevel.Vmfg.Inventory
{
  public class PartDataDocument: DataDocument
  {
    /// <summary>
    /// Assigned only in OnBeforeAll. OnBeforeSave and OnAfterSave read its DataspaceVersion, so
    /// they depend on OnBeforeAll having run first; otherwise it is null.
    /// </summary>
    private ApplGlobal applGlobal;

    public PartDataDocument(): base()
    {
    }

    protected override void OnBeforeAll()
    {
      TableDefinition table;
      TableDefinition childTable;
      RelatedTableDefinition relatedTable;
      base.OnBeforeAll();

      // Added to disposables so it is disposed along with this document, and loaded here because
      // DataspaceVersion is read a few lines below.
      applGlobal = new ApplGlobal(this.DatabaseInstanceName);
      disposables.Add(applGlobal);
      applGlobal.Load();

      table = DeclareTable("VMFG", "PART", "ID");
      // Three lookups into VMFG.UNITS under the aliases STOCK, WEIGHT and LABEL, each matching one
      // PART unit column to UNIT_OF_MEASURE and sharing one not-found message.
      relatedTable = table.AddRelatedTable("STOCK", "VMFG", "UNITS");
      relatedTable.ParentColumnNames = DataObject.CreateStringArray(new string[] { "STOCK_UM" });
      relatedTable.KeyColumnNames = DataObject.CreateStringArray(new string[] { "UNIT_OF_MEASURE" });
      relatedTable.NotFoundErrorMessageName = "PartUnitOfMeasureNotFound";
      relatedTable = table.AddRelatedTable("WEIGHT", "VMFG", "UNITS");
      relatedTable.ParentColumnNames = DataObject.CreateStringArray(new string[] { "WEIGHT_UM" });
      relatedTable.KeyColumnNames = DataObject.CreateStringArray(new string[] { "UNIT_OF_MEASURE" });
      relatedTable.NotFoundErrorMessageName = "PartUnitOfMeasureNotFound";
      relatedTable = table.AddRelatedTable("LABEL", "VMFG", "UNITS");
      relatedTable.ParentColumnNames = DataObject.CreateStringArray(new string[] { "LABEL_UM" });
      relatedTable.KeyColumnNames = DataObject.CreateStringArray(new string[] { "UNIT_OF_MEASURE" });
      relatedTable.NotFoundErrorMessageName = "PartUnitOfMeasureNotFound";
      // This overload takes parent and key columns as strings, looking up PREF_VENDOR_ID against
      // VENDOR.ID.
      table.AddRelatedTable(null, "VMFG", "VENDOR", "PREF_VENDOR_ID", "ID", new string[0]).NotFoundErrorMessageName = "PartVendorNotFound";
      relatedTable = table.AddRelatedTable(null, "VMFG", "TARIFF");
      relatedTable.ParentColumnNames = DataObject.CreateStringArray(new string[] { "TARIFF_CODE" });
      relatedTable.KeyColumnNames = DataObject.CreateStringArray(new string[] { "CODE" });
      relatedTable.NotFoundErrorMessageName = "PartTariffCodeNotFound";
      relatedTable = table.AddRelatedTable(null, "VMFG", "LABEL_FORMAT");
      relatedTable.ParentColumnNames = DataObject.CreateStringArray(new string[] { "DEF_LBL_FORMAT_ID" });
      relatedTable.KeyColumnNames = DataObject.CreateStringArray(new string[] { "ID" });
      relatedTable.NotFoundErrorMessageName = "PartLabelFormatNotFound";
      
      // BOD_REQD exists only from version 6.5.4 on. OnBeforeSave and OnAfterSave repeat the same
      // version test before touching that column, so all three tests have to change together.
      childTable = table.AddChildTable("PART_SITE", "PART_ID", "SITE_ID");
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
        childTable.AddColumn("BOD_REQD", DataType.Boolean);

      table.AddChildTable("PART_BINARY", "PART_ID", "TYPE");
      table.AddChildTable("PART_CO_BINARY", "PART_ID", "TYPE");
      table.AddChildTable("PART_PO_BINARY", "PART_ID", "TYPE");
      table.AddChildTable("PART_MFG_BINARY", "PART_ID", "TYPE");
      table.AddChildTable("PART_ALIAS", "PART_ID", "ID");
      table.AddChildTable("PART_SUBSTITUTE", "PART_ID", "SUBSTITUTE_PART_ID");
      table.AddChildTable("PART_CROSS_SELLING", "PART_ID", "CROSS_SELL_PART_ID");
      table.AddChildTable("PART_LOCATION", "PART_ID", "WAREHOUSE_ID", "LOCATION_ID");
      table.AddChildTable("CYCLE_COUNT_PART", "PART_ID", "WAREHOUSE_ID");
      table.AddChildTable("PART_UNITS_CONV", "PART_ID", "FROM_UM", "TO_UM");
      table.AddChildTable("PART_WAREHOUSE", "PART_ID", "WAREHOUSE_ID");
      // Keyed on part, required date and warehouse, but with UsePrimaryKey turned off for this
      // child table.
      childTable = table.AddChildTable("DEMAND_FORECAST", "PART_ID", "REQUIRED_DATE", "WAREHOUSE_ID");
      childTable.UsePrimaryKey = false;
      childTable = table.AddChildTable("PART_SHIPPING", "PART_ID", "CUSTOMER_ID", "SHIPTO_ID", "CONTAINER_PART_ID");
      childTable.AddRelatedTable(null, "VMFG", "CUSTOMER", "CUSTOMER_ID", "ID", new string[0]).NotFoundErrorMessageName = "CustomerNotFound";
      // Composite lookup: the comma-separated lists pair CUSTOMER_ID and SHIPTO_ID with the same
      // two columns of CUST_ADDRESS.
      childTable.AddRelatedTable(null, "VMFG", "CUST_ADDRESS", "CUSTOMER_ID,SHIPTO_ID", "CUSTOMER_ID,SHIPTO_ID", new string[0]).NotFoundErrorMessageName = "CustomerShipToNotFound";
      childTable.AddRelatedTable("CONTAINER", "VMFG", "UNITS", "CONTAINER_UM", "UNIT_OF_MEASURE", new string[0]).NotFoundErrorMessageName = "UnitOfMeasureNotFound";
      // Looks SKID_PART_ID up against PART.ID, the same table this document declares.
      childTable.AddRelatedTable(null, "VMFG", "PART", "SKID_PART_ID", "ID", new string[0]).NotFoundErrorMessageName = "SkidPartIDNotFound";
      childTable.AddRelatedTable("SKID", "VMFG", "UNITS", "SKID_UM", "UNIT_OF_MEASURE", new string[0]).NotFoundErrorMessageName = "UnitOfMeasureNotFound";
      childTable.AddRelatedTable(null, "VMFG", "PACKAGE_TYPE", "PACKAGE_TYPE", "CODE", new string[0]).NotFoundErrorMessageName = "PackageTypeNotFound";
    }

    protected override void OnBeforeLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
    {
      base.OnBeforeLoad(dataSet, keyValues);
    }

    protected override void OnAfterLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
    {
      base.OnAfterLoad(dataSet, keyValues);

      DataColumn column;

      // ORDER_POLICY accepts only the letters in RangeList and defaults to N;
      // PART_WAREHOUSE.ORDER_POLICY below uses the same list.
      column = (DataColumn)dataSet.Tables["PART"].Columns["ORDER_POLICY"];
      column.DefaultValue = "N";
      column.RangeList = "N,M,F,E,D,P";
      ((DataColumn)dataSet.Tables["PART"].Columns["PLANNING_LEADTIME"]).DefaultValue = 0;
      ((DataColumn)dataSet.Tables["PART"].Columns["ORDER_POINT"]).DefaultValue = 0;
      ((DataColumn)dataSet.Tables["PART"].Columns["SAFETY_STOCK_QTY"]).DefaultValue = 0;
      ((DataColumn)dataSet.Tables["PART"].Columns["FIXED_ORDER_QTY"]).DefaultValue = 0;
      ((DataColumn)dataSet.Tables["PART"].Columns["DAYS_OF_SUPPLY"]).DefaultValue = 0;
      ((DataColumn)dataSet.Tables["PART"].Columns["MINIMUM_ORDER_QTY"]).DefaultValue = 0;
      ((DataColumn)dataSet.Tables["PART"].Columns["MAXIMUM_ORDER_QTY"]).DefaultValue = 0;
      // FABRICATED is the only PART flag here defaulting to Y; every other PART flag below
      // defaults to N, and all accept N or Y.
      column = (DataColumn)dataSet.Tables["PART"].Columns["FABRICATED"];
      column.DefaultValue = "Y";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["PURCHASED"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["STOCKED"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["DETAIL_ONLY"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["DEMAND_HISTORY"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["TOOL_OR_FIXTURE"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["MRP_REQUIRED"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["MRP_EXCEPTIONS"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["PRIVATE_UM_CONV"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["INVENTORY_LOCKED"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["INSPECTION_REQD"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["PIECE_TRACKED"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["LENGTH_REQD"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["WIDTH_REQD"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["HEIGHT_REQD"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["CONSUMABLE"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART"].Columns["INTRASTAT_EXEMPT"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";

      // These defaults are the same values CheckPartLocation writes explicitly on rows it creates
      // (STATUS A, LOCKED N).
      column = (DataColumn)dataSet.Tables["PART_LOCATION"].Columns["STATUS"];
      column.DefaultValue = "A";
      column.RangeList = "A,H,U";
      column = (DataColumn)dataSet.Tables["PART_LOCATION"].Columns["LOCKED"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";

      // AUTO_CREATE defaults to N, the value CheckPartWarehouse also sets on rows it adds.
      column = (DataColumn)dataSet.Tables["PART_WAREHOUSE"].Columns["AUTO_CREATE"];
      column.DefaultValue = "N";
      column.RangeList = "N,Y";
      column = (DataColumn)dataSet.Tables["PART_WAREHOUSE"].Columns["ORDER_POLICY"];
      column.DefaultValue = "N";
      column.RangeList = "N,M,F,E,D,P";
    }

    protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
    {
      base.OnBeforeSave(dataSet);

      // Runs before the rows are written. Deleted sites get a Delete BOD now, using the original
      // PART_ID because the row is deleted. Modified sites are only flagged, so OnAfterSave can
      // send Add or Replace once the save is done.
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
        foreach (DataRow dataRow in dataSet.Tables["PART_SITE"].Rows)
        {
          if (dataRow.IsDeleted)
            Helpers.CreateBod(databaseInstanceName, "ItemMaster", "Part", "Delete", dataRow.ToOrigString("PART_ID"));
          else
            if (Helpers.DocumentIsModifed(dataRow))
              dataRow["BOD_REQD"] = true;
        }
    }

    /// <summary>
    /// Called for each saved row with its table name; only PART_SITE and PART get extra work, and
    /// other tables fall through the switch.
    /// </summary>
    protected override void OnSaveRow(string tableName, DataRow dataRow)
    {
      base.OnSaveRow(tableName, dataRow);

      switch (tableName)
      {
        case "PART_SITE":
          FinalizePartSite(dataRow);
          break;
        case "PART":
          if (dataRow.IsNewOrModified)
            Sync(dataRow);
          else
            if (dataRow.IsDeleted)
            {
              // DeletePart throws when the part has inventory transactions, so Sync is reached
              // only for parts that pass that check.
              DeletePart(dataRow);
              Sync(dataRow);
            }
          break;
      }
    }

    protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
    {
      base.OnAfterSave(dataSet);

      // Sends a BOD for each surviving PART_SITE row whose BOD_REQD is true, whatever set it,
      // choosing Add for new rows and Replace otherwise.
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
        foreach (DataRow dataRow in dataSet.Tables["PART_SITE"].Rows)
          if (!dataRow.IsDeleted)
          {
            if (dataRow.ToBoolean("BOD_REQD"))
              Helpers.CreateBod(databaseInstanceName, "ItemMaster", "Part", dataRow.IsNew ? "Add" : "Replace",
                dataRow.ToString("PART_ID"));
          }
    }

    #region Private Methods

    /// <summary>
    /// Looks the part up by its original ID in VMFG.INVENTORY_TRANS. Only whether a row exists
    /// matters: one match is enough to throw PartHasInvTransNoDelete.
    /// </summary>
    private void DeletePart(DataRow dataRow)
    {
      #region Check For Inventory Transactions
      /* Don't allow delete if there are inventory transactions.
       */
      String partId = dataRow.ToOrigString("ID");
      Query query = NewQuery();
      try
      {
        query.Prepare("select CLASS, QTY, TYPE, TRANSACTION_ID, TRANSACTION_DATE from VMFG.INVENTORY_TRANS where PART_ID = ?");
        query.Parameters[0] = partId;
        query.Execute();
        if (query.Read())
          throw new UserException(this, "PartHasInvTransNoDelete", partId);
      }
      finally
      {
        if (query != null)
          query.Dispose();
      }
      #endregion
    }

    /// <summary>
    /// Ensures the dataset holds a PART_WAREHOUSE row for the warehouse by scanning existing rows
    /// on WAREHOUSE_ID alone. If none matches, it adds one with the site row's PART_ID and
    /// AUTO_CREATE N. Example: with rows for W2 only, fieldValue W1 adds a W1 row, and a later call
    /// for W1 finds it and adds nothing.
    /// </summary>
    private void CheckPartWarehouse(DataRow dataRow, string fieldValue)
    {
      bool createPartWhse = true;
      foreach (DataRow dataRowPartWhse in dataRow.Table.DataSet.Tables["PART_WAREHOUSE"].Rows)
        if (dataRowPartWhse.ToString("WAREHOUSE_ID") == fieldValue)
        {
          createPartWhse = false;
          break;
        }

      if (createPartWhse)
      {
        DataSet dataSet = (DataSet)dataRow.Table.DataSet;
        DataRow dataRowNew = (DataRow)dataSet.Tables["PART_WAREHOUSE"].NewRow();
        dataRowNew["PART_ID"] = dataRow["PART_ID"];
        dataRowNew["WAREHOUSE_ID"] = fieldValue;
        dataRowNew["AUTO_CREATE"] = "N";
        dataSet.Tables["PART_WAREHOUSE"].Rows.Add(dataRowNew);
      }
    }

    /// <summary>
    /// Same pattern as CheckPartWarehouse for PART_LOCATION, matching on the warehouse and location
    /// pair; a new row starts unlocked with STATUS A.
    /// </summary>
    private void CheckPartLocation(DataRow dataRow, string fieldValueWhse, string fieldValueLoc)
    {
      bool createPartLoc = true;
      foreach (DataRow dataRowPartLoc in dataRow.Table.DataSet.Tables["PART_LOCATION"].Rows)
        if ((dataRowPartLoc.ToString("WAREHOUSE_ID") == fieldValueWhse) && (dataRowPartLoc.ToString("LOCATION_ID") == fieldValueLoc))
        {
          createPartLoc = false;
          break;
        }

      if (createPartLoc)
      {
        DataSet dataSet = (DataSet)dataRow.Table.DataSet;
        DataRow dataRowNew = (DataRow)dataSet.Tables["PART_LOCATION"].NewRow();
        dataRowNew["PART_ID"] = dataRow["PART_ID"];
        dataRowNew["WAREHOUSE_ID"] = fieldValueWhse;
        dataRowNew["LOCATION_ID"] = fieldValueLoc;
        dataRowNew["LOCKED"] = "N";
        dataRowNew["STATUS"] = "A";
        dataSet.Tables["PART_LOCATION"].Rows.Add(dataRowNew);
      }
    }

    /// <summary>
    /// Acts only on new PART_SITE rows. For each of the primary, backflush and inspection pairs,
    /// the warehouse row is ensured first, and the location only when a warehouse is also set, so a
    /// location without a warehouse is ignored. Example: primary W1/L1 plus backflush W1 with no
    /// location yields one W1 warehouse row and one W1/L1 location row.
    /// </summary>
    private void FinalizePartSite(DataRow dataRow)
    {
      if (dataRow.IsNew)
      {
        if (!dataRow.IsNull("PRIMARY_WHS_ID"))
        {
          CheckPartWarehouse(dataRow, dataRow.ToString("PRIMARY_WHS_ID"));
          if (!dataRow.IsNull("PRIMARY_LOC_ID"))
            CheckPartLocation(dataRow, dataRow.ToString("PRIMARY_WHS_ID"), dataRow.ToString("PRIMARY_LOC_ID"));
        }

        if (!dataRow.IsNull("BACKFLUSH_WHS_ID"))
        {
          CheckPartWarehouse(dataRow, dataRow.ToString("BACKFLUSH_WHS_ID"));
          if (!dataRow.IsNull("BACKFLUSH_LOC_ID"))
            CheckPartLocation(dataRow, dataRow.ToString("BACKFLUSH_WHS_ID"), dataRow.ToString("BACKFLUSH_LOC_ID"));
        }

        if (!dataRow.IsNull("INSPECT_WHS_ID"))
        {
          CheckPartWarehouse(dataRow, dataRow.ToString("INSPECT_WHS_ID"));
          if (!dataRow.IsNull("INSPECT_LOC_ID"))
            CheckPartLocation(dataRow, dataRow.ToString("INSPECT_WHS_ID"), dataRow.ToString("INSPECT_LOC_ID"));
        }
      }
    }

    /// <summary>
    /// Logs a part change to PART_SYNC. The row state picks Insert, Update or Delete, and a row in
    /// none of these states keeps Action.Nothing and returns at once. Deleted rows read the
    /// original ID.
    /// </summary>
    private void Sync(DataRow dataRow)
    {
      String partId = "";
      String type = "I";
      Action action = Action.Nothing;

      if (dataRow.IsNew)
      {
        action = Action.Insert;
        partId = dataRow.ToString("ID");
      }
      else
        if (dataRow.IsModified)
        {
          action = Action.Update;
          partId = dataRow.ToString("ID");
        }
        else
          if (dataRow.IsDeleted)
          {
            action = Action.Delete;
            partId = dataRow.ToOrigString("ID");
          }
      if (action == Action.Nothing)
        return;

      Utility utility = new Utility(this.DatabaseInstanceName);
      int eventId = utility.NextTransID("PART_SYNC");
      // A non-positive event ID from NextTransID ends the sync without writing anything.
      if (eventId <= 0)
        return;

      using (Query query = NewQuery())
      {
        query.Prepare("select PART_ID, TYPE, EVENT_ID from VMFG.PART_SYNC where PART_ID = ? order by EVENT_ID desc");
        query.Parameters[0] = partId;
        query.Execute();
        if (query.Read())
          if ((action == Action.Update) && (query.ToString("TYPE") == "U"))
            return; /* no need to sync */
      }

      switch (action)
      {
        case Action.Insert:
          type = "I";
          break;
        case Action.Update:
          type = "U";
          break;
        case Action.Delete:
          type = "D";
          break;
      }

      using (Updater updater = this.NewUpdater(DataspaceName, "PART_SYNC"))
      {
        // Each entry is written with EXCEPTION N under the event ID obtained above.
        updater.Prepare("insert into  PART_SYNC (EVENT_ID, TYPE, EXCEPTION, PART_ID) values (?, ?, ?, ?)");
        updater.Parameters[0] = eventId;
        updater.Parameters[1] = type;
        updater.Parameters[2] = "N";
        updater.Parameters[3] = partId; 
        updater.Execute();
      }
    }
    #endregion

    /// <summary>
    /// Nothing is Sync's starting value and means the row was neither new, modified nor deleted.
    /// </summary>
    public enum Action
    {
      Nothing = 0,
      Insert = 1,
      Update = 2,
      Delete = 3
    }
  }
}
