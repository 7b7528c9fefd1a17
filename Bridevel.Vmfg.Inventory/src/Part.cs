#pragma warning disable 1591

namespace Bridevel.Vmfg.Inventory
{
    using System;
    using System.IO;
    using LoadOption = System.Data.LoadOption;
    using Microsoft.VisualBasic;
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using Bridevel.DataLogic;

    /// <summary>
    /// Business component for manipulating Part business document.<para/>
    /// The lifetime of instances of this class is bound to activity and transaction lifetimes.
    /// </summary>
    [Serializable()]
    public class Part : BusinessDocument
    {
        //--
        #region Constructors ---------------------------

        public Part() : base()
        {
        }

        /// <summary>
        /// Passes the database instance name to the base document, so loads and saves use that
        /// instance rather than the default one.
        /// </summary>
        public Part(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        #endregion
        //--

        #region Public Events --------------------------

        /// <summary>
        /// Gets the type of the data logic component class associated with this business component.
        /// </summary>
        /// <value></value>
        /// <returns>The type of the data logic component associated with this business component.</returns>
        public override Type DataObjectType
        {
            // The business component delegates table layout and persistence to this data document
            // type, so the two must be kept paired.
            get { return typeof(PartDataDocument); }
        }

        /// <summary>
        /// Gets the type of the serviced component class associated with this business component.
        /// </summary>
        /// <value></value>
        /// <returns>The type of the serviced component associated with this business component.</returns>
        public override Type ServicedComponentType
        {
            // Names the serviced component that runs the data document's work inside the activity
            // and transaction.
            get { return typeof(PartServicedComponent); }
        }

        #endregion
        //--

        #region Public Methods -------------------------

        /// <summary>
        /// Browses for from a set of records from the data storage based on a search condition.
        /// </summary>
        /// <param name="columnNames">A comma-separated string containing the names of the fields to retrieve</param>
        /// <param name="searchCondition">A string containing a SQL WHERE clause in the format: WHERE FieldName1 = 'Value1' AND FieldName2 = 'Value2'</param>
        /// <param name="sortColumns">A string containing a sort options in the format: FieldName1, FieldName2, FieldName3 DESC</param>
        /// <returns>Returns the data set containing the loaded data.</returns>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            // Passing zero for both the start record and the maximum asks for the whole result set
            // without paging.
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }

        /// <summary>
        /// Browses for a set of records from the data storage based on a search condition.
        /// </summary>
        /// <param name="columnNames">A comma-separated string containing the names of the fields to retrieve</param>
        /// <param name="searchCondition">A string containing a SQL WHERE clause in the format: WHERE FieldName1 = 'Value1' AND FieldName2 = 'Value2'</param>
        /// <param name="sortColumns">A string containing a sort options in the format: FieldName1, FieldName2, FieldName3 DESC</param>
        /// <param name="startRecord">The first record to retrieve.</param>
        /// <param name="maxRecords">The maximum number of records to retrieve.</param>
        /// <returns>Returns the data set containing the loaded data.</returns>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            // The search condition and sort columns are SQL fragments supplied by the caller.
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }


        /// <summary>
        /// Load the Part record.
        /// </summary>
        public virtual void Load(string partID)
        {
            object[] param = { partID };
            // Loads PART together with all fourteen child tables declared in the data document.
            InvokeLoad(param);
        }

        /// <summary>
        /// Load the Part record stored in a stream.
        /// </summary>
        public virtual void Load(Stream stream, string partID)
        {
            object[] param = { partID };
            // Reads the document from the given stream, keyed by the part id.
            InvokeLoad(stream, param);
        }

        /// <summary>
        /// Finds the Part record matching the specified key values.
        /// </summary>
        public virtual void Find(string partID)
        {
            object[] param = { partID };
            // Find takes the same single key as Load and uses the same key order.
            InvokeFind(param);
        }

        /// <summary>
        /// Determines whether the Part record matching the specified key values exists.
        /// </summary>
        public virtual bool Exists(string partID)
        {
            object[] param = { partID };
            return InvokeExists(param);
        }

        /// <summary>
        /// Saves the Part record.
        /// </summary>
        public virtual void Save()
        {
            // Saves the whole document; edits to the protected quantity columns never reach this
            // point, because they are refused when the column changes.
            InvokeSave();
        }

        /// <summary>
        /// Save the Part record in a stream.
        /// </summary>
        public virtual void Save(Stream stream)
        {
            // Writes the document to the given stream, the counterpart of Load with a stream.
            InvokeSave(stream);
        }
        #endregion
        //--

        #region Public Table-Specific Methods ----

        public virtual DataRow NewPartRow(string partID)
        {
            // NewRow gives a detached row; it only takes part in a save after it has been added to
            // the table.
            DataRow newRow = (DataRow)base.Tables["PART"].NewRow();

            newRow["ID"] = partID;

            base.Tables["PART"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewPartSiteRow(string partID, string siteID)
        {
            DataRow newRow = (DataRow)base.Tables["PART_SITE"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["SITE_ID"] = siteID;

            base.Tables["PART_SITE"].Rows.Add(newRow);

            return newRow;
        }

        /// <summary>
        /// CONTAINER_PART_ID is set here, although the declared child key is PART_ID, CUSTOMER_ID
        /// and SHIPTO_ID only.
        /// </summary>
        public virtual DataRow NewPartShippingRow(string partID, string customerID, string shiptoID, string containerPartID)
        {
            DataRow newRow = (DataRow)base.Tables["PART_SHIPPING"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["CUSTOMER_ID"] = customerID;
            newRow["SHIPTO_ID"] = shiptoID;
            newRow["CONTAINER_PART_ID"] = containerPartID;

            base.Tables["PART_SHIPPING"].Rows.Add(newRow);

            return newRow;
        }

        /// <summary>
        /// The binary type value forms part of the key, so each part holds at most one row per type
        /// in each binary table.
        /// </summary>
        public virtual DataRow NewPartBinaryRow(string partID, string binaryType)
        {
            DataRow newRow = (DataRow)base.Tables["PART_BINARY"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["TYPE"] = binaryType;

            base.Tables["PART_BINARY"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewPartCOBinaryRow(string partID, string binaryType)
        {
            DataRow newRow = (DataRow)base.Tables["PART_CO_BINARY"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["TYPE"] = binaryType;

            base.Tables["PART_CO_BINARY"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewPartPOBinaryRow(string partID, string binaryType)
        {
            DataRow newRow = (DataRow)base.Tables["PART_PO_BINARY"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["TYPE"] = binaryType;

            base.Tables["PART_PO_BINARY"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewPartMFGBinaryRow(string partID, string binaryType)
        {
            DataRow newRow = (DataRow)base.Tables["PART_MFG_BINARY"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["TYPE"] = binaryType;

            base.Tables["PART_MFG_BINARY"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewPartAliasRow(string partID, string id)
        {
            DataRow newRow = (DataRow)base.Tables["PART_ALIAS"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["ID"] = id;

            base.Tables["PART_ALIAS"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewPartSubstituteRow(string partID, string substitutePartID)
        {
            DataRow newRow = (DataRow)base.Tables["PART_SUBSTITUTE"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["SUBSTITUTE_PART_ID"] = substitutePartID;

            base.Tables["PART_SUBSTITUTE"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewPartCrossSellingRow(string partID, string crossSellingPartID)
        {
            DataRow newRow = (DataRow)base.Tables["PART_CROSS_SELLING"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["CROSS_SELL_PART_ID"] = crossSellingPartID;

            base.Tables["PART_CROSS_SELLING"].Rows.Add(newRow);

            return newRow;
        }

        /// <summary>
        /// The key order is part, warehouse and then location, as declared for PART_LOCATION.
        /// </summary>
        public virtual DataRow NewPartLocationRow(string partID, string warehouseID, string locationID)
        {
            DataRow newRow = (DataRow)base.Tables["PART_LOCATION"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["WAREHOUSE_ID"] = warehouseID;
            newRow["LOCATION_ID"] = locationID;

            base.Tables["PART_LOCATION"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewPartWarehouseRow(string partID, string warehouseID)
        {
            DataRow newRow = (DataRow)base.Tables["PART_WAREHOUSE"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["WAREHOUSE_ID"] = warehouseID;

            base.Tables["PART_WAREHOUSE"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewCycleCountPartRow(string partID, string warehouseID)
        {
            DataRow newRow = (DataRow)base.Tables["CYCLE_COUNT_PART"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["WAREHOUSE_ID"] = warehouseID;

            base.Tables["CYCLE_COUNT_PART"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewPartUnitsConvRow(string partID, string fromUM, string toUM)
        {
            DataRow newRow = (DataRow)base.Tables["PART_UNITS_CONV"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["FROM_UM"] = fromUM;
            newRow["TO_UM"] = toUM;

            base.Tables["PART_UNITS_CONV"].Rows.Add(newRow);

            return newRow;
        }

        /// <summary>
        /// Four overloads fill DEMAND_FORECAST; whichever key columns are not passed are left at
        /// the column defaults.
        /// </summary>
        public virtual DataRow NewDemandForecastRow(string partID, string warehouseID, DateTime reqDate)
        {
            DataRow newRow = (DataRow)base.Tables["DEMAND_FORECAST"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["REQUIRED_DATE"] = reqDate;
            newRow["WAREHOUSE_ID"] = warehouseID;

            base.Tables["DEMAND_FORECAST"].Rows.Add(newRow);

            return newRow;
        }

        /// <summary>
        /// The date comes second in this overload, unlike the overload that starts with part,
        /// warehouse and date; the types keep the calls from being confused.
        /// </summary>
        public virtual DataRow NewDemandForecastRow(string partID, DateTime reqDate, string warehouseID, string siteID)
        {
            DataRow newRow = (DataRow)base.Tables["DEMAND_FORECAST"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["REQUIRED_DATE"] = reqDate;
            newRow["WAREHOUSE_ID"] = warehouseID;
            newRow["SITE_ID"] = siteID;

            base.Tables["DEMAND_FORECAST"].Rows.Add(newRow);

            return newRow;
        }

        /// <summary>
        /// The warehouse is not set here, although WAREHOUSE_ID is part of the declared key.
        /// </summary>
        public virtual DataRow NewDemandForecastRow(string partID, DateTime reqDate)
        {
            DataRow newRow = (DataRow)base.Tables["DEMAND_FORECAST"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["REQUIRED_DATE"] = reqDate;

            base.Tables["DEMAND_FORECAST"].Rows.Add(newRow);

            return newRow;
        }

        public virtual DataRow NewDemandForecastRow(string partID, DateTime reqDate, string siteID)
        {
            DataRow newRow = (DataRow)base.Tables["DEMAND_FORECAST"].NewRow();

            newRow["PART_ID"] = partID;
            newRow["REQUIRED_DATE"] = reqDate;
            newRow["SITE_ID"] = siteID;

            base.Tables["DEMAND_FORECAST"].Rows.Add(newRow);

            return newRow;
        }

        #endregion

        #region Data Column Protect ---

        /// <summary>
        /// The base handler runs first, and then the edit is refused if it targets a quantity the
        /// system calculates itself.
        /// </summary>
        protected override void OnDataColumnChanging(Bridevel.Data.DataRow dataRow, string tableName, string columnName, object proposedValue)
        {
            base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);

            // Tables other than these three pass through with no protection.
            if (tableName == "PART")
                OnDataColumnChangingPart(dataRow, columnName);

            else if (tableName == "PART_LOCATION")
                OnDataColumnChangingPartLocation(dataRow, columnName);

            else if (tableName == "PART_WAREHOUSE")
                OnDataColumnChangingPartWarehouse(dataRow, columnName);
        }

        private void OnDataColumnChangingPart(DataRow dataRow, string columnName)
        {
            // An empty string means the column is not protected, and the length test below relies
            // on that.
            string columnNameProtected = "";

            switch (columnName)
            {
                case "QTY_ON_HAND": columnNameProtected = columnName; break;
                case "QTY_AVAILABLE_ISS": columnNameProtected = columnName; break;
                case "QTY_AVAILABLE_MRP": columnNameProtected = columnName; break;
                case "QTY_ON_ORDER": columnNameProtected = columnName; break;
                case "QTY_IN_DEMAND": columnNameProtected = columnName; break;
            }

            if (columnNameProtected.Length > 0)
            {
                // Builds the table-qualified name for the message, for example "PART.QTY_ON_HAND".
                string fullColumnName = columnNameProtected.Insert(0, dataRow.Table.TableName + ".");
                // Throwing refuses the change, so the proposed value is never stored.
                throw new Bridevel.DataLogic.UserException(this, "ColumnProtected", new object[] { fullColumnName });
            }
        }

        /// <summary>
        /// The same rule as for PART, applied to the location quantity columns.
        /// </summary>
        private void OnDataColumnChangingPartLocation(DataRow dataRow, string columnName)
        {
            string columnNameProtected = "";

            switch (columnName)
            {
                case "QTY": columnNameProtected = columnName; break;
                case "COMMITTED_QTY": columnNameProtected = columnName; break;
                case "PURGE_QTY": columnNameProtected = columnName; break;
            }

            if (columnNameProtected.Length > 0)
            {
                string fullColumnName = columnNameProtected.Insert(0, dataRow.Table.TableName + ".");
                throw new Bridevel.DataLogic.UserException(this, "ColumnProtected", new object[] { fullColumnName });
            }
        }

        /// <summary>
        /// The same rule as for PART, applied to the committed, expected and availability columns
        /// of the warehouse.
        /// </summary>
        private void OnDataColumnChangingPartWarehouse(DataRow dataRow, string columnName)
        {
            string columnNameProtected = "";

            switch (columnName)
            {
                case "COMMITTED_CO": columnNameProtected = columnName; break;
                case "COMMITTED_REQ": columnNameProtected = columnName; break;
                case "COMMITTED_PLREQ": columnNameProtected = columnName; break;
                case "COMMITTED_IBT": columnNameProtected = columnName; break;
                case "AVAILABLE_QTY": columnNameProtected = columnName; break;
                case "EXPECTED_PO": columnNameProtected = columnName; break;
                case "EXPECTED_WO": columnNameProtected = columnName; break;
                case "EXPECTED_PL": columnNameProtected = columnName; break;
                case "EXPECTED_IBT": columnNameProtected = columnName; break;
                case "EXPECT_COMMIT_CO": columnNameProtected = columnName; break;
                case "EXPECT_COMMIT_REQ": columnNameProtected = columnName; break;
                case "EXPECT_COMMIT_PLR": columnNameProtected = columnName; break;
                case "EXPECT_COMMIT_IBT": columnNameProtected = columnName; break;
                case "UNALLOC_DEMAND_QTY": columnNameProtected = columnName; break;
                case "OUTBOUND_QTY": columnNameProtected = columnName; break;
                case "LOCKED_QTY": columnNameProtected = columnName; break;
                case "UNAVAILABLE_QTY": columnNameProtected = columnName; break;
                case "ON_HOLD_QTY": columnNameProtected = columnName; break;
            }

            if (columnNameProtected.Length > 0)
            {
                string fullColumnName = columnNameProtected.Insert(0, dataRow.Table.TableName + ".");
                throw new Bridevel.DataLogic.UserException(this, "ColumnProtected", new object[] { fullColumnName });
            }
        }
        #endregion
    }
}
