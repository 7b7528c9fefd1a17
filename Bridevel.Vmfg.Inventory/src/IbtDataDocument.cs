/*
 * Defines a data document over the VMFG.IBT header table and its IBT_LINE, IBT_LINE_TRC_CTL and
 * binary child tables, with lookups into warehouses, sites, carriers, customers, parts and units
 * of measure. New headers get their ID from a numbering sequence, and loaded columns receive
 * defaults and allowed-value lists. At save time, OnSaveRow routes each row by table name. Header
 * rows are validated and completed by FinalizeIbt or checked by DeleteIbt, then recorded in
 * IBT_SYNC by Sync. Line rows are completed by FinalizeIbtLine, which may create a transit
 * location, or have their sourcing links removed by DeleteIbtLine. The applGlobal field is
 * recreated in OnBeforeAll, OnAfterLoad and OnBeforeSave, and the shared utility times OnSaveRow
 * and OnAfterSave.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Inventory
{
    public class IbtDataDocument : DataDocument
    {
        /// <summary>
        /// Used only inside Sync to classify a header row's state before it is mapped to the
        /// IBT_SYNC TYPE codes I, U and D; Nothing means no sync record is written.
        /// </summary>
        private enum Action
        {
            Nothing,
            Insert,
            Update,
            Delete
        }

        /// <summary>
        /// Replaced with a new instance in OnBeforeAll, OnAfterLoad and OnBeforeSave; OnBeforeAll
        /// disposes its own instance once the table declarations are finished, and only
        /// OnBeforeSave calls Find on it.
        /// </summary>
        private ApplGlobal applGlobal;
        /// <summary>
        /// Holds the conversion object built by the most recent FinalizeIbtLine call that had to
        /// convert a quantity; each such call builds a fresh one.
        /// </summary>
        private UnitofMeasureConversion unitofMeasureConversion;
        /// <summary>
        /// Shared by OnSaveRow and OnAfterSave for StartTimer/EndTimer pairs and for FinalizeBinary
        /// on binary rows; Sync builds its own Utility with the database instance name instead.
        /// </summary>
        private Utility utility = new Utility();
        
        public IbtDataDocument()
        {
        }

        /// <summary>
        /// Builds the document's table graph: IBT as root keyed by ID, its related lookup tables,
        /// and its children IBT_BINARY, IBT_LINE_TRC_CTL and IBT_LINE, with IBT_LINE_BINARY under
        /// IBT_LINE. Each lookup names the message raised when the referenced row is missing. The
        /// data columns listed here are the ones later read through names such as
        /// FROM_WAREHOUSE:SITE_ID or VMFG:PART:STOCK_UM.
        /// </summary>
        protected override void OnBeforeAll()
        {
            base.OnBeforeAll();
            applGlobal = new ApplGlobal(DatabaseInstanceName);
            TableDefinition TblDef;
            RelatedTableDefinition RelTbl;

            //	Declare the IBT table.
            TblDef = DeclareTable("VMFG", "IBT", new string[] { "ID" });

            //	SITE
            RelTbl = TblDef.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID", new string[] { });
            // SITE is declared with no data columns, so the lookup serves only to check that the
            // header's SITE_ID exists.
            RelTbl.NotFoundErrorMessageName = "SiteNotFound";

            //	FROM WAREHOUSE
            RelTbl = TblDef.AddRelatedTable("FROM_WAREHOUSE", "VMFG", "WAREHOUSE");
            // WAREHOUSE is joined twice, so each join gets its own alias; FinalizeIbt depends on
            // FROM_WAREHOUSE:SITE_ID and TO_WAREHOUSE:SITE_ID naming different rows when it
            // compares the two sites.
            RelTbl.NotFoundErrorMessageName = "PartWarehouseNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("FROM_WHSE_ID");
            RelTbl.KeyColumnNames = CreateStringArray("ID");
            RelTbl.DataColumnNames = CreateStringArray("SITE_ID", "DESCRIPTION", "NAME", "ADDR_1", "ADDR_2", "ADDR_3", "CITY", "STATE", "ZIPCODE", "COUNTRY", "REGION_ID", "COUNTRY_ID", "INDEPENDENT", "INV_NOT_SHARED");

            //	TO WAREHOUSE
            RelTbl = TblDef.AddRelatedTable("TO_WAREHOUSE", "VMFG", "WAREHOUSE");
            RelTbl.NotFoundErrorMessageName = "PartWarehouseNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("TO_WHSE_ID");
            RelTbl.KeyColumnNames = CreateStringArray("ID");
            RelTbl.DataColumnNames = CreateStringArray("SITE_ID", "DESCRIPTION", "NAME", "ADDR_1", "ADDR_2", "ADDR_3", "CITY", "STATE", "ZIPCODE", "COUNTRY", "REGION_ID", "COUNTRY_ID", "INDEPENDENT", "INV_NOT_SHARED");

            //	CARRIER
            RelTbl = TblDef.AddRelatedTable(null, "VMFG", "CARRIER");
            RelTbl.NotFoundErrorMessageName = "CarrierNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("CARRIER_ID");
            RelTbl.KeyColumnNames = CreateStringArray("ID");
            RelTbl.DataColumnNames = CreateStringArray("NAME", "SHIPPER_ID", "ROUTE", "SHIPPER_INSTRUCT", "COD_CHARGE", "ADDR_1", "ADDR_2", "ADDR_3", "CITY", "STATE", "ZIPCODE", "COUNTRY", "VAT_REGISTRATION", "PARCEL_ID", "WEB_URL");

            //	SHIP VIA
            RelTbl = TblDef.AddRelatedTable(null, "VMFG", "SHIP_VIA");
            // SHIP_VIA is keyed on CODE rather than ID and brings in no columns, so it acts only
            // as an existence check.
            RelTbl.NotFoundErrorMessageName = "ShipViaNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("SHIP_VIA");
            RelTbl.KeyColumnNames = CreateStringArray("CODE");

            //	OWNER ID
            RelTbl = TblDef.AddRelatedTable("OWNER_ID", "VMFG", "CUSTOMER");
            // CUSTOMER is joined twice on the header under the aliases OWNER_ID and CUSTOMER_ID,
            // so the two customer references are validated independently.
            RelTbl.NotFoundErrorMessageName = "CustomerNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("OWNER_ID");
            RelTbl.KeyColumnNames = CreateStringArray("ID");

            //	CUSTOMER ID
            RelTbl = TblDef.AddRelatedTable("CUSTOMER_ID", "VMFG", "CUSTOMER");
            RelTbl.NotFoundErrorMessageName = "CustomerNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("CUSTOMER_ID");
            RelTbl.KeyColumnNames = CreateStringArray("ID");

            //	VENDOR
            RelTbl = TblDef.AddRelatedTable(null, "VMFG", "VENDOR");
            RelTbl.NotFoundErrorMessageName = "VendorNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("VENDOR_ID");
            RelTbl.KeyColumnNames = CreateStringArray("ID");

            //	CONTACT
            RelTbl = TblDef.AddRelatedTable(null, "VMFG", "CONTACT");
            RelTbl.NotFoundErrorMessageName = "ContactNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("CONTACT_ID");
            RelTbl.KeyColumnNames = CreateStringArray("ID");

            //	Declare the IBT_BINARY table.
            TblDef.AddChildTable("IBT_BINARY", new string[] { "IBT_ID", "TYPE" });

            //	Declare the IBT_LINE_TRC_CTL table.
            TblDef.AddChildTable("IBT_LINE_TRC_CTL", new string[] { "IBT_ID", "IBT_LINE_NO" });

            //	Declare the IBT_LINE table.
            TableDefinition TblDef1;
            // IBT_LINE is keyed by IBT_ID plus LINE_NO, and the lookups declared on TblDef1 below
            // apply to each line row rather than to the header.
            TblDef1 = TblDef.AddChildTable("IBT_LINE", new string[] { "IBT_ID", "LINE_NO" });

            //	PART
            RelTbl = TblDef1.AddRelatedTable(null, "VMFG", "PART", "PART_ID", "ID", new string[] { "COMMODITY_CODE", "PRODUCT_CODE", "DESCRIPTION", "STOCK_UM", "HTS_CODE", "ORIG_COUNTRY_ID", "MATERIAL_CODE", "CONSUMABLE", "PIECE_TRACKED", "STATUS", "INTRASTAT_EXEMPT", "TARIFF_CODE" });
            // This clause filters out parts with PIECE_TRACKED 'Y'. The STOCK_UM fetched here
            // feeds the unit conversion and IBT_UM default in FinalizeIbtLine.
            RelTbl.AdditionalWhereClause = "PIECE_TRACKED <> 'Y' ";
            RelTbl.NotAvailableErrorMessageName = "PartNotAvailable";
            RelTbl.NotFoundErrorMessageName = "PartNotFound";
            //	PART SITE
            RelTbl = TblDef1.AddRelatedTable("", "VMFG", "PART_SITE", "IBT/SITE_ID,PART_ID", "SITE_ID,PART_ID", new string[] { });
            // The parent columns "IBT/SITE_ID,PART_ID" pair the header's SITE_ID with the line's
            // PART_ID. The clause keeps only part-site rows whose CONSUMABLE is null or 'N', and
            // UNIT_PRICE from this lookup is the fallback price in FinalizeIbtLine.
            RelTbl.AdditionalWhereClause = " CONSUMABLE IS NULL OR CONSUMABLE = 'N' ";
            RelTbl.NotFoundErrorMessageName = "PartNotFound";
            RelTbl.NotAvailableErrorMessageName = "PartInvalid";
            RelTbl.DataColumnNames = CreateStringArray("UNIT_PRICE", "PRIMARY_WHS_ID", "PRIMARY_LOC_ID", "CONSUMABLE", "PRODUCT_CODE", "FABRICATED", "VAT_CODE", "STATUS", "WHSALE_UNIT_COST", "UNIT_MATERIAL_COST", "FIXED_COST", "EXCISE_UNIT_PRICE");

            //	PURCHASE_UM
            RelTbl = TblDef1.AddRelatedTable("PURCHASE_UM", "VMFG", "UNITS");
            // The PURCHASE_UM alias is fed by the line's IBT_UM column, the same column used by
            // the IBT_UM alias below, so both resolve to the same UNITS row.
            RelTbl.NotFoundErrorMessageName = "UnitOfMeasureNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("IBT_UM");
            RelTbl.KeyColumnNames = CreateStringArray("UNIT_OF_MEASURE");
            RelTbl.DataColumnNames = CreateStringArray("SCALE");

            //	WEIGHT_UM
            RelTbl = TblDef1.AddRelatedTable("WEIGHT_UM", "VMFG", "UNITS");
            RelTbl.NotFoundErrorMessageName = "UnitOfMeasureNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("WEIGHT_UM");
            RelTbl.KeyColumnNames = CreateStringArray("UNIT_OF_MEASURE");
            RelTbl.DataColumnNames = CreateStringArray("SCALE");

            //	PACKAGE_TYPE
            RelTbl = TblDef1.AddRelatedTable(null, "VMFG", "PACKAGE_TYPE");
            // LENGTH, WIDTH and HEIGHT of the package type become readable on the line through
            // this lookup.
            RelTbl.NotFoundErrorMessageName = "PackageTypeNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("PACKAGE_TYPE");
            RelTbl.KeyColumnNames = CreateStringArray("CODE");
            RelTbl.DataColumnNames = CreateStringArray("LENGTH", "WIDTH", "HEIGHT");

            //	OWNER_ID
            RelTbl = TblDef1.AddRelatedTable(null, "VMFG", "CUSTOMER");
            // This line-level CUSTOMER lookup uses the line's own OWNER_ID and exposes the
            // customer NAME, separately from the header's OWNER_ID lookup.
            RelTbl.NotFoundErrorMessageName = "CustomerNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("OWNER_ID");
            RelTbl.KeyColumnNames = CreateStringArray("ID");
            RelTbl.DataColumnNames = CreateStringArray("NAME");
            
            //	DIMENSIONS_UM
            RelTbl = TblDef1.AddRelatedTable("DIMENSIONS_UM", "VMFG", "UNITS");
            RelTbl.NotFoundErrorMessageName = "UnitOfMeasureNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("DIMENSIONS_UM");
            RelTbl.KeyColumnNames = CreateStringArray("UNIT_OF_MEASURE");
            RelTbl.DataColumnNames = CreateStringArray("SCALE");

            //	IBT_UM
            RelTbl = TblDef1.AddRelatedTable("IBT_UM", "VMFG", "UNITS");
            RelTbl.NotFoundErrorMessageName = "UnitOfMeasureNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("IBT_UM");
            RelTbl.KeyColumnNames = CreateStringArray("UNIT_OF_MEASURE");
            RelTbl.DataColumnNames = CreateStringArray("SCALE");

            //	SHPD_DIMENSIONS_UM
            RelTbl = TblDef1.AddRelatedTable("SHPD_UM", "VMFG", "UNITS");
            // The alias SHPD_UM differs from its parent column name SHPD_DIMENSIONS_UM; references
            // to this lookup use the alias.
            RelTbl.NotFoundErrorMessageName = "UnitOfMeasureNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("SHPD_DIMENSIONS_UM");
            RelTbl.KeyColumnNames = CreateStringArray("UNIT_OF_MEASURE");
            RelTbl.DataColumnNames = CreateStringArray("SCALE");

            //	RCVD_DIMENSIONS_UM
            RelTbl = TblDef1.AddRelatedTable("RCVD_UM", "VMFG", "UNITS");
            RelTbl.NotFoundErrorMessageName = "UnitOfMeasureNotFound";
            RelTbl.ParentColumnNames = CreateStringArray("RCVD_DIMENSIONS_UM");
            RelTbl.KeyColumnNames = CreateStringArray("UNIT_OF_MEASURE");
            RelTbl.DataColumnNames = CreateStringArray("SCALE");

            // IBT_LINE_BINARY hangs under IBT_LINE with a three-part key, IBT_ID, IBT_LINE_NO and
            // TYPE, so each line can hold one binary per TYPE.
            TblDef1.AddChildTable("IBT_LINE_BINARY", new string[] { "IBT_ID", "IBT_LINE_NO", "TYPE" });
            // Only this method's instance is released here; later hooks create their own.
            applGlobal.Dispose();
        }

        protected override void OnBeforeLoad(DataSet dataSet, object[] keyValues)
        {
            // Fetches the instance information for the current database instance before the base
            // class loads the data.
            Dbms.GetInstanceInfo(databaseInstanceName);
            base.OnBeforeLoad(dataSet, keyValues);
        }

        /// <summary>
        /// Assigns the ID of a new IBT header; rows of any other table pass through untouched after
        /// the base call. The ID comes from the GENERAL sequence for VMFG.IBT.ID. Each drawn number
        /// is checked against existing IBT rows, and the loop keeps advancing until it draws one
        /// that is not yet used.
        /// </summary>
        protected override void OnBeforeAutoNumberRow(string tableName, DataRow dataRow)
        {
            base.OnBeforeAutoNumberRow(tableName, dataRow);

            if (tableName == "IBT")
            {
                string ibtId = "";
                string formattedNumber;
                string resetId;
                int sequenceNumber;
                bool numberAdvanced;
                short groupingSize;
                // Starts true so the loop body runs at least once. Despite the name, it is true
                // when the candidate ID already exists, which is what forces another draw. For
                // example, if 1001 is taken and 1002 is free, the loop draws twice and keeps 1002.
                bool availableIdFound = true;

                Query query = NewQuery();

                // The branch depends on whether the table has a SITE_ID column, not on its value;
                // with the column present, the site-aware overload draws from the sequence for
                // that site.
                if (dataRow.Table.Columns.Contains("SITE_ID"))
                {
                    string siteId = dataRow.ToString("SITE_ID");
                    query.Prepare("select ID from VMFG.IBT where ID = ?");

                    try
                    {
                        while (availableIdFound)
                        {
                            // Each call advances the sequence, so numbers skipped because they
                            // already exist in IBT are consumed and not handed out again by this
                            // loop.
                            ibtId = Dbms.GetNextNumberAndAdvance(databaseInstanceName, "VMFG", "IBT", "ID", "GENERAL", siteId, out formattedNumber, out resetId, out sequenceNumber, out numberAdvanced, out groupingSize);

                            query.Parameters[0] = ibtId;
                            query.Execute();
                            availableIdFound = query.Read();
                        }
                    }
                    finally
                    {
                        // Disposed in finally so the prepared query is released even when
                        // numbering or the lookup throws.
                        query.Dispose();
                    }
                }
                else
                {
                    query.Prepare("select ID from VMFG.IBT where ID = ?");

                    try
                    {
                        while (availableIdFound)
                        {
                            ibtId = Dbms.GetNextNumberAndAdvance(databaseInstanceName, "VMFG", "IBT", "ID", "GENERAL", out formattedNumber, out resetId, out sequenceNumber, out numberAdvanced, out groupingSize);

                            query.Parameters[0] = ibtId;
                            query.Execute();
                            availableIdFound = query.Read();
                        }
                    }
                    finally
                    {
                        query.Dispose();
                    }
                }

                // ID is written only after the loop finds an unused value, so the row never holds
                // a candidate that collides with an existing header.
                dataRow["ID"] = ibtId;
            }
        }

        /// <summary>
        /// Sets column defaults and allowed-value lists once the data set exists, so new rows added
        /// afterwards pick them up. STATUS defaults to R within H,F,R,C,X; MARKED_FOR_PURGE allows
        /// only N; CONSIGNED_XFR_TYPE allows Y or N; FREIGHT_TERMS allows P, B or C. Date defaults
        /// use DateTime.Today as evaluated at load time, so a document left open past midnight
        /// still defaults to the load day.
        /// </summary>
        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad(dataSet, keyValues);
            // Creates a fresh application-global object for this instance; Find is not called on
            // it here.
            applGlobal = new ApplGlobal(DatabaseInstanceName);

            DataColumn dataColumn;

            //	IBT
            dataColumn = (DataColumn)dataSet.Tables["IBT"].Columns["STATUS"];
            dataColumn.DefaultValue = "R";
            dataColumn.RangeList = "H,F,R,C,X";
            dataColumn = (DataColumn)dataSet.Tables["IBT"].Columns["MARKED_FOR_PURGE"];
            dataColumn.DefaultValue = "N";
            dataColumn.RangeList = "N";
            dataColumn = (DataColumn)dataSet.Tables["IBT"].Columns["CONSIGNED_XFR_TYPE"];
            dataColumn.DefaultValue = "N";
            dataColumn.RangeList = "Y,N";
            ((DataColumn)dataSet.Tables["IBT"].Columns["TRANSIT_DAYS"]).DefaultValue = 0;
            ((DataColumn)dataSet.Tables["IBT"].Columns["FREIGHT_TERMS"]).RangeList = "P,B,C";
            ((DataColumn)dataSet.Tables["IBT"].Columns["DESIRED_SHIP_DATE"]).DefaultValue = DateTime.Today;
            dataColumn = ((DataColumn)dataSet.Tables["IBT"].Columns["ORDER_DATE"]);
            dataColumn.DefaultValue = DateTime.Today;

            //	IBT_LINE
            dataColumn = ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["LINE_STATUS"]);
            // Line status defaults to A and may only be A or C; all quantity columns below start
            // at zero so arithmetic on new lines does not meet nulls.
            dataColumn.DefaultValue = "A";
            dataColumn.RangeList = "A,C";
            ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["USER_SHIPPED_QTY"]).DefaultValue = 0;
            ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["SHIPPED_QTY"]).DefaultValue = 0;
            ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["USER_RECV_QTY"]).DefaultValue = 0;
            ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["USER_ORDER_QTY"]).DefaultValue = 0;
            ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["ORDER_QTY"]).DefaultValue = 0;
            ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["RECEIVED_QTY"]).DefaultValue = 0;
            ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["DEM_ALLOCATED_QTY"]).DefaultValue = 0;
            ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["DEM_FULFILLED_QTY"]).DefaultValue = 0;
            ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["SUP_ALLOCATED_QTY"]).DefaultValue = 0;
            ((DataColumn)dataSet.Tables["IBT_LINE"].Columns["SUP_FULFILLED_QTY"]).DefaultValue = 0;
        }

        /// <summary>
        /// Runs once before any row is saved, giving the save a freshly loaded applGlobal.
        /// </summary>
        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
            applGlobal = new ApplGlobal(DatabaseInstanceName);
            applGlobal.Find();
        }

        /// <summary>
        /// Dispatches each saved row by table name. Header rows are finalized or delete-checked
        /// before Sync, so a UserException from validation stops the save before any IBT_SYNC
        /// record is written for that row. Line, trace-control and binary rows each have their own
        /// handling, and rows of other tables are ignored. EndTimer is reached only when no handler
        /// throws.
        /// </summary>
        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            utility.StartTimer();
            base.OnSaveRow(tableName, dataRow);

            switch (tableName)
            {
                case "IBT":
                    // Rows that are new or modified are handled before deleted rows are checked.
                    if (dataRow.IsNewOrModified)
                    {
                        FinalizeIbt(dataRow);
                        Sync(dataRow);                        
                    }
                    else if (dataRow.IsDeleted)
                    {
                        DeleteIbt(dataRow);
                        Sync(dataRow);
                    }
                    break;
                case "IBT_LINE":
                    if (dataRow.IsNewOrModified)
                    {
                        FinalizeIbtLine(dataRow);
                    }
                    else if (dataRow.IsDeleted)
                    {
                        DeleteIbtLine(dataRow);
                    }
                    break;

                    case "IBT_LINE_TRC_CTL":
                    // Trace-control rows are only validated on insert or change; deleting one
                    // needs no extra work here.
                    if (dataRow.IsNewOrModified)
                    {
                        FinalizeIbtLineTrcCtl(dataRow);
                    }
                    break;
                case "IBT_BINARY":
                    if (dataRow.IsNewOrModified)
                    {
                        utility.FinalizeBinary(dataRow);
                    }
                    break;
                case "IBT_LINE_BINARY":
                    if (dataRow.IsNewOrModified)
                    {
                        utility.FinalizeBinary(dataRow);
                    }
                    break;
                default:
                    break;
            }
            utility.EndTimer("OnSaveRow " + tableName);
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            utility.StartTimer();
            base.OnAfterSave(dataSet);
            utility.EndTimer("OnAfterSave " + dataSet.DataSetName);
        }

        /// <summary>
        /// Validates a header row and fills in defaults before it is written. Guards for existing
        /// rows come first, then the cross-entity site check, date and buyer defaults, required
        /// warehouse and site IDs, default-location checks for both warehouses, an owner check
        /// driven by the lines' parts, and finally TRANSIT_DAYS. Any failure throws a
        /// UserException, which stops the save of this row.
        /// </summary>
        private void FinalizeIbt(DataRow dataRow)
        {
            Query query = null;
            bool found = false;

            // These guards apply only to existing rows. They are tested in order, so a cancelled
            // row with an unchanged status reports IbtCancelledNoChanges even if SHIPPED_DATE is
            // also unchanged. Any modified row whose SHIPPED_DATE value did not change is rejected
            // by the third guard.
            if (dataRow.IsModified)
            {
                //	If the status on the existing IBT is cancelled and status is not being changed, then
                //	give user a warning that the IBT is cancelled and ask if they want to abort changes.
                if (!dataRow.IsChangedValue("STATUS") && dataRow.ToOrigString("STATUS") == "X")
                {
                    throw new UserException(this, "IbtCancelledNoChanges", dataRow["ID"]);
                }

                //	If the status on the existing IBT is closed and status is not being changed, then
                //	give user a warning that the IBT is closed and ask if they want to abort changes.
                if (!dataRow.IsChangedValue("STATUS") && dataRow.ToOrigString("STATUS") == "C")
                {
                    throw new UserException(this, "IbtClosedNoChanges", dataRow["ID"]);
                }

                //	If the shipment date on the existing IBT has not been changed, don't allow
                //	any more changes to this record.
                if (!dataRow.IsChangedValue("SHIPPED_DATE"))
                {
                    throw new UserException(this, "IbtShippedNoChanges", dataRow["ID"]);
                }
            }


            string fromSiteId;
            string toSiteId;
            int iCount = 0;
            // The entity check runs only when the two warehouses belong to different sites; a
            // transfer within one site skips it.
            if (dataRow.ToString("FROM_WAREHOUSE:SITE_ID") != dataRow.ToString("TO_WAREHOUSE:SITE_ID"))
            {
                fromSiteId = dataRow.ToString("FROM_WAREHOUSE:SITE_ID");
                toSiteId = dataRow.ToString("TO_WAREHOUSE:SITE_ID");
                iCount = 0;

                //	Make sure that both warehouses belong to the same entity. If either site is
                //	to another site other than in the same entity, reject the change.
                //	from site, to site and entity combination exist in site table.
                //	from site id and to site id belongs to a different entity.

                query = NewQuery();
                // DISTINCT over both sites yields one row when they share an entity and two when
                // they differ. For example, site S1 in entity E1 and site S2 in entity E2 give
                // iCount 2, and the change is rejected. If a site ID has no SITE row, fewer rows
                // come back and the check passes.
                query.Prepare("select DISTINCT ENTITY_ID from VMFG.SITE where ID = ? or ID = ?");
                query.Parameters[0] = fromSiteId;
                query.Parameters[1] = toSiteId;
                found = false;
                query.Execute();
                while (query.Read())
                {
                    iCount++;
                }
                query.Dispose();

                if (iCount > 1)
                {
                    throw new UserException(this,"IbtCrossEntityNotAllowed");
                }
            }

            // date2 becomes false when DESIRED_SHIP_DATE had to be defaulted and date1 when
            // DESIRED_RECV_DATE did. TRANSIT_DAYS later uses the two dates only if both were
            // supplied, and falls back to the TRANSIT_TIME table otherwise.
            bool date1 = true;
            bool date2 = true;

            if (dataRow.IsNull("DESIRED_SHIP_DATE"))
            {
                dataRow["DESIRED_SHIP_DATE"] = DateTime.Today;
                date2 = false;
            }

            // Either branch gives the receive date the same value as the ship date, since a
            // missing ship date was just set to today; only the flag records that it was
            // defaulted.
            if (dataRow.IsNull("DESIRED_RECV_DATE"))
            {
                if (date2)
                {
                    dataRow["DESIRED_RECV_DATE"] = dataRow["DESIRED_SHIP_DATE"];
                }
                else
                {
                    dataRow["DESIRED_RECV_DATE"] = DateTime.Today;
                }
                date1 = false;
            }

            if (dataRow.IsNull("ORDER_DATE"))
            {
                dataRow["ORDER_DATE"] = DateTime.Today;
            }

            //	If buyer is null, use the userId from DB.
            if (dataRow.IsNull("BUYER"))
            {
                // The buyer defaults to the database user of the current instance.
                Instance instance;
                instance = Dbms.GetInstanceInfo(databaseInstanceName);
                dataRow["BUYER"] = instance.UserID;
            }

            // These required-field checks run after the site comparison above, which reads the
            // warehouses' site IDs through the lookups.
            if (dataRow.IsNull("FROM_WHSE_ID"))
            {
                throw new UserException(this, "IbtFromWhseReqd");
            }

            if (dataRow.IsNull("TO_WHSE_ID"))
            {
                throw new UserException(this, "IbtToWhseReqd");
            }

            if (dataRow.IsNull("SITE_ID"))
            {
                throw new UserException(this, "IbtSiteIDReqd");
            }

            //	The FROM_WHSE_ID must have a default location configured.
            query = NewQuery();
            // The same warehouse ID is bound to both parameters, so a match needs a LOCATION row
            // whose ID equals its WAREHOUSE_ID; one such row is enough.
            query.Prepare("select ID from VMFG.LOCATION where WAREHOUSE_ID = ? and ID = ?");
            query.Parameters[0] = dataRow.ToString("FROM_WHSE_ID");
            query.Parameters[1] = dataRow.ToString("FROM_WHSE_ID");
            found = false;
            query.Execute();
            if (query.Read() == true)
            {
                found = true;
            }
            query.Dispose();
            if (!found)
            {

                throw new UserException(this, "IbtWhseDefaultLocReqd", dataRow.ToString("FROM_WHSE_ID"));
            }

            //	The TO_WHSE_ID must have a default location configured.
            query = NewQuery();
            query.Prepare("select ID from VMFG.LOCATION where WAREHOUSE_ID = ? and ID = ?");
            query.Parameters[0] = dataRow.ToString("TO_WHSE_ID");
            query.Parameters[1] = dataRow.ToString("TO_WHSE_ID");
            found = false;
            query.Execute();
            if (query.Read() == true)
            {
                found = true;
            }
            query.Dispose();
            if (!found)
            {
                // The to-warehouse failure uses a different message name from the from-warehouse
                // failure above.
                throw new UserException(this, "IbtDefaultWhseLocReqd", dataRow.ToString("TO_WHSE_ID"));
            }

            // Scans the header's lines for a part whose TRACE_PROFILE has OWNERSHIP 'Y'. Lines
            // with a null PART_ID are skipped, one query is issued per line, and the scan stops at
            // the first match, after which the header must carry an OWNER_ID.
            bool PartReqOwner = false;
            foreach (Bridevel.Data.DataRow RowLines in dataRow.GetChildRows("IBT_LINE"))
            {
                if (!RowLines.IsNull("PART_ID"))
                {
                    string RecPart = RowLines.ToString("PART_ID");

                    query = NewQuery();
                    query.Prepare("select PART_ID from VMFG.TRACE_PROFILE where PART_ID = ? and OWNERSHIP = 'Y'");
                    query.Parameters[0] = RecPart;
                    query.Execute();
                    if (query.Read() == true)
                    {
                        PartReqOwner = true;
                    }
                    query.Dispose();
                    if (PartReqOwner)
                    {
                        break;
                    }
                }

            }

            if (PartReqOwner == true && dataRow.IsNull("OWNER_ID"))
            {
                throw new UserException(this, "IbtOwnerIDReqd");
            }

            // TRANSIT_DAYS is derived only when empty. When both dates were supplied, it is their
            // whole-day difference floored at zero: ship 3rd and receive 10th give 7, and a
            // receive date before the ship date gives 0. Otherwise the from/to pair is looked up
            // in TRANSIT_TIME, and the defaulted receive date is reset to ship date plus those
            // days. If no pair is found, TRANSIT_DAYS stays null.
            if (dataRow.IsNull("TRANSIT_DAYS"))
            {
                if (date1 & date2)
                {
                    DateTime ship = dataRow.ToDateTime("DESIRED_SHIP_DATE");
                    TimeSpan diff = dataRow.ToDateTime("DESIRED_RECV_DATE") - ship;
                    // TimeSpan.Days drops any time-of-day fraction, so 6 days 20 hours counts as
                    // 6.
                    int transitDays = (int)diff.Days;
                    if (transitDays < 0)
                    {
                        transitDays = 0;
                    }
                    dataRow["TRANSIT_DAYS"] = transitDays;
                }
                else
                {
                    query = NewQuery();
                    query.Prepare("select DAYS from VMFG.TRANSIT_TIME where FROM_WAREHOUSE_ID = ? and TO_WAREHOUSE_ID = ?");
                    query.Parameters[0] = dataRow.ToString("FROM_WHSE_ID");
                    query.Parameters[1] = dataRow.ToString("TO_WHSE_ID");
                    query.Execute();
                    if (query.Read())
                    {
                        int transitDays = query.ToInt32("DAYS");
                        dataRow["TRANSIT_DAYS"] = transitDays;
                        DateTime ship = dataRow.ToDateTime("DESIRED_SHIP_DATE");
                        dataRow["DESIRED_RECV_DATE"] = ship.AddDays(transitDays);
                    }
                    query.Dispose();
                }
            }
        }

        /// <summary>
        /// Blocks deletion of a header that already has an IBT_SHIPPER row. The original ID is used
        /// because the row is deleted, and the query is disposed in finally even when the exception
        /// is thrown. OnSaveRow calls Sync afterwards only if this check passes.
        /// </summary>
        private void DeleteIbt(DataRow dataRow)
        {
            string ibtId = dataRow.ToOrigString("ID");
            Query query = NewQuery();
            try
            {
                query.Prepare("select SHIPPER_ID, IBT_ID, USER_ID from VMFG.IBT_SHIPPER where IBT_ID = ? ");
                query.Parameters[0] = ibtId;
                query.Execute();
                if (query.Read())
                {
                    throw new UserException(this, "IbtShippedNoDelete", ibtId);
                }
            }
            finally
            {
                query.Dispose();

            } 
        }

        /// <summary>
        /// Removes DEMAND_SUPPLY_LINK rows tying this line to demand or supply, once where the line
        /// is the supply and once where it is the demand, both identified by type 'WH', base ID and
        /// sequence number. Original values are read because the row is deleted. Convert.ToInt32
        /// throws if LINE_NO is not numeric.
        /// </summary>
        private void DeleteIbtLine(DataRow dataRow)
        {
            string ibtId = dataRow.ToOrigString("IBT_ID");
            int lineNo = Convert.ToInt32(dataRow.ToOrigString("LINE_NO"));
            
            //	Delete supply sourcing links if they exist.
            Updater updaterSupply = NewUpdater("VMFG", "DEMAND_SUPPLY_LINK");
            updaterSupply.Prepare("delete from DEMAND_SUPPLY_LINK where SUPPLY_TYPE = 'WH' and SUPPLY_BASE_ID = ? and SUPPLY_SEQ_NO = ?");
            updaterSupply.Parameters[0] = ibtId;
            updaterSupply.Parameters[1] = lineNo;
            updaterSupply.Execute();
            updaterSupply.Dispose();

            //	Delete demand sourcing links if they exist.
            Updater updater = NewUpdater("VMFG", "DEMAND_SUPPLY_LINK");
            updater.Prepare("delete from DEMAND_SUPPLY_LINK where DEMAND_TYPE = 'WH' and DEMAND_BASE_ID = ? and DEMAND_SEQ_NO = ?");
            updater.Parameters[0] = ibtId;
            updater.Parameters[1] = lineNo;
            updater.Execute();
            updater.Dispose();
        }

        /// <summary>
        /// Completes a line before it is written. It requires a part and a non-negative user
        /// quantity, sets ORDER_QTY in the part's stock unit, defaults the unit price and IBT_UM,
        /// and either checks the given transit location or supplies one. A zero quantity passes the
        /// check; only negatives are rejected.
        /// </summary>
        private void FinalizeIbtLine(DataRow dataRow)
        {
            Query query = null;

            DataRow dataRowIbt =(DataRow)dataRow.GetParentRow("IBT_LINE");

            string partId = dataRow.ToString("PART_ID");
            if(partId.Length == 0)
            {
                throw new UserException(this, "IbtpartIDRequired");
            }

            if (dataRow.ToDecimal("USER_ORDER_QTY") < (0.0M))
            {
                throw new UserException(this, "IbtUserQtyInvalid");
            }
            // This unconverted copy stands unless the conversion below runs, which happens only
            // when the quantity, unit or part changed in this edit.
            dataRow["ORDER_QTY"] = dataRow["USER_ORDER_QTY"];

            //	If Ordered quantity or Part or UOM has changed then we need to convert to part stock um.
            if (dataRow.IsChangedValue("USER_ORDER_QTY") || dataRow.IsChangedValue("IBT_UM") || dataRow.IsChangedValue("PART_ID"))
            {
                // A new converter is prepared for each conversion, fed a single input row, and
                // result row 0 is read back. For example, if it maps 2 of IBT_UM to 24 of the
                // stock unit, ORDER_QTY becomes 24 while USER_ORDER_QTY stays 2.
                unitofMeasureConversion = new UnitofMeasureConversion(DatabaseInstanceName);
                unitofMeasureConversion.Prepare();
                DataRow inputRow = unitofMeasureConversion.NewInputRow(1);
                inputRow["PART_ID"] = partId;
                // IBT_UM is defaulted before it is used as FROM_UM, so a line with no unit
                // converts from the stock unit to itself.
                if (dataRow.IsNull("IBT_UM"))
                {
                    dataRow["IBT_UM"] = dataRow["VMFG:PART:STOCK_UM"];
                }
                inputRow["FROM_UM"] = dataRow["IBT_UM"];
                inputRow["TO_UM"] = dataRow["VMFG:PART:STOCK_UM"];
                inputRow["FROM_QTY"] = dataRow["USER_ORDER_QTY"];
                unitofMeasureConversion.Execute();
                DataRow outputRow;
                outputRow = (DataRow)unitofMeasureConversion.Tables["CONVERT_UM_RESULT"].Rows[0];
                dataRow["ORDER_QTY"] = outputRow.ToDecimal("TO_QTY");
            }
            

            //	Get price from Part Site parent record, if available.
            if (dataRow.IsNull("UNIT_PRICE"))
            {
                // The price comes from the UNIT_PRICE column of the PART_SITE lookup declared for
                // lines.
                dataRow["UNIT_PRICE"] = dataRow.ToDecimal("VMFG:PART_SITE:UNIT_PRICE");
            }

            //	Get um from part parent record, if available, or use stock um, if everything else fails.
            if (dataRow.IsNull("IBT_UM"))
            {
                // Repeats the unit default for rows where the conversion block did not run.
                dataRow["IBT_UM"] = dataRow.ToString("VMFG:PART:STOCK_UM");
            }

            DataSet dataSet = new DataSet();

            // A supplied TRANSIT_LOC_ID must exist in PART_LOCATION for this part and warehouse,
            // and at least one matching row must have TRANSIT 'Y'. The two failures raise
            // different messages. Without a supplied location, one is found or created.
            if (dataRow.IsNull("TRANSIT_LOC_ID") == false)
            {
                //	Verify that the location is a transit.
                string locationId = dataRow.ToString("TRANSIT_LOC_ID");
                query = NewQuery();
                query.Prepare("select LOCATION_ID, TRANSIT from VMFG.PART_LOCATION where PART_ID = ? and WAREHOUSE_ID = ? and LOCATION_ID = ?");
                query.Parameters[0] = dataRow.ToString("PART_ID");
                query.Parameters[1] = dataRow.ToString("FROM_WHSE_ID");
                query.Parameters[2] = locationId;
                query.FillDataSet(dataSet, "LOCATION");
                if (dataSet.Tables["LOCATION"].Rows.Count == 0)
                {
                    throw new UserException(this, "IbtLocationNotFound", locationId);
                }
                else
                {
                    if (dataSet.Tables["LOCATION"].Select("TRANSIT = 'Y'").Length == 0)
                    {
                        throw new UserException(this, "IbtLocationNotTransit", locationId);
                    }
                }
                query.Dispose();
            }
            else
            {
                dataRow["TRANSIT_LOC_ID"] = FindOrAddTransitLocation(dataRow);
            }
        }

        /// <summary>
        /// Accepts a trace-control row only if its line's part has a TRACE_PROFILE row of any kind.
        /// The part is found by matching IBT_LINE_NO against LINE_NO in the loaded IBT_LINE table;
        /// if several lines match, the last one's PART_ID is used. A row whose line has no part
        /// passes without a check.
        /// </summary>
        private void FinalizeIbtLineTrcCtl(DataRow dataRow)
        {
            string partId = string.Empty;
            int lineNo = dataRow.ToInt32("IBT_LINE_NO");
           // lineNo is an int, so the Select filter text is always a plain numeric comparison.
           System.Data.DataRow[] partRow = dataRow.Table.DataSet.Tables["IBT_LINE"].Select("LINE_NO = " + lineNo);
            foreach(System.Data.DataRow dr in partRow)
            {
                partId = ((DataRow)dr).ToString("PART_ID");
            }
            if (partId.Length == 0)
            {
                return;
            }

            bool bTraceable=false;
            Query querytrace = NewQuery();
            querytrace.Prepare("select PART_ID, NUMBERING_ID from VMFG.TRACE_PROFILE where PART_ID = ?");
            querytrace.Parameters[0] = partId;
            querytrace.Execute();
            if (querytrace.Read() == true)
            {
                bTraceable = true;
            }
            querytrace.Dispose();

            if (!bTraceable)
            {
                throw new UserException(this, "IbtPartNotTraced", partId);
            }
        }

        /// <summary>
        /// Returns a transit location for the header's from-warehouse. The first LOCATION of TYPE
        /// 'T' found is used as is. When none exists, a LOCATION with ID TRANSIT is added, along
        /// with a PART_LOCATION for this part at zero quantity with TRANSIT 'Y'. An existing
        /// transit location gets no new PART_LOCATION row here.
        /// </summary>
        private string FindOrAddTransitLocation(DataRow dataRow)
        {
            // This ID is used only when the warehouse has no transit location yet; otherwise the
            // ID read from LOCATION replaces it.
            string transitLocationId = "TRANSIT";
            string fromWarehouseId = ((DataRow)dataRow.GetParentRow("IBT_LINE")).ToString("FROM_WHSE_ID");
            string partId = dataRow.ToString("PART_ID");

            //	Sets the transit location if it hasn't been set. A transit location is
            //	sought for the from warehouse. If none is available then one is added
            //	to the location table against the from warehouse.
            Query query = NewQuery();
            query.Prepare("select ID from VMFG.LOCATION where WAREHOUSE_ID = ? and TYPE = 'T'");
            query.Parameters[0] = fromWarehouseId;
            query.Execute();
            if (query.Read())
            {
                transitLocationId = query.ToString("ID");
                // The query is disposed in each branch before any updater is created.
                query.Dispose();
            }
            else
            {
                query.Dispose();
                Updater updater = NewUpdater("VMFG", "LOCATION");
                Updater partLocUpdater = NewUpdater("VMFG", "PART_LOCATION");
                try
                {
                    updater.Prepare("insert into LOCATION  (ID, WAREHOUSE_ID, DESCRIPTION, TYPE) ");
                    updater.Parameters[0] = transitLocationId;
                    updater.Parameters[1] = fromWarehouseId;
                    updater.Parameters[2] = "IBT_TRANSIT_LOCATION";
                    updater.Parameters[3] = "T";
                    updater.Execute();
                }
                catch (System.Exception ex)
                {
                    // Database errors from the insert are rewrapped as a UserException carrying
                    // the original message, so the user sees a named failure.
                    throw new UserException(this, "IbtAddLocationFailed", ex.Message);
                }
                finally
                {
                    updater.Dispose();
                }

                //	Add a part location record for the transit location. This will not happen
                //	through the part location web form because at that level the location is
                //	readonly.
                try
                {
                    // The part-location row starts with quantity 0, status A, LOCKED N and TRANSIT
                    // Y; its failures are wrapped the same way as the location insert.
                    partLocUpdater.Prepare("insert into PART_LOCATION  (WAREHOUSE_ID, LOCATION_ID, PART_ID, QTY, STATUS, LOCKED, TRANSIT) ");
                    partLocUpdater.Parameters[0] = fromWarehouseId;
                    partLocUpdater.Parameters[1] = transitLocationId;
                    partLocUpdater.Parameters[2] = partId;
                    partLocUpdater.Parameters[3] = 0.0M;
                    partLocUpdater.Parameters[4] = "A";
                    partLocUpdater.Parameters[5] = "N";
                    partLocUpdater.Parameters[6] = "Y";
                    partLocUpdater.Execute();
                }
                catch (System.Exception ex)
                {
                    throw new UserException(this, "IbtAddPartLocationFaild", ex.Message);
                }
                finally
                {
                    partLocUpdater.Dispose();
                }
            }
            return transitLocationId;
        }

        /// <summary>
        /// Appends one event row to IBT_SYNC for an inserted, updated or deleted header, with TYPE
        /// I, U or D and EXCEPTION N. The key is the current ID, or the original ID for deleted
        /// rows. Nothing is written if the row is unchanged, if no event ID greater than zero is
        /// obtained, or if an update follows an event whose latest TYPE is already U.
        /// </summary>
        private void Sync(DataRow dataRow)
        {
            string key = "";
            string type = "I";
            int eventId = 0;
            Action action = Action.Nothing;

            if (dataRow.IsNew) //during insert or new line
            {
                action = Action.Insert;
                key = dataRow.ToString("ID");
            }
            else if (dataRow.IsModified)
            {
                action = Action.Update;
                key = dataRow.ToString("ID");
            }
            else if (dataRow.IsDeleted)
            {
                action = Action.Delete;
                key = dataRow.ToOrigString("ID");
            }
            if (action == Action.Nothing)
            {
                //All lines that are NOT Insert/Update/Delete will skip
                return;
            }

            //	Create a record in IBT_SYNC. Get the next key from the
            //	ids table.
            eventId = new Utility(this.databaseInstanceName).NextTransID("IBT_SYNC"); 
            if (eventId <= 0)
            {
                return;
            }
            
            Query query = NewQuery();
            try
            {
                query.Prepare("select TYPE from VMFG.IBT_SYNC  where IBT_ID = ? order by EVENT_ID desc");
                query.Parameters[0] = key;
                query.Execute();
                if (query.Read())
                {
                    //	The most recent event for this record was an update, then exit.
                    if (action == Action.Update && query.ToString("TYPE") == "U")
                        return;
                }
            }
            finally
            {
                query.Dispose();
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

            // The insert goes through Dbms.Updater with this document's DataspaceName rather than
            // through NewUpdater.
            Updater updater = Dbms.Updater(databaseInstanceName, DataspaceName, "IBT_SYNC");
            updater.Prepare("insert into  IBT_SYNC (EVENT_ID, TYPE, EXCEPTION, IBT_ID) values (?, ?, ?, ?)");
            updater.Parameters[0] = eventId;
            updater.Parameters[1] = type;
            updater.Parameters[2] = "N";
            updater.Parameters[3] = key;
            updater.Execute();
            updater.Dispose();
        }


    }
}
