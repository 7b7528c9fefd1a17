/*
 * Validates part-location rows for inventory transactions and posts them, creating warehouses,
 * locations and part locations that do not yet exist when the application setting allows it.
 * OnBeforeSave loads the application globals and prepares three insert updaters, whose column
 * lists fix the parameter order used later. OnSaveRow checks the required columns of each row.
 * OnAfterSave runs SavePartLocation over all rows in ENTRY_NO order, then accepts changes and
 * disposes the shared globals and updaters. OnSaveRow and SavePartLocation both read applGlobal,
 * so OnBeforeSave must have run first.
 */
namespace Bridevel.Vmfg.Inventory
{
    using Bridevel.Data;
    using Bridevel.DataLogic;
    using Bridevel.Vmfg.Shared;

    internal class _PartLocationDataTransaction : DataTransaction
    {
        /// <summary>
        /// Application globals loaded in OnBeforeSave. MultiSite chooses the warehouse SQL and the
        /// site checks, and AddLocOnTheFly gives each row its starting choice on whether a missing
        /// part location may be created.
        /// </summary>
        private ApplGlobal applGlobal;
        /// <summary>
        /// Insert updaters prepared once per save in OnBeforeSave and reused for every row that
        /// needs a new LOCATION, PART_LOCATION or WAREHOUSE record.
        /// </summary>
        private Updater updaterLocation;
        private Updater updaterPartLoc;
        private Updater updaterWarehouse;

        public _PartLocationDataTransaction()
        {
            // Declares the input table _PART_LOCATION, keyed on ENTRY_NO; SavePartLocation reads
            // each of the columns below by name from its rows.
            TableDefinition table = this.DeclareTransaction("VMFG", "_PART_LOCATION", new string[] { 
                "ENTRY_NO"
             });
            table.AddColumn("ENTRY_NO", typeof(int));
            table.AddColumn("PART_ID", typeof(string));
            table.AddColumn("WAREHOUSE_ID", typeof(string));
            table.AddColumn("LOCATION_ID", typeof(string));
            table.AddColumn("STOCK_QTY", typeof(decimal));
            table.AddColumn("NEGATIVE_ALLOWED", typeof(bool));
            table.AddColumn("INSPECTION_REQD", typeof(string));
            table.AddColumn("TRANSACTION_CLASS", typeof(string));
            table.AddColumn("SITE_ID", typeof(string));
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
            this.applGlobal = new ApplGlobal(base.DatabaseInstanceName);
            this.applGlobal.Find();
            this.updaterLocation = base.NewUpdater("LOCATION");
            // This column order fixes the parameter indices set in SavePartLocation: 0 warehouse,
            // 1 location ID, 2 type, 3 description.
            this.updaterLocation.Prepare("insert into LOCATION  (WAREHOUSE_ID, ID, TYPE, DESCRIPTION)");
            this.updaterPartLoc = base.NewUpdater("PART_LOCATION");
            // Parameters 0 to 6 in SavePartLocation follow this column order, from part ID through
            // to description.
            this.updaterPartLoc.Prepare("insert into PART_LOCATION  (PART_ID, WAREHOUSE_ID, LOCATION_ID, STATUS, LOCKED, QTY, DESCRIPTION)");
            this.updaterWarehouse = base.NewUpdater("WAREHOUSE");
            // With multiple sites the warehouse insert takes SITE_ID as a third parameter, which
            // is why SavePartLocation sets Parameters[2] only when MultiSite is true.
            if (this.applGlobal.MultiSite)
            {
                this.updaterWarehouse.Prepare("insert into WAREHOUSE  (ID, DESCRIPTION, SITE_ID)");
            }
            else
            {
                this.updaterWarehouse.Prepare("insert into WAREHOUSE  (ID, DESCRIPTION)");
            }
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
            // These required-column checks run before any database work; the first missing column
            // raises its own UserException and stops the save.
            if (dataRow.IsNull("PART_ID"))
            {
                throw new UserException(this, "_PartLocation_PartIDRequired", new object[0]);
            }
            if (dataRow.IsNull("WAREHOUSE_ID"))
            {
                throw new UserException(this, "_PartLocation_WarehouseIDRequired", new object[0]);
            }
            if (dataRow.IsNull("LOCATION_ID"))
            {
                throw new UserException(this, "_PartLocation_LocationIDRequired", new object[0]);
            }
            if (dataRow.IsNull("STOCK_QTY"))
            {
                throw new UserException(this, "_PartLocation_StockQtyRequired", new object[0]);
            }
            // A single-site database needs no SITE_ID, so the row is accepted at this point.
            if (!this.applGlobal.MultiSite)
            {
                return;
            }
            if (dataRow.IsNull("SITE_ID"))
            {
                throw new UserException(this, "_PartLocation_SiteIDRequired", new object[0]);
            }
            // Each row overwrites applGlobal.SiteID, so after all rows are checked it holds the
            // site of the last row.
            this.applGlobal.SiteID = dataRow.ToString("SITE_ID");
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
            // SavePartLocation writes the rows first; AcceptChanges then marks every row in the
            // data set as unchanged.
            this.SavePartLocation(dataSet);
            dataSet.AcceptChanges();
            // The null checks let cleanup run even when OnBeforeSave did not assign these fields.
            if (this.applGlobal != null)
            {
                this.applGlobal.Dispose();
            }
            if (this.updaterLocation != null)
            {
                this.updaterLocation.Dispose();
            }
            if (this.updaterPartLoc != null)
            {
                this.updaterPartLoc.Dispose();
            }
            if (this.updaterWarehouse != null)
            {
                this.updaterWarehouse.Dispose();
            }
        }

        private void SavePartLocation(DataSet partLocation)
        {
            Query locationQuery = null;
            Query partLocQuery = null;
            Query warehouseQuery = null;
            // Select with no filter and the sort "ENTRY_NO ASC" takes every row of the first table
            // in entry-number order, not in the order the rows were added.
            foreach (System.Data.DataRow row in partLocation.Tables[0].Select(null, "ENTRY_NO ASC"))
            {
                DataRow dataRow = (DataRow)row;
                // Each row starts from the global AddLocOnTheFly setting; transaction class "T" or
                // inspection "Y" turns it off, so such rows need a part location that already
                // exists.
                bool addLocOnTheFly = this.applGlobal.AddLocOnTheFly;
                string status = "";
                string transit = "";
                string partId = dataRow.ToString("PART_ID");
                string warehouseId = dataRow.ToString("WAREHOUSE_ID");
                string locationId = dataRow.ToString("LOCATION_ID");
                bool negativeAllowed = dataRow.ToBoolean("NEGATIVE_ALLOWED");
                string transactionClass = dataRow.ToString("TRANSACTION_CLASS");
                string inspectionReqd = dataRow.ToString("INSPECTION_REQD");
                decimal stockQty = dataRow.ToDecimal("STOCK_QTY");
                string siteId = dataRow.ToString("SITE_ID");
                bool partLocFound = false;
                if (transactionClass == "T")
                {
                    addLocOnTheFly = false;
                }
                if (inspectionReqd == "Y")
                {
                    addLocOnTheFly = false;
                }
                partLocQuery = base.NewQuery();
                // Looks up the existing part location by part, warehouse and location. A new query
                // is created for each row and disposed on every path, including before each throw.
                partLocQuery.Prepare("select  PART_ID, WAREHOUSE_ID, LOCATION_ID, " + "STATUS, LOCKED, QTY, TRANSIT " + " from VMFG.PART_LOCATION where " + " PART_ID = ? and " + "WAREHOUSE_ID = ? and " + "LOCATION_ID = ? ");
                partLocQuery.Parameters[0] = partId;
                partLocQuery.Parameters[1] = warehouseId;
                partLocQuery.Parameters[2] = locationId;
                partLocQuery.Execute();
                partLocFound = partLocQuery.Read();
                if (partLocFound)
                {
                    // Checks run in this order and the first failure throws: locked, then status
                    // (for class R with inspection, or for class I), then transit-only (for any
                    // class other than A), then negative balance.
                    if (partLocQuery.ToString("LOCKED") == "Y")
                    {
                        partLocQuery.Dispose();
                        throw new UserException(this, "PartLocationLocked", new object[] { warehouseId, locationId, partId });
                    }
                    status = partLocQuery.ToString("STATUS");
                    if (((transactionClass == "R") && (inspectionReqd == "Y")) && (status != "H"))
                    {
                        partLocQuery.Dispose();
                        throw new UserException(this, "PartLocationOnHold", new object[] { warehouseId, locationId, partId });
                    }
                    if ((transactionClass == "I") && (status != "A"))
                    {
                        partLocQuery.Dispose();
                        throw new UserException(this, "PartLocationOnHold", new object[] { warehouseId, locationId, partId });
                    }
                    transit = partLocQuery.ToString("TRANSIT");
                    if ((transactionClass != "A") && (transit == "Y"))
                    {
                        partLocQuery.Dispose();
                        throw new UserException(this, "PartLocationTransitOnly", new object[] { warehouseId, locationId, partId });
                    }
                    // Example: QTY 5 with STOCK_QTY -8 gives -3, which throws
                    // PartLocationNegativeBalance unless NEGATIVE_ALLOWED is true. QTY 5 with
                    // STOCK_QTY -5 gives 0 and passes.
                    if ((partLocQuery.ToDecimal("QTY") + stockQty) < 0M)
                    {
                        if (!negativeAllowed)
                        {
                            partLocQuery.Dispose();
                            throw new UserException(this, "PartLocationNegativeBalance", new object[] { warehouseId, locationId, partId });
                        }
                    }
                }
                else
                {
                    partLocQuery.Dispose();
                    // A part location that is not found is an error unless on-the-fly adding is
                    // still allowed for this row.
                    if (!addLocOnTheFly)
                    {
                        throw new UserException(this, "PartLocationNotFound", new object[] { warehouseId, locationId, partId });
                    }
                }
                if (partLocFound)
                {
                    partLocQuery.Dispose();
                }
                else
                {
                    // Before a new part location is inserted, its warehouse and location are
                    // looked up, and each is inserted only when its lookup returns no row.
                    warehouseQuery = base.NewQuery();
                    if (this.applGlobal.MultiSite)
                    {
                        // With multiple sites, a warehouse counts as present only when both its ID
                        // and the row's SITE_ID match.
                        warehouseQuery.Prepare("select  ID  from VMFG.WAREHOUSE where " + " ID = ? and " + "SITE_ID = ? ");
                        warehouseQuery.Parameters[0] = warehouseId;
                        warehouseQuery.Parameters[1] = siteId;
                    }
                    else
                    {
                        warehouseQuery.Prepare("select  ID  from VMFG.WAREHOUSE where " + " ID = ?  ");
                        warehouseQuery.Parameters[0] = warehouseId;
                    }
                    warehouseQuery.Execute();
                    if (!warehouseQuery.Read())
                    {
                        warehouseQuery.Dispose();
                        this.updaterWarehouse.Parameters[0] = warehouseId;
                        this.updaterWarehouse.Parameters[1] = "Added by inventory adjustment";
                        if (this.applGlobal.MultiSite)
                        {
                            this.updaterWarehouse.Parameters[2] = siteId;
                        }
                        this.updaterWarehouse.Execute();
                    }
                    else
                    {
                        warehouseQuery.Dispose();
                    }
                    locationQuery = base.NewQuery();
                    locationQuery.Prepare("select WAREHOUSE_ID, ID " + " from VMFG.LOCATION " + "where WAREHOUSE_ID = ? and " + "ID = ?");
                    locationQuery.Parameters[0] = warehouseId;
                    locationQuery.Parameters[1] = locationId;
                    locationQuery.Execute();
                    if (!locationQuery.Read())
                    {
                        locationQuery.Dispose();
                        this.updaterLocation.Parameters[0] = warehouseId;
                        this.updaterLocation.Parameters[1] = locationId;
                        // A location created here gets type R and the fixed description.
                        this.updaterLocation.Parameters[2] = "R";
                        this.updaterLocation.Parameters[3] = "Added by inventory adjustment";
                        this.updaterLocation.Execute();
                    }
                    else
                    {
                        locationQuery.Dispose();
                    }
                    // A part location created here starts with status A, LOCKED set to N and
                    // quantity 0; the row's STOCK_QTY is not written by this insert.
                    this.updaterPartLoc.Parameters[0] = partId;
                    this.updaterPartLoc.Parameters[1] = warehouseId;
                    this.updaterPartLoc.Parameters[2] = locationId;
                    this.updaterPartLoc.Parameters[3] = "A";
                    this.updaterPartLoc.Parameters[4] = "N";
                    this.updaterPartLoc.Parameters[5] = 0;
                    this.updaterPartLoc.Parameters[6] = "Added by inventory adjustment";
                    this.updaterPartLoc.Execute();
                }
            }
        }
    }
}
