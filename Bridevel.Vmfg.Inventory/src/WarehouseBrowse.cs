/*
 * Defines the warehouse business document, which groups a WAREHOUSE row with its LOCATION,
 * TRANSIT_TIME and WAREHOUSE_WIP_VAS child rows. Warehouse is the public entry point: its load,
 * find, exists and save calls forward to the base Invoke methods with the warehouse ID as the only
 * key, and its New...Row methods add rows to the four tables. WarehouseDataDocument declares this
 * table tree and lookups into other VMFG tables, each tied to a not-found message name. After a
 * load it sets column defaults and allowed values, and during save it rejects any warehouse row
 * that has no site ID.
 */
namespace Bridevel.Vmfg.Inventory
{
	using System;
	using System.IO;
	using System.EnterpriseServices;
	using Bridevel.Data;
	using Bridevel.DataLogic;
	using Bridevel.BusinessLogic;
	using Bridevel.Vmfg.Shared;

    public class Warehouse : BusinessDocument
    {
        public Warehouse()
        {
        }

        public Warehouse(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        public override Type DataObjectType
        {
            get
            {
                return typeof(WarehouseDataDocument);
            }
        }

        public override Type ServicedComponentType
        {
            get
            {
                return typeof(WarehouseServicedComponent);
            }
        }

        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }

        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns,
            int startRecord, int maxRecords)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }

        /// <summary>
        /// The single key value matches ID, the one key column declared for WAREHOUSE.
        /// </summary>
        public virtual void Load(string warehouseID)
        {
            InvokeLoad(new Object[]{warehouseID});
        }

        public virtual void Load(Stream stream, string warehouseID)
        {
            InvokeLoad(stream, new Object[]{warehouseID});
        }
        
        public virtual void Find(string warehouseID)
        {
            InvokeFind(new Object[]{warehouseID});
        }
        
        public virtual bool Exists(string warehouseID)
        {
            return InvokeExists(new Object[]{warehouseID});
        }
        
		public virtual void Save()
		{
			InvokeSave();
		}

		public virtual void Save(Stream stream)
		{
			InvokeSave(stream);
		}

		/// <summary>
		/// SITE_ID is set here along with ID because OnSaveRow throws SiteIDRequired for any
		/// WAREHOUSE row where SITE_ID is null.
		/// </summary>
		public virtual DataRow NewWarehouseRow(string WarehouseID, String siteID)
		{
			DataRow row = (DataRow) this.Tables["WAREHOUSE"].NewRow();
			row["ID"] = WarehouseID;
			row["SITE_ID"] = siteID;
			this.Tables["WAREHOUSE"].Rows.Add(row);
			return row;
		}

		/// <summary>
		/// Sets WAREHOUSE_ID and ID, the two key columns declared for LOCATION. The caller supplies
		/// the warehouse ID, and this method does not compare it to the loaded warehouse.
		/// </summary>
		public virtual DataRow NewLocationRow(string warehouseID,
			string locationID)
		{
			DataRow row = (DataRow) this.Tables["LOCATION"].NewRow();
			row["WAREHOUSE_ID"] = warehouseID;
			row["ID"] = locationID;
			this.Tables["LOCATION"].Rows.Add(row);
			return row;
		}

		/// <summary>
		/// Sets only the two warehouse IDs that form the TRANSIT_TIME key; the caller fills DAYS
		/// and any other columns.
		/// </summary>
		public virtual DataRow NewTransitTimeRow(string fromWarehouseID,
			string toWarehouseID)
		{
			DataRow row = (DataRow) this.Tables["TRANSIT_TIME"].NewRow();
			row["FROM_WAREHOUSE_ID"] = fromWarehouseID;
			row["TO_WAREHOUSE_ID"] = toWarehouseID;
			this.Tables["TRANSIT_TIME"].Rows.Add(row);
			return row;
		}

		/// <summary>
		/// Sets all three key columns of WAREHOUSE_WIP_VAS. WIP_VAS_ID is tied to SERVICE through
		/// the WH_WIP_VAS relation declared in the constructor.
		/// </summary>
		public virtual DataRow NewWarehouseWipVasRow(string warehouseID,
			string partID, string wipVasID)
		{
			DataRow row = (DataRow) this.Tables["WAREHOUSE_WIP_VAS"].NewRow();
			row["WAREHOUSE_ID"] = warehouseID;
			row["PART_ID"] = partID;
			row["WIP_VAS_ID"] = wipVasID;
			this.Tables["WAREHOUSE_WIP_VAS"].Rows.Add(row);
			return row;
		}
    }

    public class WarehouseServicedComponent : ServicedDocument
    {
        public override Type DataObjectType
        {
            get
            {
                return typeof(WarehouseDataDocument);
            }
        }
    }

    public class WarehouseDataDocument : DataDocument
    {
        public WarehouseDataDocument()
        {
			// WAREHOUSE is the root table, keyed by ID. The three child tables below hang off it,
			// each with its own list of key columns, the first of which names a warehouse.
			TableDefinition warehouseTable = 
				DeclareTable("VMFG", "WAREHOUSE", "ID");

			TableDefinition locationTable = 
				warehouseTable.AddChildTable("LOCATION", 
					"WAREHOUSE_ID", "ID");

			TableDefinition transitTimeTable = 
				warehouseTable.AddChildTable("TRANSIT_TIME", 
					"FROM_WAREHOUSE_ID", "TO_WAREHOUSE_ID");

			TableDefinition warehouseWipVasTable = 
				warehouseTable.AddChildTable("WAREHOUSE_WIP_VAS", 
					"WAREHOUSE_ID", "PART_ID", "WIP_VAS_ID");

			// LOCATION rows refer to CUSTOMER and VENDOR under their own relation names,
			// LOC_CUSTOMER and LOC_VENDOR. They reuse the same message names as the
			// warehouse-level lookups further down.
			locationTable.AddRelatedTable("LOC_CUSTOMER", 
				"VMFG", "CUSTOMER", "CUSTOMER_ID", "ID").
				NotFoundErrorMessageName = "CustomerNotFound";

			locationTable.AddRelatedTable("LOC_VENDOR", 
				"VMFG", "VENDOR", "VENDOR_ID", "ID").
				NotFoundErrorMessageName = "VendorNotFound";

			// Each service ID on a child row must match the ID of a service in SERVICE, or
			// WipVasIDNotFound is raised.
			warehouseWipVasTable.AddRelatedTable("WH_WIP_VAS", 
				"VMFG", "SERVICE", "WIP_VAS_ID", "ID").
				NotFoundErrorMessageName = "WipVasIDNotFound";

			// The warehouse-level lookups pass null as the relation name. Each one maps a
			// WAREHOUSE column to ID in the named VMFG table and names the message to use when no
			// match exists.
			warehouseTable.AddRelatedTable(null, 
				"VMFG", "SITE", "SITE_ID", "ID").
				NotFoundErrorMessageName = "SiteNotFound";

			warehouseTable.AddRelatedTable(null, 
				"VMFG", "REGION", "REGION_ID", "ID").
				NotFoundErrorMessageName = "RegionNotFound";

			warehouseTable.AddRelatedTable(null, 
				"VMFG", "COUNTRY", "COUNTRY_ID", "ID").
				NotFoundErrorMessageName = "CountryNotFound";

			warehouseTable.AddRelatedTable(null, 
				"VMFG", "CUSTOMER", "CUSTOMER_ID", "ID").
				NotFoundErrorMessageName = "CustomerNotFound";

			warehouseTable.AddRelatedTable(null, 
				"VMFG", "VENDOR", "VENDOR_ID", "ID").
				NotFoundErrorMessageName = "VendorNotFound";

			warehouseTable.AddRelatedTable(null, 
				"VMFG", "LABEL_FORMAT", "DEF_LBL_FORMAT_ID", "ID").
				NotFoundErrorMessageName = "WHLabelFormatIDNotFound";

        }

		protected override void OnBeforeLoad(DataSet dataSet, Object[] keyValues)
		{
			base.OnBeforeLoad(dataSet, keyValues);
		}

		protected override void OnAfterLoad(DataSet dataSet, Object[] keyValues)
		{
			base.OnAfterLoad(dataSet, keyValues);
			DataColumn column;
			// These are set after the base hook, on the loaded DataSet. INDEPENDENT,
			// INV_NOT_SHARED and MRP_EXEMPT default to N, while VDW_INSTALLED and WIP_VAS get only
			// an N/Y list and no default.
			column = (DataColumn)dataSet.Tables["WAREHOUSE"].Columns["INDEPENDENT"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["WAREHOUSE"].Columns["VDW_INSTALLED"];
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["WAREHOUSE"].Columns["INV_NOT_SHARED"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["WAREHOUSE"].Columns["MRP_EXEMPT"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["WAREHOUSE"].Columns["WIP_VAS"];
			column.RangeList = "N,Y";
			// CONSIGNED_TYPE allows N, C or V and is given no default here.
			column = (DataColumn)dataSet.Tables["WAREHOUSE"].Columns["CONSIGNED_TYPE"];
			column.RangeList = "N,C,V";
			// LOCATION TYPE defaults to R and allows R, T, F, C or V. After it come numeric
			// defaults of 0 for TRANSIT_TIME DAYS and WAREHOUSE_WIP_VAS UNIT_PRICE.
			column = (DataColumn)dataSet.Tables["LOCATION"].Columns["TYPE"];
			column.DefaultValue = "R";
			column.RangeList = "R,T,F,C,V";
			column = (DataColumn)dataSet.Tables["TRANSIT_TIME"].Columns["DAYS"];
			column.DefaultValue = 0;
			column = (DataColumn)dataSet.Tables["WAREHOUSE_WIP_VAS"].Columns["UNIT_PRICE"];
			column.DefaultValue = 0;
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
		}

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);

			// The check runs after the base save-row hook and applies only to WAREHOUSE rows, so
			// child rows pass through. A null SITE_ID stops the save with the SiteIDRequired
			// message.
			if (tableName == "WAREHOUSE" && dataRow.IsNull("SITE_ID"))
				throw new UserException(this, "SiteIDRequired");
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);
		}
    }
}
