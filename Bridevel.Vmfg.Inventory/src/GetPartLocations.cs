/*
 * Lists every stock location of a part together with the part's site-level default warehouses and
 * locations. A caller adds GET_PART_LOCATIONS rows through NewInputRow and calls Execute. The data
 * service's OnExecuteRow runs one query per input row and appends a PART_LOCATIONS child row for
 * each location returned. OnAfterExecute then calls AcceptChanges on the whole data set once all
 * rows are processed.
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
    internal class GetPartLocations : BusinessService
    {
        public GetPartLocations() : base() {}

        public GetPartLocations(string databaseInstanceName) : base(databaseInstanceName) {}

        public override System.Type DataObjectType
        {
            get {return typeof(GetPartLocationsDataService);}
        }

        public override System.Type ServicedComponentType
        {
            get {return typeof(GetPartLocationsServicedComponent);}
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
        /// PART_ID is the input table's only column and its key; the row is added to
        /// GET_PART_LOCATIONS before it is returned.
        /// </summary>
        public virtual DataRow NewInputRow(string partID)
        {
            DataRow dataRow = (DataRow)Tables["GET_PART_LOCATIONS"].NewRow();
            dataRow["PART_ID"] = partID;
            Tables["GET_PART_LOCATIONS"].Rows.Add(dataRow);
            return dataRow;
        }
    }

    internal class GetPartLocationsServicedComponent : ServicedService
    {
        public override System.Type DataObjectType
        {
            get { return typeof(GetPartLocationsDataService); }
        }

        public GetPartLocationsServicedComponent() : base() { }
    }

    internal class GetPartLocationsDataService : DataService
    {
        /// <summary>
        /// This field is set at the start of each OnExecuteRow call from the current row's data
        /// set, so it points at that call's PART_LOCATIONS table; nothing else in this class reads
        /// it.
        /// </summary>
        private Bridevel.Data.DataTable outputDataTable;

        public GetPartLocationsDataService()
            : base()
        {
            // Output rows are keyed on PART_ID, WAREHOUSE_ID and LOCATION_ID. The remaining
            // columns carry the part's site defaults, lock flags, status, quantity and
            // descriptions for each location.
            var table = DeclareService(
                "VMFG",
                "GET_PART_LOCATIONS",
                new string[] { "PART_ID" });

            table.AddColumn("PART_ID", typeof(string));

            var childTable = table.AddChildTable("PART_LOCATIONS", new string[] { "PART_ID", "WAREHOUSE_ID", "LOCATION_ID" });
            childTable.AddColumn("PART_ID", typeof(string));
            childTable.AddColumn("WAREHOUSE_ID", typeof(string));
            childTable.AddColumn("LOCATION_ID", typeof(string));
            childTable.AddColumn("PRIMARY_WHS_ID", typeof(string));
            childTable.AddColumn("BACKFLUSH_WHS_ID", typeof(string));
            childTable.AddColumn("INSPECT_WHS_ID", typeof(string));
            childTable.AddColumn("PRIMARY_LOC_ID", typeof(string));
            childTable.AddColumn("BACKFLUSH_LOC_ID", typeof(string));
            childTable.AddColumn("INSPECT_LOC_ID", typeof(string));
            childTable.AddColumn("INV_LOCKED", typeof(string));
            childTable.AddColumn("PART_LOC_LOCKED", typeof(string));
            childTable.AddColumn("AUTO_ISSUE_LOC", typeof(string));
            childTable.AddColumn("DEF_INSPECT_LOC", typeof(string));
            childTable.AddColumn("TYPE", typeof(string));
            childTable.AddColumn("STATUS", typeof(string));
            childTable.AddColumn("HOLD_REASON_ID", typeof(string));
            childTable.AddColumn("LOCATION_DESC", typeof(string));
            childTable.AddColumn("WAREHOUSE_DESC", typeof(string));
            childTable.AddColumn("SITE_ID", typeof(string));
            childTable.AddColumn("INV_NOT_SHARED", typeof(string));
            childTable.AddColumn("QTY", typeof(decimal));

        }

        protected override void OnBeforeExecute(DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

        protected override void OnExecuteRow(string tableName, DataRow dataRow)
        {
            base.OnExecuteRow(tableName, dataRow);

            // Rows of any other table get only the base handling.
            if (tableName != "GET_PART_LOCATIONS")
                return;

            outputDataTable =
                (Bridevel.Data.DataTable)dataRow.Table.DataSet.Tables["PART_LOCATIONS"];


            string queryText = string.Empty;
            Query query = NewQuery();

            try
            {
                // The joins give one row per PART_LOCATION of the part whose warehouse belongs to
                // a site that has a PART_SITE row for that part, with that site's defaults
                // alongside. The inner joins drop locations with no LOCATION or WAREHOUSE record.
                // There is no LOCKED or STATUS filter, so held and locked locations are listed
                // too. INV_LOCKED takes the PART_SITE value and falls back to the PART value when
                // that is null.
                queryText = "NATIVE_SYNTAX:" +
                    "SELECT PS.PRIMARY_WHS_ID AS PRIMARY_WHS_ID, PS.BACKFLUSH_WHS_ID AS BACKFLUSH_WHS_ID, " +
                    " PS.INSPECT_WHS_ID AS INSPECT_WHS_ID, " +
                    " PS.PRIMARY_LOC_ID AS PRIMARY_LOC_ID, " +
                    " PS.BACKFLUSH_LOC_ID AS BACKFLUSH_LOC_ID, " +
                    " PS.INSPECT_LOC_ID AS INSPECT_LOC_ID, " +
                    " COALESCE(PS.INVENTORY_LOCKED, P.INVENTORY_LOCKED) AS INV_LOCKED, " +
                    " PL.LOCKED AS PART_LOC_LOCKED,   " +
                    " PL.PART_ID AS PART_ID, " +
                    " PL.AUTO_ISSUE_LOC AS AUTO_ISSUE_LOC, PL.DEF_INSPECT_LOC AS DEF_INSPECT_LOC, "+
                    " PL.WAREHOUSE_ID AS WAREHOUSE_ID, PL.LOCATION_ID AS LOCATION_ID, " +
                    " L.TYPE AS TYPE, " +
                    " PL.STATUS AS STATUS, " +
                    " PL.HOLD_REASON_ID AS HOLD_REASON_ID, " +
                    " PL.QTY AS QTY, " +
                    " W.DESCRIPTION AS WAREHOUSE_DESC, " +
                    " L.DESCRIPTION AS LOCATION_DESC, " +
                    " W.SITE_ID AS SITE_ID,  " +
                    " W.INV_NOT_SHARED AS INV_NOT_SHARED " +
                    " FROM " +
                    " PART_LOCATION PL INNER JOIN " +
                    " PART_SITE PS ON PL.PART_ID = PS.PART_ID INNER JOIN " +
                    " LOCATION L ON PL.WAREHOUSE_ID = L.WAREHOUSE_ID AND PL.LOCATION_ID = L.ID INNER JOIN " +
                    " WAREHOUSE W ON L.WAREHOUSE_ID = W.ID AND PS.SITE_ID = W.SITE_ID INNER JOIN " +
                    " PART P ON PS.PART_ID = P.ID  " +
                    " WHERE " +
                    " PL.PART_ID = ? "       
                ;

                query.Prepare(queryText);
                // The input row's PART_ID is passed as a parameter rather than written into the
                // query text.
                query.Parameters[0] = dataRow["PART_ID"];

                query.Execute();

                // Each returned row becomes one output row. When no rows come back, the part
                // simply gets no PART_LOCATIONS entries and no error is raised.
                while (query.Read())
                {
                    DataRow outputDataRow = (DataRow)outputDataTable.NewRow();

                    // PART_ID is copied from the input row; the query filtered on that same value.
                    outputDataRow["PART_ID"] = dataRow["PART_ID"];
                    outputDataRow["WAREHOUSE_ID"] = query["WAREHOUSE_ID"];
                    outputDataRow["LOCATION_ID"] = query["LOCATION_ID"];
                    outputDataRow["PRIMARY_WHS_ID"] = query["PRIMARY_WHS_ID"];
                    outputDataRow["BACKFLUSH_WHS_ID"] = query["BACKFLUSH_WHS_ID"];
                    outputDataRow["INSPECT_WHS_ID"] = query["INSPECT_WHS_ID"];
                    outputDataRow["BACKFLUSH_LOC_ID"] = query["BACKFLUSH_LOC_ID"];
                    outputDataRow["INSPECT_LOC_ID"] = query["INSPECT_LOC_ID"];
                    outputDataRow["PRIMARY_LOC_ID"] = query["PRIMARY_LOC_ID"];
                    outputDataRow["INV_LOCKED"] = query["INV_LOCKED"];
                    outputDataRow["PART_LOC_LOCKED"] = query["PART_LOC_LOCKED"];
                    outputDataRow["AUTO_ISSUE_LOC"] = query["AUTO_ISSUE_LOC"];
                    outputDataRow["DEF_INSPECT_LOC"] = query["DEF_INSPECT_LOC"];
                    outputDataRow["TYPE"] = query["TYPE"];
                    outputDataRow["STATUS"] = query["STATUS"];
                    outputDataRow["HOLD_REASON_ID"] = query["HOLD_REASON_ID"];
                    outputDataRow["QTY"] = query["QTY"];
                    outputDataRow["WAREHOUSE_DESC"] = query["WAREHOUSE_DESC"];
                    outputDataRow["LOCATION_DESC"] = query["LOCATION_DESC"];
                    outputDataRow["SITE_ID"] = query["SITE_ID"];
                    outputDataRow["INV_NOT_SHARED"] = query["INV_NOT_SHARED"];

                    outputDataTable.Rows.Add(outputDataRow);
                }
                // The reader is closed only on success; the finally block disposes the query
                // whether or not execute or read throws.
                query.CloseReader();

            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
                query.Dispose();
            }
             
        }

        protected override void OnAfterExecute(DataSet dataSet)
        {
            base.OnAfterExecute(dataSet);
            // This runs after the base step, so AcceptChanges covers every PART_LOCATIONS row
            // added by the per-row calls.
            dataSet.AcceptChanges();
        }
    }
}
