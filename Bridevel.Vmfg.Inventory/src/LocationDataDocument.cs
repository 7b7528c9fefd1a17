/*
 * Declares the Location data layout and adjusts the TYPE column after each load. LOCATION has a
 * two-column key, WAREHOUSE_ID then ID, in the same order that Location passes its values to
 * InvokeLoad, Find and Exists. It links to WAREHOUSE, CUSTOMER and VENDOR rows, each with its own
 * not-found message name, and the other hooks only forward to DataDocument.
 */
#pragma warning disable 1591

namespace Bridevel.Vmfg.Inventory
{
    using System.Data;
    using Microsoft.VisualBasic;
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using Bridevel.DataLogic;

    /// <summary>
    /// Data component for manipulating Location data documents.<para/>
    /// The lifetime of instances of this class is bound to activity lifetime.
    /// </summary>
    public class LocationDataDocument : DataDocument
    {
        //--
        #region Constructors ---------------------------
        public LocationDataDocument() : base()
        {
            TableDefinition tableDef1;

            tableDef1 = DeclareTable("VMFG", "LOCATION", "WAREHOUSE_ID", "ID");
            // The owning column comes before the related table's key, so WAREHOUSE_ID here is
            // paired with WAREHOUSE.ID.
            tableDef1.AddRelatedTable(null, "VMFG", "WAREHOUSE", "WAREHOUSE_ID", "ID").
                NotFoundErrorMessageName = "WarehouseNotFound";
            tableDef1.AddRelatedTable(null, "VMFG", "CUSTOMER", "CUSTOMER_ID", "ID").
                NotFoundErrorMessageName = "CustomerNotFound";
            tableDef1.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID").
                NotFoundErrorMessageName = "VendorNotFound";
        }
        #endregion

        #region Public Events --------------------------
        protected override void OnBeforeLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
        {
            base.OnBeforeLoad(dataSet, keyValues);
        }

        protected override void OnAfterLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
        {
            // This runs after the base handling, on the loaded data set. The LOCATION table must
            // contain a TYPE column, or the lookup yields null and the next line throws.
            base.OnAfterLoad(dataSet, keyValues);

            // Location
            Bridevel.Data.DataColumn column = (Bridevel.Data.DataColumn)((System.Data.DataSet)dataSet).Tables["LOCATION"].Columns["TYPE"];
            // New rows added after the load, for example through NewLocationRow, start with TYPE
            // R, and RangeList holds the five listed codes.
            column.DefaultValue = "R";
            column.RangeList = "R,T,F,C,V";
        }

        protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
        }

        protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
        }

        protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }
        #endregion
    }
}
