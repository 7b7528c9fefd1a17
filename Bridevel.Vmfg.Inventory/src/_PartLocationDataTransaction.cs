namespace Bridevel.Vmfg.Inventory
{
    using Bridevel.Data;
    using Bridevel.DataLogic;
    using Bridevel.Vmfg.Shared;

    /// <summary>
    /// Validates each stock adjustment against its part location, and, when allowed, creates the
    /// missing warehouse, location and part location before the adjustment is posted.
    /// </summary>
    internal class _PartLocationDataTransaction : DataTransaction
    {
        private ApplGlobal applGlobal;
        private Updater updaterLocation;
        private Updater updaterPartLoc;
        private Updater updaterWarehouse;

        public _PartLocationDataTransaction()
        {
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
            // ApplGlobal is loaded once per save, because MultiSite and AddLocOnTheFly decide
            // which insert statements are prepared and which rows may be created.
            this.applGlobal = new ApplGlobal(base.DatabaseInstanceName);
            this.applGlobal.Find();
            this.updaterLocation = base.NewUpdater("LOCATION");
            this.updaterLocation.Prepare("insert into LOCATION  (WAREHOUSE_ID, ID, TYPE, DESCRIPTION)");
            this.updaterPartLoc = base.NewUpdater("PART_LOCATION");
            this.updaterPartLoc.Prepare("insert into PART_LOCATION  (PART_ID, WAREHOUSE_ID, LOCATION_ID, STATUS, LOCKED, QTY, DESCRIPTION)");
            this.updaterWarehouse = base.NewUpdater("WAREHOUSE");
            // The warehouse insert is prepared with a SITE_ID column only in multi-site mode, so
            // the parameter count differs between the two modes and must match what
            // SavePartLocation assigns.
            if (this.applGlobal.MultiSite)
            {
                this.updaterWarehouse.Prepare("insert into WAREHOUSE  (ID, DESCRIPTION, SITE_ID)");
            }
            else
            {
                this.updaterWarehouse.Prepare("insert into WAREHOUSE  (ID, DESCRIPTION)");
            }
        }

        /// <summary>
        /// Rejects a row before any database work when a required key or the quantity is null;
        /// SITE_ID is required only in multi-site mode.
        /// </summary>
        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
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
            if (!this.applGlobal.MultiSite)
            {
                return;
            }
            if (dataRow.IsNull("SITE_ID"))
            {
                throw new UserException(this, "_PartLocation_SiteIDRequired", new object[0]);
            }
            // Each row overwrites SiteID, so after all rows are checked it holds the site of the
            // last row saved.
            this.applGlobal.SiteID = dataRow.ToString("SITE_ID");
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
            // All rows are checked in OnSaveRow first, so no location is validated or created
            // until every row has passed the null checks.
            this.SavePartLocation(dataSet);
            dataSet.AcceptChanges();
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

        /// <summary>
        /// Rows are processed in ENTRY_NO order, and the first failing row throws, which stops
        /// every later row.
        /// </summary>
        private void SavePartLocation(DataSet partLocation)
        {
            Query query = null;
            Query query2 = null;
            Query query3 = null;
            foreach (System.Data.DataRow row in partLocation.Tables[0].Select(null, "ENTRY_NO ASC"))
            {
                DataRow dataRow = (DataRow)row;
                // AddLocOnTheFly starts from the global setting for each row, so turning it off
                // for one row never carries over to the next.
                bool addLocOnTheFly = this.applGlobal.AddLocOnTheFly;
                string strB = "";
                string str7 = "";
                string str = dataRow.ToString("PART_ID");
                string str2 = dataRow.ToString("WAREHOUSE_ID");
                string str3 = dataRow.ToString("LOCATION_ID");
                bool flag2 = dataRow.ToBoolean("NEGATIVE_ALLOWED");
                string str4 = dataRow.ToString("TRANSACTION_CLASS");
                string str5 = dataRow.ToString("INSPECTION_REQD");
                decimal num = dataRow.ToDecimal("STOCK_QTY");
                string str6 = dataRow.ToString("SITE_ID");
                bool flag3 = false;
                // Transaction class "T" and rows that need inspection never create locations; a
                // missing part location for such rows is an error.
                if (str4 == "T")
                {
                    addLocOnTheFly = false;
                }
                if (str5 == "Y")
                {
                    addLocOnTheFly = false;
                }
                query2 = base.NewQuery();
                query2.Prepare("select  PART_ID, WAREHOUSE_ID, LOCATION_ID, " + "STATUS, LOCKED, QTY, TRANSIT " + " from VMFG.PART_LOCATION where " + " PART_ID = ? and " + "WAREHOUSE_ID = ? and " + "LOCATION_ID = ? ");
                query2.Parameters[0] = str;
                query2.Parameters[1] = str2;
                query2.Parameters[2] = str3;
                query2.Execute();
                flag3 = query2.Read();
                if (flag3)
                {
                    if (query2.ToString("LOCKED") == "Y")
                    {
                        query2.Dispose();
                        throw new UserException(this, "PartLocationLocked", new object[] { str2, str3, str });
                    }
                    strB = query2.ToString("STATUS");
                    // A class "R" row that needs inspection may post only to a part location whose
                    // status is "H"; a class "I" row may post only to status "A". Both cases use
                    // the same on-hold message.
                    if (((str4 == "R") && (str5 == "Y")) && (strB != "H"))
                    {
                        query2.Dispose();
                        throw new UserException(this, "PartLocationOnHold", new object[] { str2, str3, str });
                    }
                    if ((str4 == "I") && (strB != "A"))
                    {
                        query2.Dispose();
                        throw new UserException(this, "PartLocationOnHold", new object[] { str2, str3, str });
                    }
                    str7 = query2.ToString("TRANSIT");
                    // Transit part locations accept only class "A" transactions.
                    if ((str4 != "A") && (str7 == "Y"))
                    {
                        query2.Dispose();
                        throw new UserException(this, "PartLocationTransitOnly", new object[] { str2, str3, str });
                    }
                    // Checks the balance after the adjustment. For example, QTY 5 with STOCK_QTY
                    // -8 gives -3, which is rejected unless NEGATIVE_ALLOWED is set. STOCK_QTY is
                    // a signed delta.
                    if ((query2.ToDecimal("QTY") + num) < 0M)
                    {
                        if (!flag2)
                        {
                            query2.Dispose();
                            throw new UserException(this, "PartLocationNegativeBalance", new object[] { str2, str3, str });
                        }
                    }
                }
                else
                {
                    query2.Dispose();
                    // A missing part location is an error unless on-the-fly creation is still
                    // allowed for this row.
                    if (!addLocOnTheFly)
                    {
                        throw new UserException(this, "PartLocationNotFound", new object[] { str2, str3, str });
                    }
                }
                if (flag3)
                {
                    query2.Dispose();
                }
                else
                {
                    // Creates the parent rows in order: warehouse, then location, then part
                    // location, so each insert finds its parent row.
                    query3 = base.NewQuery();
                    // In multi-site mode the warehouse lookup is scoped to the row's site, so an
                    // ID that exists only at another site still causes an insert here.
                    if (this.applGlobal.MultiSite)
                    {
                        query3.Prepare("select  ID  from VMFG.WAREHOUSE where " + " ID = ? and " + "SITE_ID = ? ");
                        query3.Parameters[0] = str2;
                        query3.Parameters[1] = str6;
                    }
                    else
                    {
                        query3.Prepare("select  ID  from VMFG.WAREHOUSE where " + " ID = ?  ");
                        query3.Parameters[0] = str2;
                    }
                    query3.Execute();
                    if (!query3.Read())
                    {
                        query3.Dispose();
                        this.updaterWarehouse.Parameters[0] = str2;
                        this.updaterWarehouse.Parameters[1] = "Added by inventory adjustment";
                        if (this.applGlobal.MultiSite)
                        {
                            this.updaterWarehouse.Parameters[2] = str6;
                        }
                        this.updaterWarehouse.Execute();
                    }
                    else
                    {
                        query3.Dispose();
                    }
                    query = base.NewQuery();
                    query.Prepare("select WAREHOUSE_ID, ID " + " from VMFG.LOCATION " + "where WAREHOUSE_ID = ? and " + "ID = ?");
                    query.Parameters[0] = str2;
                    query.Parameters[1] = str3;
                    query.Execute();
                    if (!query.Read())
                    {
                        query.Dispose();
                        this.updaterLocation.Parameters[0] = str2;
                        this.updaterLocation.Parameters[1] = str3;
                        this.updaterLocation.Parameters[2] = "R";
                        this.updaterLocation.Parameters[3] = "Added by inventory adjustment";
                        this.updaterLocation.Execute();
                    }
                    else
                    {
                        query.Dispose();
                    }
                    this.updaterPartLoc.Parameters[0] = str;
                    this.updaterPartLoc.Parameters[1] = str2;
                    this.updaterPartLoc.Parameters[2] = str3;
                    // A new part location starts active, unlocked and with quantity 0. The
                    // adjustment quantity is not posted here, so the balance check above never
                    // runs for rows created this way.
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
