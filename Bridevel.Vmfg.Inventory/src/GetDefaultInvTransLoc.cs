/*
 * Finds a default warehouse and location, with its quantity, for each part in a batch of requests.
 * A caller fills GET_DEF_WHSE_LOC through NewInputRow, one row per ENTRY_NO with site, part and an
 * optional warehouse, and then calls Execute. The data service's OnExecuteRow hands each input row
 * to GetDefaultInvTransLoc, which tries a fixed sequence of PART_SITE and PART_LOCATION queries
 * and writes exactly one row into the child table GET_DEF_WHSE_LOC_RESULT. ENTRY_NO is copied into
 * that row so callers can match answers to requests.
 */
using System;
using System.EnterpriseServices;

using Bridevel;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Inventory
{
    [Serializable]
    public class GetDefaultInvTransLoc : BusinessService
    {
        public GetDefaultInvTransLoc() : base() {}

        public GetDefaultInvTransLoc(string databaseInstanceName) : base(databaseInstanceName) {}

        public override System.Type DataObjectType
        {
            get {return typeof(GetDefaultInvTransLocDataService);}
        }

        public override System.Type ServicedComponentType
        {
            get {return typeof(GetDefaultInvTransLocServicedComponent);}
        }

        public virtual void Prepare()
        {
            InvokePrepare();
        }

        public virtual void Execute()
        {
            InvokeExecute();
        }

        /// <summary>
        /// ENTRY_NO is the input table's key. The row is added before it is returned, so the caller
        /// can then set SITE_ID, PART_ID and WAREHOUSE_ID on it.
        /// </summary>
        public virtual DataRow NewInputRow(int entryNo)
        {
            DataRow dataRow = (DataRow)Tables["GET_DEF_WHSE_LOC"].NewRow();
            dataRow["ENTRY_NO"] = entryNo;
            Tables["GET_DEF_WHSE_LOC"].Rows.Add(dataRow);
            return dataRow;
        }
        
    }
    
    public class GetDefaultInvTransLocServicedComponent : ServicedService
    {
        public override System.Type DataObjectType
        {
            get {return typeof(GetDefaultInvTransLocDataService);}
        }

        public GetDefaultInvTransLocServicedComponent() : base() {}
    }


    public class GetDefaultInvTransLocDataService : DataService
    {
        public GetDefaultInvTransLocDataService() : base()
        {
            // The input table holds one row per request, keyed on ENTRY_NO. The result child table
            // is keyed on all five of its columns, QTY included.
            var table = DeclareService(
                "VMFG",
                "GET_DEF_WHSE_LOC",
                new string [] {"ENTRY_NO"});

            table.AddColumn("ENTRY_NO", typeof(int));
            table.AddColumn("SITE_ID", typeof(string));
            table.AddColumn("PART_ID", typeof(string));
            table.AddColumn("WAREHOUSE_ID", typeof(string));

            var childTable = table.AddChildTable("GET_DEF_WHSE_LOC_RESULT", new string [] {"ENTRY_NO", "PART_ID", "WAREHOUSE_ID", "LOCATION_ID", "QTY"});
            childTable.AddColumn("ENTRY_NO", typeof(int));
            childTable.AddColumn("PART_ID", typeof(string));
            childTable.AddColumn("WAREHOUSE_ID", typeof(string));
            childTable.AddColumn("LOCATION_ID", typeof(string));
            childTable.AddColumn("QTY", typeof(decimal));
        }

        protected override void OnBeforeExecute(DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

        protected override void OnExecuteRow(string tableName, DataRow inputRow)
        {
            base.OnExecuteRow(tableName, inputRow);
            // Only input rows trigger a lookup; rows of any other table get just the base
            // handling.
            if (tableName == "GET_DEF_WHSE_LOC")
            {
                GetDefaultInvTransLoc(inputRow);
            }
        }

        protected override void OnAfterExecute(DataSet dataSet)
        {
            base.OnAfterExecute(dataSet);
        }

        /// <summary>
        /// Returns the first unlocked PART_LOCATION row for the part in the warehouse, or an empty
        /// string when none matches. It requires STATUS 'H' when inspection is true and 'A'
        /// otherwise. The query has no ORDER BY, so when several rows match, the one returned is up
        /// to the database.
        /// </summary>
        private string GetPartDefaultLocation(string partID, string warehouseID, bool inspection)
        {
            Query location = NewQuery();
            string locationID = "";
            var StatusCheck = "";
            if (inspection)
            {
                StatusCheck = " and STATUS = 'H' ";
			}
            else
            {
                StatusCheck = " and STATUS = 'A' ";
            }

            location.Prepare("select LOCATION_ID from VMFG.PART_LOCATION where PART_ID = ? and WAREHOUSE_ID = ? " + StatusCheck + " and locked = 'N'");
            location.Parameters[0] = partID;
            location.Parameters[1] = warehouseID;
            location.Execute();
            if (location.Read())
            {
                locationID = location.ToString("LOCATION_ID");
            }
            location.Close();

            return locationID;
        }

        /// <summary>
        /// Builds one result row by trying lookups in order and stopping at the first that returns
        /// a row. With no warehouse, it tries the part's primary location at the site, then the
        /// first unlocked, active location in any non-project warehouse of the site. With a
        /// warehouse, it tries the primary location if it is in that warehouse and is unlocked and
        /// active, then the first such location in that warehouse, then the first anywhere in the
        /// site, and last the primary location with no status, lock or project checks.
        /// </summary>
        private void GetDefaultInvTransLoc(DataRow inputRow)
        {
            int entryNo = inputRow.ToInt32("ENTRY_NO");
            // A null SITE_ID, PART_ID or WAREHOUSE_ID becomes an empty string, so a null warehouse
            // takes the same branch as a blank one and the queries get '' rather than null.
            string siteID = inputRow.IsNotNull("SITE_ID") ? inputRow.ToString("SITE_ID") : "";
            string partID = inputRow.IsNotNull("PART_ID") ? inputRow.ToString("PART_ID") : "";
            string warehouseID = inputRow.IsNotNull("WAREHOUSE_ID") ? inputRow.ToString("WAREHOUSE_ID") : "";
            // These defaults are what gets written when every lookup fails. For example, input
            // warehouse 'W1' with no match anywhere yields WAREHOUSE_ID 'W1', LOCATION_ID '' and
            // QTY 0; a blank input warehouse yields '' for both IDs.
            string locationID = "";
            decimal savedQty = 0;
            
            // The result table is reached through the input row's data set, which is where the
            // constructor's GET_DEF_WHSE_LOC_RESULT child table lives.
            System.Data.DataTable outputDataTable = (System.Data.DataTable)(Bridevel.Data.DataTable)inputRow.Table.DataSet.Tables["GET_DEF_WHSE_LOC_RESULT"];
            Query whsQuery = NewQuery();
            Query opsQuery = null;
            if (warehouseID == "")
            {
                // Looks up the primary location from PART_SITE for this site and part, provided a
                // matching PART_LOCATION row exists and the primary warehouse is not a
                // PROJECT_INFO ID. Unlike the later queries, it checks neither LOCKED nor STATUS.
                // It has no ORDER BY, and only the first row read is used.
                whsQuery.Prepare(
                      "SELECT pl.WAREHOUSE_ID, pl.LOCATION_ID, pl.QTY FROM VMFG.PART_SITE ps "
                    + "   INNER JOIN VMFG.PART_LOCATION pl on pl.PART_ID = ps.PART_ID and pl.WAREHOUSE_ID = ps.PRIMARY_WHS_ID and pl.LOCATION_ID = ps.PRIMARY_LOC_ID "
                    + "WHERE ps.SITE_ID = ? "
                    + "  AND ps.PART_ID = ? "
                    + "  AND NOT EXISTS (SELECT pi.ID FROM VMFG.PROJECT_INFO pi WHERE pi.ID = ps.PRIMARY_WHS_ID)");
                whsQuery.Parameters[0] = siteID;
                whsQuery.Parameters[1] = partID;

                whsQuery.Execute();
                if (whsQuery.Read())
                {
                    warehouseID = whsQuery.ToString("WAREHOUSE_ID");
                    locationID = whsQuery.ToString("LOCATION_ID");
                    savedQty = whsQuery.ToDecimal("QTY");
                } 
                else
                {
                    opsQuery = NewQuery();
                    string statusQuery = "";
                    // Fallback: the first unlocked, active location of the part in any warehouse
                    // of the site, skipping warehouses whose ID is in PROJECT_INFO. Ordering by
                    // warehouse and then location makes the pick repeatable.
                    opsQuery.Prepare(
                          "SELECT pl.WAREHOUSE_ID, pl.LOCATION_ID, pl.QTY FROM VMFG.PART_LOCATION pl "
                        + "   INNER JOIN VMFG.WAREHOUSE w on w.ID = pl.WAREHOUSE_ID "
                        + "WHERE w.SITE_ID = ? "
                        + "and pl.PART_ID = ? "
                        + "and pl.LOCKED = 'N' "
                        + "and pl.STATUS = 'A' "
                        + "and NOT EXISTS (SELECT pi.ID FROM VMFG.PROJECT_INFO pi WHERE pi.ID = pl.WAREHOUSE_ID) "
                        + statusQuery
                        + "ORDER BY pl.WAREHOUSE_ID, pl.LOCATION_ID");
                    opsQuery.Parameters[0] = siteID;
                    opsQuery.Parameters[1] = partID;

                    opsQuery.Execute();
                    if (opsQuery.Read())
                    {
                        warehouseID = opsQuery.ToString("WAREHOUSE_ID");
                        locationID = opsQuery.ToString("LOCATION_ID");
                        savedQty = opsQuery.ToDecimal("QTY");
                    }
                    opsQuery.Close();
                }
                whsQuery.Close();
            }
            else
            {
                // Matches only when PART_SITE names the given warehouse as primary and has a
                // primary location, and that PART_LOCATION row is unlocked with STATUS 'A'.
                whsQuery.Prepare(
                      "select pl.LOCATION_ID, pl.QTY from VMFG.PART_LOCATION pl "
                    + "   INNER JOIN VMFG.PART_SITE ps ON ps.PART_ID = pl.PART_ID AND ps.PRIMARY_WHS_ID = pl.WAREHOUSE_ID "
                    + "       AND ps.PRIMARY_LOC_ID = pl.LOCATION_ID "
                    + "where ps.site_id = ? and ps.part_id = ? and ps.primary_whs_id = ? and ps.primary_loc_id is not null "
                    + "and pl.LOCKED = 'N' "
                    + "and pl.STATUS = 'A'"
                    );
                whsQuery.Parameters[0] = siteID;
                whsQuery.Parameters[1] = partID;
                whsQuery.Parameters[2] = warehouseID;

                whsQuery.Execute();
                if (whsQuery.Read())
                {
                    locationID = whsQuery.ToString("LOCATION_ID");
                    savedQty = whsQuery.ToDecimal("QTY");
                } else {
                    opsQuery = NewQuery();
                    // Next try: the first unlocked, active location in the given warehouse,
                    // checked to belong to the site; ordering by LOCATION_ID means the lowest one
                    // wins.
                    opsQuery.Prepare(
                          "SELECT pl.LOCATION_ID, pl.QTY FROM VMFG.PART_LOCATION pl "
                        + "   INNER JOIN VMFG.WAREHOUSE w on w.ID = pl.WAREHOUSE_ID "
                        + "WHERE w.SITE_ID = ? "
                        + "and pl.PART_ID = ? "
                        + "and pl.WAREHOUSE_ID = ? "
                        + "and pl.LOCKED = 'N' "
                        + "and pl.STATUS = 'A' "
                        + "ORDER BY pl.LOCATION_ID ASC");
                    opsQuery.Parameters[0] = siteID;
                    opsQuery.Parameters[1] = partID;
                    opsQuery.Parameters[2] = warehouseID;

                    opsQuery.Execute();
                    if (opsQuery.Read())
                    {
                        locationID = opsQuery.ToString("LOCATION_ID");
                        savedQty = opsQuery.ToDecimal("QTY");
                    }
                    else
                    {
                        // The query is closed before being replaced, because the same variable is
                        // reused and the Close after this block only reaches the newest query.
                        opsQuery.Close();
                        opsQuery = NewQuery();
                        // The third try drops the given warehouse and searches the whole site
                        // outside project warehouses, so the result may name a different warehouse
                        // than the input.
                        opsQuery.Prepare(
                        "SELECT pl.WAREHOUSE_ID, pl.LOCATION_ID, pl.QTY FROM VMFG.PART_LOCATION pl "
                            + "   INNER JOIN VMFG.WAREHOUSE w on w.ID = pl.WAREHOUSE_ID "
                            + "WHERE w.SITE_ID = ? "
                            + "AND pl.PART_ID = ? "
                            + "AND pl.LOCKED = 'N' "
                            + "AND pl.STATUS = 'A' "
                            + "AND NOT EXISTS (SELECT pi.ID FROM VMFG.PROJECT_INFO pi WHERE pi.ID = pl.WAREHOUSE_ID) " 
                            + "ORDER BY pl.WAREHOUSE_ID, pl.LOCATION_ID");
                        opsQuery.Parameters[0] = siteID;
                        opsQuery.Parameters[1] = partID;

                        opsQuery.Execute();
                        if (opsQuery.Read())
                        {
                            warehouseID = opsQuery.ToString("WAREHOUSE_ID");
                            locationID = opsQuery.ToString("LOCATION_ID");
                            savedQty = opsQuery.ToDecimal("QTY");
                        }

                        // The last resort runs only when the third try also found nothing. It
                        // closes and replaces whsQuery for the same reason as above, and it
                        // accepts the primary location without any lock, status or project filter.
                        if (locationID == "")
                        {
                            whsQuery.Close();
                            whsQuery = NewQuery();
                            whsQuery.Prepare(
                            "SELECT pl.WAREHOUSE_ID, pl.LOCATION_ID, pl.QTY FROM VMFG.PART_SITE ps "
                            + "   INNER JOIN VMFG.PART_LOCATION pl on pl.PART_ID = ps.PART_ID and pl.WAREHOUSE_ID = ps.PRIMARY_WHS_ID and pl.LOCATION_ID = ps.PRIMARY_LOC_ID "
                            + "WHERE ps.SITE_ID = ? "
                            + "AND ps.PART_ID = ? "
                            );
                            whsQuery.Parameters[0] = siteID;
                            whsQuery.Parameters[1] = partID;

                            whsQuery.Execute();
                            if (whsQuery.Read())
                            {
                                warehouseID = whsQuery.ToString("WAREHOUSE_ID");
                                locationID = whsQuery.ToString("LOCATION_ID");
                                savedQty = whsQuery.ToDecimal("QTY");
                            }
                        }
                    }
                    opsQuery.Close();
				}
                whsQuery.Close();
            }
            // Exactly one output row is added per input row, whether or not a location was found.
            DataRow outputDataRow = (DataRow)outputDataTable.NewRow();
            outputDataRow["ENTRY_NO"] = entryNo;
            outputDataRow["PART_ID"] = partID;
            outputDataRow["WAREHOUSE_ID"] = warehouseID;
            outputDataRow["LOCATION_ID"] = locationID;
            outputDataRow["QTY"] = savedQty;

            outputDataTable.Rows.Add(outputDataRow);
        }
    }
}
