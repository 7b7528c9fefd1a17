/*
 * Defines the purchase order document: a header row from VMFG.PURCHASE_ORDER with its lines,
 * delivery schedules, binaries and per-currency totals, plus data looked up from vendor, site,
 * part, service and account tables. OnBeforeAll declares the table tree, gating columns and
 * lookups on the dataspace version held by the loaded ApplGlobal. OnAfterLoad then sets column
 * defaults and allowed values. On save, OnBeforeSave marks rows that need a business-object
 * document and OnSaveRow sends each row to the finalize, delete and sync helpers. OnAfterSave then
 * rebuilds the currency amounts and creates the pending documents. The orderDateChanged field
 * carries a flag from the header's FinalizeOrder to the line handler FinalizeOrderLine.
 */
using System;
using System.Collections;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using Bridevel.Math;
using Bridevel.Vmfg.Shared;


namespace Bridevel.Vmfg.Purchasing
{
public class PurchaseOrderDataDocument : DataDocument
{
	/// <summary>
	/// Loaded in OnBeforeAll and registered in disposables; later hooks read DataspaceVersion,
	/// currencies and site settings from it, so OnBeforeAll must have run before any of them.
	/// </summary>
	private ApplGlobal applGlobal;
	/// <summary>
	/// Created, used and disposed inside FinalizeOrderLine each time a line's purchase unit differs
	/// from the part's stock unit; it holds nothing between calls.
	/// </summary>
	private Bridevel.Vmfg.Shared.UnitofMeasureConversion unitofMeasureConversion;
	/// <summary>
	/// Shared helper that finalizes attachment rows for both order binaries and line binaries.
	/// </summary>
	private Utility utility = new Utility();
	/// <summary>
	/// Set by FinalizeOrder when an existing order's DESIRED_RECV_DATE changed, and read by
	/// FinalizeOrderLine to flag parts for MRP. It is reset on every header finalize, so lines see
	/// the value from the most recently finalized header.
	/// </summary>
	private bool orderDateChanged;

	/// <summary>
	/// Change kind chosen by Sync from the row state; Nothing means the row has no pending change,
	/// and no sync event is written.
	/// </summary>
	public enum Action
	{
		Nothing, Insert, Update, Delete
	}

	#region Constructors
	/// <summary>
	/// Instantiates a new instance of the <b>PurchaseOrderDataDocument</b> class.
	/// </summary>
	public PurchaseOrderDataDocument()
	{
	}
	#endregion

	protected override void OnBeforeAll()
	{
		base.OnBeforeAll();

		// ApplGlobal must be loaded before the version checks below, because every
		// CompareDataspaceVersions call reads its DataspaceVersion; adding it to disposables ties
		// its disposal to the document.
		applGlobal = new ApplGlobal(this.DatabaseInstanceName);
		disposables.Add(applGlobal);
		applGlobal.Load();
		
		// declare 'root' table(s)
		TableDefinition tableDefinition = DeclareTable("VMFG", "PURCHASE_ORDER", "ID");

        // BOD_REQD is declared only on dataspaces at 6.5.4 or later, matching the save hooks that
        // read and write it under the same version test.
        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
        {
            tableDefinition.AddColumn("BOD_REQD", DataType.Boolean);
        }

		RelatedTableDefinition relatedTableDef;
		relatedTableDef = tableDefinition.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID");
		// These vendor columns are carried along with the header so vendor contact, shipping and
		// terms data are available on the loaded order.
		relatedTableDef.DataColumnNames = DataObject.CreateStringArray("CONTACT_HONORIFIC", "CONTACT_FIRST_NAME", "CONTACT_INITIAL", "CONTACT_LAST_NAME", 
			"CONTACT_SALUTATION", "CONTACT_PHONE", "CONTACT_FAX", "CONTACT_MOBILE", "CONTACT_EMAIL", "FREE_ON_BOARD", "SHIP_VIA", 
			"TERMS_NET_TYPE", "TERMS_NET_DAYS", "TERMS_NET_DATE", "TERMS_DISC_TYPE", "TERMS_DISC_DAYS", "TERMS_DISC_DATE", "TERMS_DISC_PERCENT",
			"TERMS_DESCRIPTION", "BUYER", "ENTITY_ID", "CONTACT_POSITION", "DEF_EXP_GL_ACCT_ID", "CURRENCY_ID");
        // From 7.1.0 the copied vendor columns swap ENTITY_ID for SITE_ID; the list is rebuilt
        // through an ArrayList and converted back because the property takes a string array.
        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            System.Collections.ArrayList dataCols = new ArrayList();
            dataCols.AddRange(relatedTableDef.DataColumnNames);
            dataCols.Remove("ENTITY_ID");
            dataCols.Add("SITE_ID");
            relatedTableDef.DataColumnNames = (String[])dataCols.ToArray(typeof(String));
        }
		// The ship-to address is matched by the header's SHIPTO_ADDR_NO against ADDR_NO instead of
		// an ID column.
		relatedTableDef = tableDefinition.AddRelatedTable(null, "VMFG", "SHIPTO_ADDRESS");
		relatedTableDef.NotFoundErrorMessageName = "ShipToAddrNoNotFound";
        relatedTableDef.ParentColumnNames = DataObject.CreateStringArray("SHIPTO_ADDR_NO");
		relatedTableDef.KeyColumnNames = DataObject.CreateStringArray("ADDR_NO");
        // Before 7.1.0 the entity is validated directly from the header's ENTITY_ID; from 7.1.0 it
        // comes through the site lookup below, so only one of these two paths is declared.
        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") < 0)
        {
            relatedTableDef = tableDefinition.AddRelatedTable(null, "VMFG", "ENTITY");
            relatedTableDef.NotFoundErrorMessageName = "EntityNotFound";
            relatedTableDef.ParentColumnNames = DataObject.CreateStringArray("ENTITY_ID");
            relatedTableDef.KeyColumnNames = DataObject.CreateStringArray("ID");
        }
		relatedTableDef = tableDefinition.AddRelatedTable(null, "VMFG", "CURRENCY");
		relatedTableDef.NotFoundErrorMessageName = "CurrencyNotFound";
		relatedTableDef.ParentColumnNames = DataObject.CreateStringArray("CURRENCY_ID");
		relatedTableDef.KeyColumnNames = DataObject.CreateStringArray("ID");
        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            // From 7.1.0 the site supplies ENTITY_ID, which is then added as a plain header column
            // and filled in OnAfterLoad and FinalizeOrder. The accounting entity lookup chains off
            // the site through the qualified name VMFG:SITE:ENTITY_ID.
            relatedTableDef = tableDefinition.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID", "ENTITY_ID", "SITE_NAME");
            relatedTableDef.NotFoundErrorMessageName = "SiteNotFound";
            tableDefinition.AddColumn("ENTITY_ID", DataType.String);
            relatedTableDef = tableDefinition.AddRelatedTable(null, "VMFG", "ACCOUNTING_ENTITY", "VMFG:SITE:ENTITY_ID", "ID", "ENTITY_NAME");
            relatedTableDef.NotFoundErrorMessageName = "AccountingEntityNotFound";
        }
        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.0.0") >= 0)
        {
            relatedTableDef = tableDefinition.AddRelatedTable(null, "VMFG", "TERMS", "TERMS_ID", "ID");
            relatedTableDef.NotFoundErrorMessageName = "TermsNotFound";
        }
        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.2") >= 0)
        {
            relatedTableDef = tableDefinition.AddRelatedTable(null, "VMFG", "CONTACT", "CONTACT_ID", "ID");
            relatedTableDef.NotFoundErrorMessageName = "ContactNotFound";
        }

		// Attachment rows are keyed by order ID and TYPE, and currency amount rows by order ID and
		// CURRENCY_ID; SavePurcOrderCurr rewrites the latter on each save from 7.1.0.
		tableDefinition.AddChildTable("PURC_ORDER_BINARY", "PURC_ORDER_ID", "TYPE");
        tableDefinition.AddChildTable("PURC_ORDER_CURR", "PURC_ORDER_ID", "CURRENCY_ID");
		
		TableDefinition childTableDef;
		// Lines are keyed by order ID and LINE_NO; the lookups declared next apply to each line
		// row.
		childTableDef = tableDefinition.AddChildTable("PURC_ORDER_LINE", "PURC_ORDER_ID", "LINE_NO");

		// related table (from child table) definition(s)
		relatedTableDef = childTableDef.AddRelatedTable(null, "VMFG", "UNITS");
		relatedTableDef.NotFoundErrorMessageName = "UnitOfMeasureNotFound";
		relatedTableDef.ParentColumnNames = DataObject.CreateStringArray("PURCHASE_UM");
		relatedTableDef.KeyColumnNames = DataObject.CreateStringArray("UNIT_OF_MEASURE");
		// The purchase unit is checked against UNITS, and its SCALE is copied onto the line.
		relatedTableDef.DataColumnNames = DataObject.CreateStringArray("SCALE");

		relatedTableDef = childTableDef.AddRelatedTable(null, "VMFG", "PART");
		relatedTableDef.NotFoundErrorMessageName = "PartNotFound";
		relatedTableDef.ParentColumnNames = DataObject.CreateStringArray("PART_ID");
		relatedTableDef.KeyColumnNames = DataObject.CreateStringArray("ID");
		// Part data is copied to the line so FinalizeOrderLine and the client can default codes,
		// units and prices from it.
		relatedTableDef.DataColumnNames = DataObject.CreateStringArray("COMMODITY_CODE", "PRODUCT_CODE", "UNIT_PRICE", "STOCK_UM", "WHSALE_UNIT_COST",
			"HTS_CODE", "ORIG_COUNTRY_ID", "MATERIAL_CODE", "PIECE_TRACKED", "CONSUMABLE", "INVENTORY_LOCKED", "UNIT_MATERIAL_COST",
			"UNIT_LABOR_COST", "UNIT_BURDEN_COST", "UNIT_SERVICE_COST", "FIXED_COST", "PURC_BUR_PERCENT", "PURC_BUR_PER_UNIT",
			"BURDEN_PERCENT", "BURDEN_PER_UNIT", "LENGTH_REQD", "WIDTH_REQD", "HEIGHT_REQD", "INSPECTION_REQD");
        // From 7.1.0 price and cost columns are read per site from PART_SITE, so they are stripped
        // from the PART column list; ArrayList.Remove leaves the list unchanged for any name it
        // does not hold.
        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            System.Collections.ArrayList dataCols = new ArrayList();
            dataCols.AddRange(relatedTableDef.DataColumnNames);
            dataCols.Remove("UNIT_PRICE");
            dataCols.Remove("FIXED_COST");
            dataCols.Remove("WHSALE_UNIT_COST");
            dataCols.Remove("UNIT_MATERIAL_COST");
            dataCols.Remove("UNIT_LABOR_COST");
            dataCols.Remove("UNIT_BURDEN_COST");
            dataCols.Remove("UNIT_SERVICE_COST");
            dataCols.Remove("BURDEN_PER_UNIT");
            dataCols.Remove("EXCISE_UNIT_PRICE");
            dataCols.Remove("NEW_BURDEN_COST");
            dataCols.Remove("NEW_BURDEN_PERUNIT");
            dataCols.Remove("NEW_FIXED_COST");
            dataCols.Remove("NEW_LABOR_COST");
            dataCols.Remove("NEW_MATERIAL_COST");
            dataCols.Remove("NEW_SERVICE_COST");
            dataCols.Remove("PURC_BUR_PER_UNIT");
            dataCols.Remove("BURDEN_PERCENT");
            dataCols.Remove("NEW_BURDEN_PERCENT");
            dataCols.Remove("PURC_BUR_PERCENT");
            dataCols.Remove("ENGINEERING_MSTR");
            relatedTableDef.DataColumnNames = (String[])dataCols.ToArray(typeof(String));
            // PART_SITE is matched on the line's PART_ID and SITE_ID pair, which is why
            // FinalizeOrderLine fills a missing line SITE_ID from the header.
            relatedTableDef = childTableDef.AddRelatedTable(null, "VMFG", "PART_SITE", "PART_ID,SITE_ID", "PART_ID,SITE_ID",
                "UNIT_PRICE", "FIXED_COST", "WHSALE_UNIT_COST", "UNIT_MATERIAL_COST", "UNIT_LABOR_COST",
			    "UNIT_BURDEN_COST", "UNIT_SERVICE_COST", "BURDEN_PER_UNIT",
			    "EXCISE_UNIT_PRICE", "NEW_BURDEN_COST", "NEW_BURDEN_PERUNIT", "NEW_FIXED_COST",
			    "NEW_LABOR_COST", "NEW_MATERIAL_COST", "NEW_SERVICE_COST", "PURC_BUR_PER_UNIT",
			    "BURDEN_PERCENT", "NEW_BURDEN_PERCENT", "PURC_BUR_PERCENT", "ENGINEERING_MSTR");
            relatedTableDef.NotFoundErrorMessageName  = "PartSiteNotFound";
        }

		relatedTableDef = childTableDef.AddRelatedTable(null, "VMFG", "SERVICE");
		relatedTableDef.ParentColumnNames = DataObject.CreateStringArray("SERVICE_ID");
		relatedTableDef.KeyColumnNames = DataObject.CreateStringArray("ID");
		relatedTableDef.NotFoundErrorMessageName = "ServiceNotFound";
		relatedTableDef.DataColumnNames = DataObject.CreateStringArray("DESCRIPTION", "VENDOR_ID", 
			"EST_COST_PER_UNIT", "EST_MIN_CHARGE","EST_BASE_CHARGE", "VAT_CODE", "SERVICE_PART_ID", "USAGE_UM", 
			"PLAN_TRANSIT_DAYS", "SCHEDULE_RANK", "RUN", "RUN_TYPE", "LOAD_SIZE_QTY", "MINIMUM_MOVE_QTY");
        // From 7.1.0 the service cost estimates move to SERVICE_SITE, keyed by service and site;
        // FinalizeOrderLine reads them there as VMFG:SERVICE_SITE columns on those versions.
        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            System.Collections.ArrayList serviceCols = new ArrayList();
            serviceCols.AddRange(relatedTableDef.DataColumnNames);
            serviceCols.Remove("EST_BASE_CHARGE");
            serviceCols.Remove("EST_COST_PER_UNIT");
            serviceCols.Remove("EST_MIN_CHARGE");
            relatedTableDef.DataColumnNames = (String[])serviceCols.ToArray(typeof(String));
            relatedTableDef = childTableDef.AddRelatedTable(null, "VMFG", "SERVICE_SITE", "SERVICE_ID,SITE_ID", "SERVICE_ID,SITE_ID", "EST_BASE_CHARGE", "EST_COST_PER_UNIT", "EST_MIN_CHARGE");
            relatedTableDef.NotFoundErrorMessageName = "ServiceSiteNotFound";
        }

		relatedTableDef = childTableDef.AddRelatedTable(null, "VMFG", "ACCOUNT");
		// Only accounts whose SUMMARY_ACCOUNT is not 'Y' satisfy this lookup, so a line's expense
		// account has to be a non-summary account.
		relatedTableDef.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
        relatedTableDef.NotFoundErrorMessageName = "ExpenseGLAcctIDNotFound";
		relatedTableDef.NotAvailableErrorMessageName = "ExpenseGLAcctIDInvalid";
		relatedTableDef.ParentColumnNames = DataObject.CreateStringArray("GL_EXPENSE_ACCT_ID");
		relatedTableDef.KeyColumnNames = DataObject.CreateStringArray("ID");
		relatedTableDef.DataColumnNames = DataObject.CreateStringArray("TYPE", "SUMMARY_ACCOUNT");

		// This gate requires a result of exactly 1 rather than >= 0, unlike the other version
		// checks in this method.
		if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.1.3") == 1)
		{
            relatedTableDef = childTableDef.AddRelatedTable(null, "VMFG", "VAT_CATEGORY");
            relatedTableDef.NotFoundErrorMessageName = "VatCategoryNotFound";
            relatedTableDef.ParentColumnNames = DataObject.CreateStringArray("VAT_CATEGORY");
            relatedTableDef.KeyColumnNames = DataObject.CreateStringArray("ID");
		}

        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.1") >= 0)
        {
            // Transaction categories on lines are validated from 6.5.1 onward.
            relatedTableDef = childTableDef.AddRelatedTable(null, "VMFG", "TRANS_CATEGORY", "TRANS_CATEGORY_ID", "ID");
            relatedTableDef.NotFoundErrorMessageName = "TransCategoryNotFound";
        }

        // Line attachments are keyed by order, line and TYPE. Delivery schedule rows are keyed by
        // order, line and DEL_SCHED_LINE_NO, and FinalizeOrder sums their quantities into the
        // line.
        childTableDef.AddChildTable("PURC_LINE_BINARY", "PURC_ORDER_ID", "PURC_ORDER_LINE_NO", "TYPE");
		childTableDef.AddChildTable("PURC_LINE_DEL", "PURC_ORDER_ID", "PURC_ORDER_LINE_NO", "DEL_SCHED_LINE_NO");
	}

	protected override void OnBeforeLoad(DataSet dataSet, object[] keyValues)
	{
		base.OnBeforeLoad(dataSet, keyValues);
	}

	/// <summary>
	/// Assigns the header ID from the auto-number generator before the row is inserted; other
	/// tables fall through to the base behaviour only.
	/// </summary>
	protected override void OnBeforeAutoNumberRow(string tableName, DataRow dataRow)
	{
		base.OnBeforeAutoNumberRow(tableName, dataRow);

		if (tableName == "PURCHASE_ORDER")
		{
			bool validKey = true;
			string s = "";
			string dbinst, zone;
			int numDigits;
			bool autoNumOff;
			short autoNumRetries;

            // When the row has a SITE_ID column the site is passed to the number generator;
            // otherwise the overload without a site is used. Both branches use the same collision
            // loop.
            if (dataRow.Table.Columns.Contains("SITE_ID"))
            {
                String site = dataRow.ToString("SITE_ID");
                using (Query query = NewQuery())
                {
                    query.Prepare("select ID from VMFG.PURCHASE_ORDER where ID = ? ");

                    // validKey starts true, so at least one number is drawn. Each candidate is
                    // looked up, and the loop repeats while a purchase order with that ID already
                    // exists. For example, if the generator returns an ID already stored, Read
                    // succeeds and the counter is advanced again until an unused ID comes back.
                    while (validKey)
                    {
                        s = Dbms.GetNextNumberAndAdvance(DatabaseInstanceName, "VMFG", "PURCHASE_ORDER",
                            "ID", "GENERAL", site, out dbinst, out zone, out numDigits, out autoNumOff, out autoNumRetries);
                        query.Parameters[0] = s;
                        query.Execute();
                        validKey = query.Read();
                    }
                }
            }
            else
            {
                using (Query query = NewQuery())
                {
                    query.Prepare("select ID from VMFG.PURCHASE_ORDER where ID = ?");

                    while (validKey)
                    {
                        s = Dbms.GetNextNumberAndAdvance(DatabaseInstanceName, "VMFG", "PURCHASE_ORDER",
                            "ID", "GENERAL", out dbinst, out zone, out numDigits, out autoNumOff, out autoNumRetries);
                        query.Parameters[0] = s;
                        query.Execute();
                        validKey = query.Read();
                    }
                }
            }
            // The ID is written only after the loop, so the row gets the first candidate not found
            // in PURCHASE_ORDER.
            dataRow["ID"] = s;
		}
	}

	/// <summary>
	/// Runs after the data is read and attaches defaults and allowed-value lists to columns, so
	/// rows added later start with these values and are checked against them.
	/// </summary>
	protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
	{
		base.OnAfterLoad(dataSet, keyValues);

		DataTable dataTable;
		DataColumn dataColumn;

		dataTable = (DataTable)dataSet.Tables["PURCHASE_ORDER"];

		dataColumn = (DataColumn)dataTable.Columns["TERMS_NET_TYPE"];
		dataColumn.DefaultValue = "A";
		// RangeList limits the column to the listed single-letter codes, and DefaultValue fills
		// new rows with the first code.
		dataColumn.RangeList = "A,M,D,N";

		dataColumn = (DataColumn)dataTable.Columns["TERMS_DISC_TYPE"];
		dataColumn.DefaultValue = "A";
		dataColumn.RangeList = "A,M,D,N";

		dataColumn = (DataColumn)dataTable.Columns["BACK_ORDER"];
		dataColumn.DefaultValue = "N";
		dataColumn.RangeList = "N,Y";

		dataColumn = (DataColumn)dataTable.Columns["STATUS"];
		dataColumn.DefaultValue = "F";
		dataColumn.RangeList = "F,R,C,X";

		dataColumn = (DataColumn)dataTable.Columns["POSTING_CANDIDATE"];
		dataColumn.DefaultValue = "N";
		dataColumn.RangeList = "N,Y";

		dataColumn = (DataColumn)dataTable.Columns["MARKED_FOR_PURGE"];
		dataColumn.DefaultValue = "N";
		dataColumn.RangeList = "N,Y";

		dataColumn = (DataColumn)dataTable.Columns["EXCH_RATE_FIXED"];
		dataColumn.DefaultValue = "N";
		dataColumn.RangeList = "N,Y";

		dataColumn = (DataColumn)dataTable.Columns["SELL_RATE"];
		// Exchange rates default to 1, so an order in the system currency, which FinalizeOrder
		// never re-rates, keeps neutral rates.
		dataColumn.DefaultValue = 1;

		dataColumn = (DataColumn)dataTable.Columns["BUY_RATE"];
		dataColumn.DefaultValue = 1;

		dataColumn = (DataColumn)dataTable.Columns["DESIRED_RECV_DATE"];
		// The default is evaluated once when the document loads, so a new row gets the load day's
		// date, not the date the row is added.
		dataColumn.DefaultValue = System.DateTime.Today;

		// CONSIGNMENT exists only from 6.5.3, so its rules are attached only on those dataspaces.
		if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.3") >= 0)
		{
			dataColumn = (DataColumn)dataTable.Columns["CONSIGNMENT"];
			dataColumn.DefaultValue = "N";
			dataColumn.RangeList = "N,Y";
		}

		dataColumn = (DataColumn)dataTable.Columns["EDI_BLANKET_FLAG"];
		dataColumn.DefaultValue = "N";
		dataColumn.RangeList = "N,Y";

        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            dataColumn = (DataColumn)dataTable.Columns["INTERNAL_ORDER"];
            dataColumn.DefaultValue = "N";
            dataColumn.RangeList = "N,Y";
        }


        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.4.0") >= 0)
        {
            dataColumn = (DataColumn)dataTable.Columns["DISPATCHED"];
            dataColumn.RangeList = "N,Y";
        }


		// Line table rules follow; quantity, price and fixed charge default to 0 so
		// SavePurcOrderCurr's arithmetic has values on new lines.
		dataTable = (DataTable)dataSet.Tables["PURC_ORDER_LINE"];

		dataColumn = (DataColumn)dataTable.Columns["USER_ORDER_QTY"];
		dataColumn.DefaultValue = 0;
		dataColumn = (DataColumn)dataTable.Columns["UNIT_PRICE"];
		dataColumn.DefaultValue = 0;

		dataColumn = (DataColumn)dataTable.Columns["LINE_STATUS"];
		dataColumn.DefaultValue = "A";
		dataColumn.RangeList = "A,C";

		dataColumn = (DataColumn)dataTable.Columns["TRADE_DISC_PERCENT"];
		dataColumn.DefaultValue = 0;
		// The discount is kept between 0 and 100 because SavePurcOrderCurr divides it by 100 as a
		// percentage.
		dataColumn.RangeHigh = "100";
		dataColumn.RangeLow = "0";

		dataColumn = (DataColumn)dataTable.Columns["FIXED_CHARGE"];
		dataColumn.DefaultValue = 0;

        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.1") >= 0)
        {
            dataColumn = (DataColumn)dataTable.Columns["POSTING_CANDIDATE"];
            dataColumn.DefaultValue = "N";
            dataColumn.RangeList = "N,Y";
        }


        ((DataColumn)dataTable.Columns["WIP_VAS_REQUIRED"]).RangeList = "N,Y";

        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.4.0") >= 0)
        {
            ((DataColumn)dataTable.Columns["DISPATCHED"]).RangeList = "N,Y";
        }


        // From 7.1.0 ENTITY_ID is the column added in OnBeforeAll, so each loaded header copies it
        // from its site's entity; FinalizeOrder repeats this for rows where it is still null.
        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            foreach (DataRow dataRow in dataSet.Tables["PURCHASE_ORDER"].Rows)
            {
                dataRow["ENTITY_ID"] = dataRow["VMFG:SITE:ENTITY_ID"];
            }
        }
    }

	/// <summary>
	/// Prepares business-object documents for headers before rows are written, on dataspaces that
	/// have BOD_REQD.
	/// </summary>
	protected override void OnBeforeSave(DataSet dataSet)
	{
		base.OnBeforeSave (dataSet);

        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
        {
            foreach (DataRow dataRow in dataSet.Tables["PURCHASE_ORDER"].Rows)
            {
                if (dataRow.IsDeleted)
                {
                    // A deleted header gets its Delete document here, before the save, using the
                    // original ID read with ToOrigString.
                    Vmfg.Shared.Helpers.CreateBod(DatabaseInstanceName, "PurchaseOrder", "Purchase Order", "Delete", dataRow.ToOrigString("ID"));
                }
                else if (Vmfg.Shared.Helpers.DocumentIsModifed(dataRow))
                {
                    // Setting BOD_REQD here saves the flag with the row and lets OnAfterSave
                    // create the Add or Replace document once the save is done.
                    dataRow["BOD_REQD"] = true;
                }
            }
        }
    }

	/// <summary>
	/// Called per row during the save; it dispatches on table name and row state to the finalize,
	/// delete and sync helpers below.
	/// </summary>
	protected override void OnSaveRow(string tableName, DataRow dataRow)
	{
		base.OnSaveRow(tableName, dataRow);

		if (tableName == "PURCHASE_ORDER")
		{
			if (dataRow.IsNewOrModified)
			{
				// Finalize runs before Sync so defaults such as currency, dates and rates are set
				// first; an exception from it stops Sync for that row.
				FinalizeOrder(dataRow);
				Sync(dataRow);
			}
			else if (dataRow.IsDeleted)
			{
				// DeleteOrder may refuse the delete by throwing, in which case no delete event is
				// recorded.
				DeleteOrder(dataRow);
				Sync(dataRow);
			}
		}
		else if (tableName == "PURC_ORDER_BINARY")
		{
			if (dataRow.IsNewOrModified)
			{
				utility.FinalizeBinary(dataRow);
			}
		}
		else if (tableName == "PURC_ORDER_LINE")
		{
			if (dataRow.IsNewOrModified)
			{
				// Line defaults and unit conversions are applied here; deleted lines go to
				// DeleteOrderLine instead.
				FinalizeOrderLine(dataRow);
			}
			else if (dataRow.IsDeleted)
			{
				DeleteOrderLine(dataRow);
			}
		}
		else if (tableName == "PURC_LINE_BINARY")
		{
			if (dataRow.IsNewOrModified)
			{
				utility.FinalizeBinary(dataRow);
			}
		}
	}

	/// <summary>
	/// Runs after all rows are saved, so the currency amounts and documents are built from the
	/// stored header and line values.
	/// </summary>
	protected override void OnAfterSave(DataSet dataSet)
	{
		base.OnAfterSave (dataSet);

        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            SavePurcOrderCurr(dataSet);
        }
        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
        {
            foreach (DataRow dataRow in dataSet.Tables["PURCHASE_ORDER"].Rows)
            {
                if (!dataRow.IsDeleted && dataRow.ToBoolean("BOD_REQD"))
                {
                    // IsNew chooses the verb: Add for a header saved for the first time, Replace
                    // for a changed one.
                    Helpers.CreateBod(DatabaseInstanceName, "PurchaseOrder", "Purchase Order", dataRow.IsNew ? "Add" : "Replace", dataRow.ToString("ID"));
                }
            }
        }
    }

    /// <summary>
    /// Save the PurchaseOrder currency amounts (how much the purchase order is for in
    /// each tracking currency) when the Purchase Order is saved
    /// </summary>
    /// <param name="dataSet"></param>
    private void SavePurcOrderCurr(DataSet dataSet)
    {
        //If no rows exist return
        if (dataSet.Tables["PURCHASE_ORDER"].Rows.Count == 0)
        {
            // With no header row there is no order whose amounts could be stored.
            return;
        }
        // Only the first row of the first table is used, so the document is treated as holding a
        // single order.
        DataRow dataRow = (DataRow)dataSet.Tables[0].Rows[0];
        if (dataRow.IsDeleted)
        {
            //Do nothing
            return;
        }

        DataSet currencyDataSet = new DataSet();
        string siteID = dataRow.ToString("SITE_ID");
        // The order's site is assigned on the shared ApplGlobal before the functional currency and
        // accounting entity are read from it.
        applGlobal.SiteID = siteID;
        string systCurr = applGlobal.FunctionalCurrencyID;
        string accountingEntity = applGlobal.AccountingEntityID;

        string poID = dataRow.ToString("ID");
        string docCurr = dataRow.ToString("CURRENCY_ID");
        DateTime docDate = dataRow.ToDateTime("ORDER_DATE");
        decimal sellRate = dataRow.ToDecimal("SELL_RATE");
        decimal purcOrderLinesTotal = 0;

        //Delete all existing lines for this po
        using (Updater poCurrencyDelete = NewUpdater("VMFG", "PURC_ORDER_CURR"))
        {
            // Existing currency rows for the order are deleted first, so the inserts below replace
            // them instead of adding to them.
            poCurrencyDelete.Prepare("delete from PURC_ORDER_CURR where PURC_ORDER_ID = ? ");
            poCurrencyDelete.Parameters[0] = poID;
            poCurrencyDelete.Execute();
        }

        //Get the purchase order line total in document currency
        purcOrderLinesTotal = 0;
        // Sums the net amount of every non-deleted line in the document currency.
        foreach (DataRow row in dataSet.Tables["PURC_ORDER_LINE"].Rows)
        {
            if (!row.IsDeleted)
            {
                //Set default to 0 if not entered
                if (row.IsNull("TRADE_DISC_PERCENT") || ((decimal)row["TRADE_DISC_PERCENT"] < (new Decimal(0.0))))
                {
                    // Writes zero back into the line, so a null or negative discount is stored as
                    // 0 and used as 0 below.
                    row["TRADE_DISC_PERCENT"] = ((new Decimal(1.0))) - ((new Decimal(1.0)));
                }
                decimal tradeDiscPercent = row.ToDecimal("TRADE_DISC_PERCENT");
                decimal orderQty = row.ToDecimal("ORDER_QTY");
                decimal unitPrice = row.ToDecimal("UNIT_PRICE");
                decimal fixedCharge = row.ToDecimal("FIXED_CHARGE");

                // Net line amount is price times quantity, less the discount, plus the fixed
                // charge; for example 10 × 5 with 20% off and a fixed charge of 3 gives 50 × 0.8 +
                // 3 = 43.
                decimal purcOrderLineAmount = (unitPrice * orderQty) * (((new Decimal(1.0))) - (tradeDiscPercent / (new Decimal(100.0)))) + fixedCharge;

                purcOrderLinesTotal = purcOrderLinesTotal + purcOrderLineAmount;
            }
        }
        //Round the amount to fit the currency rounding rules
        purcOrderLinesTotal = MathExtensions.DecimalRound(purcOrderLinesTotal,2);

        //Convert the total to the system currency
        purcOrderLinesTotal = purcOrderLinesTotal * sellRate;

  
        // At this point the total has been rounded to 2 places and multiplied by the header
        // SELL_RATE. For example, 43.456 rounds to 43.46, and with SELL_RATE 1.25 it becomes
        // 54.325, which is rounded again only per currency below.
        DataTable dt = null;
        DataTable selectedDT = null;
        //Get the exchange rates for Non-Tracking currencies (if any)
        using (Query nonTrackingRateQuery = NewQuery())
        {
            // Matches only when the document currency is a non-tracking currency of the entity and
            // has a rate effective on or before the order date; rows come newest first.
            nonTrackingRateQuery.Prepare("select CE.CURRENCY_ID as CURRENCY_ID, ISNULL(CEX.BUY_RATE, 1.0) AS BUY_RATE, ISNULL(CEX.SELL_RATE, 1.0) AS SELL_RATE,   CEX.SELL_RATE AS CONVERTED_AMT,  CEX.EFFECTIVE_DATE AS EFFECTIVE_DATE  from VMFG.CURRENCY_ENTITY CE  left outer join VMFG.CURRENCY_EXCHANGE CEX  ON CE.CURRENCY_ID = CEX.CURRENCY_ID and Ce.ENTITY_ID = CEX.ENTITY_ID  where TRACKING_CURRENCY = 'N' and CE.CURRENCY_ID = ? and CE.ENTITY_ID = ? and  CEX.EFFECTIVE_DATE <= ?  ORDER BY CEX.EFFECTIVE_DATE DESC");
            nonTrackingRateQuery.Parameters[0] = docCurr;
            nonTrackingRateQuery.Parameters[1] = accountingEntity;
            nonTrackingRateQuery.Parameters[2] = docDate;
            nonTrackingRateQuery.FillDataSet(currencyDataSet, "CURRENCY_NON_TRACKING");
            if (currencyDataSet.Tables.Contains("CURRENCY_NON_TRACKING")
                && currencyDataSet.Tables["CURRENCY_NON_TRACKING"].Rows.Count > 0)
            {
                //Get the latest rate from here...
                selectedDT = (DataTable)currencyDataSet.Tables["CURRENCY_NON_TRACKING"].Clone();
                // Only the first, newest row is copied into a clone that keeps the query's
                // columns.
                selectedDT.ImportRow(currencyDataSet.Tables["CURRENCY_NON_TRACKING"].Rows[0]);
            }

        }

        //Next, set the sell rates for Non tracking (if any)
        if (selectedDT != null)
        {
            // The loop handles just the first row and then breaks, setting CONVERTED_AMT to the
            // total times BUY_RATE, rounded to 2 places.
            DataRow[] rows = selectedDT.Select("", "EFFECTIVE_DATE DESC");
            for (int i = 0; i < rows.Length; i++)
            {
                DataRow currencyRow = rows[i];
                decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
                decimal docConvAmount = purcOrderLinesTotal * buyRate;
                currencyRow["CONVERTED_AMT"] = Bridevel.Math.MathExtensions.DecimalRound(docConvAmount, 2);
                break;
            }            
            selectedDT.AcceptChanges();
        }

        using (Query trackingCurrencyQuery = NewQuery())
        {
            // Lists each tracking currency set up for the accounting entity; each one then gets
            // its own rate lookup.
            trackingCurrencyQuery.Prepare("select distinct CE.CURRENCY_ID as CURRENCY_ID  from VMFG.CURRENCY_ENTITY CE  where TRACKING_CURRENCY = 'Y'  and CE.ENTITY_ID = ?   ORDER BY CE.CURRENCY_ID");
            trackingCurrencyQuery.Parameters[0] = accountingEntity;
            trackingCurrencyQuery.FillDataSet(currencyDataSet, "CURRENCIES");
        }

        foreach (DataRow currenciesRow in currencyDataSet.Tables["CURRENCIES"].Rows)
        {
            string currCurrenyID = (String)currenciesRow.ToString("CURRENCY_ID");

            //Now go and retrieve all the exchange rates for the tracking document currencies
            using (Query trackingRateQuery = NewQuery())
            {
                // The outer join and ISNULL give rates of 1.0 when a tracking currency has no
                // exchange row, and sorting by effective date descending puts the newest
                // applicable rate first.
                trackingRateQuery.Prepare(" select CE.CURRENCY_ID as CURRENCY_ID, ISNULL(CEX.BUY_RATE, 1.0) AS BUY_RATE, ISNULL(CEX.SELL_RATE, 1.0) AS SELL_RATE, CEX.EFFECTIVE_DATE,  CEX.SELL_RATE AS CONVERTED_AMT   from VMFG.CURRENCY_ENTITY CE  left outer join VMFG.CURRENCY_EXCHANGE CEX  ON CE.CURRENCY_ID = CEX.CURRENCY_ID and Ce.ENTITY_ID = CEX.ENTITY_ID  where TRACKING_CURRENCY = 'Y' and CE.CURRENCY_ID = ? and CE.ENTITY_ID = ?  and  (CEX.EFFECTIVE_DATE <= ? or  CEX.EFFECTIVE_DATE is null) order by CE.CURRENCY_ID, CEX.EFFECTIVE_DATE DESC");
                trackingRateQuery.Parameters[0] = currCurrenyID;
                trackingRateQuery.Parameters[1] = accountingEntity;
                trackingRateQuery.Parameters[2] = docDate;
                trackingRateQuery.FillDataSet(currencyDataSet, "CURRENCY_TRACKING");
                if (currencyDataSet.Tables.Contains("CURRENCY_TRACKING") 
                    && currencyDataSet.Tables["CURRENCY_TRACKING"].Rows.Count > 0)
                {
                    dt = (DataTable)currencyDataSet.Tables["CURRENCY_TRACKING"].Clone();
                    // Keeps the first row of each run of equal CURRENCY_ID values, which under the
                    // query's ordering is that currency's newest rate. For rows A (newest), A
                    // (older), B (newest), rows 0 and 2 are kept.
                    for (int tableCount=0; tableCount < currencyDataSet.Tables["CURRENCY_TRACKING"].Rows.Count; tableCount++)
                    {
                        if (tableCount == 0)
                        {
                            //Import the first row since we want the most recent exchange rate
                            dt.ImportRow(currencyDataSet.Tables["CURRENCY_TRACKING"].Rows[tableCount]);
                        }
                        else if (tableCount > 0)
                        {
                            //Once you find a new currency in the table, insert that row, because the query is always giving the latest
                            //effective date also.
                            if (currencyDataSet.Tables["CURRENCY_TRACKING"].Rows[tableCount - 1]["CURRENCY_ID"].ToString() != currencyDataSet.Tables["CURRENCY_TRACKING"].Rows[tableCount]["CURRENCY_ID"].ToString())
                            {
                                dt.ImportRow(currencyDataSet.Tables["CURRENCY_TRACKING"].Rows[tableCount]);
                            }
                        }
                    }
                    dt.AcceptChanges();
                }
            }

            if (dt != null)
            {
                foreach (DataRow currencyRow in dt.Rows)
                {
                    decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
                    // Each kept tracking rate converts the same total: total times BUY_RATE,
                    // rounded to 2 places.
                    decimal docConvAmount = purcOrderLinesTotal * buyRate;
                    currencyRow["CONVERTED_AMT"] = Bridevel.Math.MathExtensions.DecimalRound(docConvAmount, 2);
                }
                dt.AcceptChanges();
            }
        }

        //Now, store the converted results in the table
        using (Updater poCurrencyInsert = NewUpdater("PURC_ORDER_CURR"))
        {
            // Parameters are bound by position in the order PURC_ORDER_ID, CURRENCY_ID, AMOUNT,
            // SELL_RATE, BUY_RATE.
            poCurrencyInsert.Prepare("insert into PURC_ORDER_CURR " +
                " (PURC_ORDER_ID, CURRENCY_ID, AMOUNT, SELL_RATE, BUY_RATE) ");
            //Store the PO currency which is non-tracking
            if (selectedDT != null)
            {
                // At most one non-tracking row is written, because the loop breaks after the first
                // row.
                DataRow[] rows = selectedDT.Select("", "EFFECTIVE_DATE DESC");
                for (int i = 0; i < rows.Length; i++)
                {
                    DataRow currencyRow = rows[i];
                    poCurrencyInsert.Parameters[0] = poID;
                    poCurrencyInsert.Parameters[1] = currencyRow["CURRENCY_ID"];
                    poCurrencyInsert.Parameters[2] = currencyRow["CONVERTED_AMT"];
                    poCurrencyInsert.Parameters[3] = currencyRow["SELL_RATE"];
                    poCurrencyInsert.Parameters[4] = currencyRow["BUY_RATE"];
                    poCurrencyInsert.Execute();

                    break;
                }
            }

            //Store the PO currencies which are tracking
            if (dt != null)
            {
                // Writes one row per tracking currency kept in dt, with its converted amount and
                // rates.
                foreach (DataRow currencyRow in dt.Rows)
                {
                    poCurrencyInsert.Parameters[0] = poID;
                    poCurrencyInsert.Parameters[1] = currencyRow["CURRENCY_ID"];
                    poCurrencyInsert.Parameters[2] = currencyRow["CONVERTED_AMT"];
                    poCurrencyInsert.Parameters[3] = currencyRow["SELL_RATE"];
                    poCurrencyInsert.Parameters[4] = currencyRow["BUY_RATE"];
                    poCurrencyInsert.Execute();
                }
            }
        }
    }

	#region [Record Event Handling Methods]

	/// <summary>
	/// Checks and defaults a new or modified header before it is written, sums delivery schedules
	/// into line quantities, and re-rates foreign-currency orders.
	/// </summary>
	private void FinalizeOrder(DataRow dataRow)
	{
		if (dataRow.IsModified)
		{
			// On an existing order, a cancelled status or a non-empty printed date blocks the save
			// unless the same save changes that field.
			if (!dataRow.IsChangedValue("STATUS") && dataRow.ToOrigString("STATUS") == "X")
			{
				throw new UserException(this, "PurchaseOrderCancelledNoChanges", dataRow["ID"]);
			}
			if (!dataRow.IsChangedValue("PRINTED_DATE") && dataRow.ToOrigString("PRINTED_DATE") != "")
			{
				throw new UserException(this, "PurchaseOrderPrintedNoChanges", dataRow["ID"]);
			}
		}

		// The vendor is required; this is checked before any defaults are applied.
		if (dataRow.IsNull("VENDOR_ID"))
		{
			throw new UserException(this, "VendorIDReqd");
		}

		// Missing currency, entity and dates are defaulted, so later steps and SavePurcOrderCurr
		// can rely on them.
		if (dataRow.IsNull("CURRENCY_ID"))
		{
			dataRow["CURRENCY_ID"] = applGlobal.SystemCurrencyID;
		}

		if (dataRow.IsNull("ENTITY_ID"))
		{
			dataRow["ENTITY_ID"] = dataRow["VMFG:SITE:ENTITY_ID"];
		}

        if (dataRow.IsNull("ORDER_DATE"))        
        {
            dataRow["ORDER_DATE"] = DateTime.Today;
        }

        if (dataRow.IsNull("DESIRED_RECV_DATE"))
        {
            dataRow["DESIRED_RECV_DATE"] = DateTime.Today;
        }

		orderDateChanged = false;
		// Only a change to an existing order's desired receive date sets the flag; new orders
		// leave it false.
		if (dataRow.IsModified && dataRow.IsChangedValue("DESIRED_RECV_DATE"))
		{
			orderDateChanged = true;
		}

		// Sum lots into line items.
		foreach (DataRow purchOrderLineRow in dataRow.GetChildRows("PURC_ORDER_LINE"))
		{
			if (purchOrderLineRow.IsDeleted)
			{
				continue;
			}
			// Each delivery schedule row's USER_ORDER_QTY is added to the line's; for example, a
			// line at 0 with schedule rows of 4 and 6 becomes 10.
			foreach (DataRow pontRow in purchOrderLineRow.GetChildRows("PURC_LINE_DEL"))
			{
				purchOrderLineRow["USER_ORDER_QTY"] = purchOrderLineRow.ToDecimal("USER_ORDER_QTY") + pontRow.ToDecimal("USER_ORDER_QTY");
			}
		}

		// Orders in the system currency skip the lookup and keep their current rates.
		if (dataRow.ToString("CURRENCY_ID") != applGlobal.SystemCurrencyID)
		{
            string query = "";
            using (Query q = NewQuery())
            {
                
                {
                    //Change the query so that the entity can be taken into consideration too, if available
                    if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
                    {
                        query = "select BUY_RATE, SELL_RATE from VMFG.CURRENCY_EXCHANGE where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? and ENTITY_ID = ? order by EFFECTIVE_DATE DESC";
                        q.Prepare(query);
                        q.Parameters[0] = dataRow["CURRENCY_ID"];
                        q.Parameters[1] = dataRow["ORDER_DATE"];
                        q.Parameters[2] = dataRow["ENTITY_ID"];
                    }
                    else
                    {
                        query = "select BUY_RATE, SELL_RATE from VMFG.CURRENCY_EXCHANGE where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? order by EFFECTIVE_DATE DESC";
                        q.Prepare(query);
                        q.Parameters[0] = dataRow["CURRENCY_ID"];
                        q.Parameters[1] = dataRow["ORDER_DATE"];
                    }

                    q.Execute();
                    // Only the newest row is read. When no rate is effective on the order date,
                    // SELL_RATE and BUY_RATE keep their current values, which the load defaults
                    // set to 1 on new rows.
                    if (q.Read())
                    {
                        dataRow["SELL_RATE"] = q["SELL_RATE"];
                        dataRow["BUY_RATE"] = q["BUY_RATE"];
                    }
                }
            }
		}
	}

	/// <summary>
	/// Refuses the delete if the order has been received; otherwise it removes notations and
	/// demand-supply links tied to the order's original ID.
	/// </summary>
	private void DeleteOrder(DataRow dataRow)
	{
		string purchOrderID = dataRow.ToOrigString("ID");
		DataSet dataSet = new DataSet();

		//check receivers
		using (Query query = NewQuery())
		{
			query.Prepare("select ID, PURC_ORDER_ID from VMFG.RECEIVER where PURC_ORDER_ID = ? ");
			query.Parameters[0] = purchOrderID;
			query.FillDataSet(dataSet, "RECEIVER");
		}
		// Any receiver row for this order blocks the delete with a user error naming the order.
		if (dataSet.Tables["RECEIVER"].Rows.Count != 0)
		{
			throw new UserException(this, "PurchaseOrderReceivedDeleteNotAllowed", purchOrderID);
		}
		dataSet.Dispose();

		//delete notations
		using (Updater updater = NewUpdater("VMFG", "NOTATION"))
		{
			// Notations for the order are selected by type 'PO' and the order ID as owner.
			updater.Prepare("delete from NOTATION where TYPE = 'PO' and OWNER_ID = ? ");
			updater.Parameters[0] = purchOrderID;
			updater.Execute();
		}
		// delete demand supply links
		using (Updater updater = NewUpdater("VMFG", "DEMAND_SUPPLY_LINK"))
		{
			// Links are removed where the order is the supply under either type 'PO' or 'PD'.
			updater.Prepare("delete from DEMAND_SUPPLY_LINK where SUPPLY_TYPE in ('PO', 'PD') and SUPPLY_BASE_ID = ? ");
			updater.Parameters[0] = purchOrderID;
			updater.Execute();
		}
	}

	private void DeleteOrderLine(DataRow dataRow)
	{
	}

	/// <summary>
	/// Defaults and converts a new or modified line. ORDER_QTY starts as a copy of USER_ORDER_QTY
	/// and is replaced by the stock-unit quantity only when the purchase unit differs from the
	/// part's stock unit.
	/// </summary>
	private void FinalizeOrderLine(DataRow dataRow)
	{
		DataRow partSiteRow = null;
		string part = "";
		bool itIsPart;
		bool itIsService;

		// update stuff

		dataRow["ORDER_QTY"] = dataRow["USER_ORDER_QTY"];

        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0 && dataRow.IsNull("SITE_ID"))
        {
            // A line without a site takes the header's site through the parent relation, which the
            // PART_SITE and SERVICE_SITE lookups need.
            dataRow["SITE_ID"] = dataRow.GetParentRow("PURC_ORDER_LINE")["SITE_ID"];
        }

		itIsPart = !dataRow.IsNull("PART_ID");
		itIsService = !dataRow.IsNull("SERVICE_ID");

		// A line naming both a part and a service is treated as a part line, and SERVICE_ID is
		// overwritten with an empty string.
		if (itIsPart && itIsService)
		{
			itIsService = false;
			dataRow["SERVICE_ID"] = "";
		}

		if (itIsPart)
		{
			part = dataRow.ToString("PART_ID");
			// Part settings are read for the line's site; if none are found the method returns
			// early, skipping the defaults and the MRP flag below.
			partSiteRow = Vmfg.Shared.Helpers.GetPartSiteSettings(DatabaseInstanceName, part, dataRow.ToString("SITE_ID"), "STOCK_UM", "HTS_CODE", "COMMODITY_CODE", "UNIT_PRICE");
			if (partSiteRow == null)
			{
				return;
			}

			// A missing purchase unit is set to the stock unit, so the comparison that follows
			// finds no conversion is needed.
			if (dataRow.IsNull("PURCHASE_UM"))
			{
				dataRow["PURCHASE_UM"] = partSiteRow["STOCK_UM"];
			}
			if (!dataRow.ToString("PURCHASE_UM").Equals(partSiteRow.ToString("STOCK_UM")))
			{
				// only do unit of measure conversion if required since it is expensive
				unitofMeasureConversion = new Vmfg.Shared.UnitofMeasureConversion(this.DatabaseInstanceName);
				unitofMeasureConversion.Prepare();
				DataRow convertRow = unitofMeasureConversion.NewInputRow(1);
				convertRow["PART_ID"] = part;
				convertRow["FROM_UM"] = dataRow["PURCHASE_UM"];
				convertRow["TO_UM"] = partSiteRow["STOCK_UM"];
				convertRow["FROM_QTY"] = dataRow["USER_ORDER_QTY"];
				unitofMeasureConversion.Execute();
				// The first result row's TO_QTY becomes ORDER_QTY, while USER_ORDER_QTY stays in
				// purchase units.
				DataRow resultRow = (DataRow)unitofMeasureConversion.Tables["CONVERT_UM_RESULT"].Rows[0];
				dataRow["ORDER_QTY"] = resultRow.ToDecimal("TO_QTY");
				unitofMeasureConversion.Dispose();
			}
		}
		else if (itIsService)
		{
			part = "";
		}

		// Part codes, price and unit are copied from the part settings only where the line's own
		// field is null, so values entered by the user win.
		if (!dataRow.IsNull("PART_ID"))
		{
			if (dataRow.IsNull("PRODUCT_CODE"))
			{
				if (!partSiteRow.IsNull("PRODUCT_CODE"))
				{
					dataRow["PRODUCT_CODE"] = partSiteRow.ToString("PRODUCT_CODE");
				}
			}
			if (dataRow.IsNull("COMMODITY_CODE"))
			{
				if (!partSiteRow.IsNull("COMMODITY_CODE"))
				{
					dataRow["COMMODITY_CODE"] = partSiteRow.ToString("COMMODITY_CODE");
				}
			}
			if (dataRow.IsNull("HTS_CODE"))
			{
				if (!partSiteRow.IsNull("HTS_CODE"))
				{
					dataRow["HTS_CODE"] = partSiteRow.ToString("HTS_CODE");
				}
			}
			if (dataRow.IsNull("ORIG_COUNTRY_ID"))
			{
				if (!partSiteRow.IsNull("ORIG_COUNTRY_ID"))
				{
					dataRow["ORIG_COUNTRY_ID"] = partSiteRow.ToString("ORIG_COUNTRY_ID");
				}
			}

            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
            {
                if (dataRow.IsNull("UNIT_PRICE"))
			    {
				    dataRow["UNIT_PRICE"] = partSiteRow.ToDecimal("UNIT_PRICE");
			    }
            }
            else if (dataRow.IsNull("UNIT_PRICE"))
			{
				dataRow["UNIT_PRICE"] = partSiteRow.ToDecimal("UNIT_PRICE");
			}

			if (dataRow.IsNull("PURCHASE_UM"))
			{
				dataRow["PURCHASE_UM"] = partSiteRow.ToString("STOCK_UM");
			}
		}

		// Service lines take unit, minimum charge, fixed charge and unit price from the service
		// estimates where blank; from 7.1.0 the charges come from SERVICE_SITE, and before that
		// from SERVICE.
		if (!dataRow.IsNull("SERVICE_ID"))
		{
			if (dataRow.IsNull("PURCHASE_UM"))
			{
                dataRow["PURCHASE_UM"] =
					dataRow.ToString("VMFG:SERVICE:USAGE_UM");
			}

            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
            {
                if (dataRow.IsNull("MINIMUM_CHARGE"))
			    {
				    dataRow["MINIMUM_CHARGE"] =
					    dataRow.ToDecimal("VMFG:SERVICE_SITE:EST_MIN_CHARGE");
			    }
			    if (dataRow.IsNull("FIXED_CHARGE"))
			    {
				    dataRow["FIXED_CHARGE"] =
					    dataRow.ToDecimal("VMFG:SERVICE_SITE:EST_BASE_CHARGE");
			    }
			    if (dataRow.IsNull("UNIT_PRICE"))
			    {
				    dataRow["UNIT_PRICE"] =
					    dataRow.ToDecimal("VMFG:SERVICE_SITE:EST_COST_PER_UNIT");
			    }
			
            }
            else{
			    if (dataRow.IsNull("MINIMUM_CHARGE"))
			    {
				    dataRow["MINIMUM_CHARGE"] =
					    dataRow.ToDecimal("VMFG:SERVICE:EST_MIN_CHARGE");
			    }
			    if (dataRow.IsNull("FIXED_CHARGE"))
			    {
				    dataRow["FIXED_CHARGE"] =
					    dataRow.ToDecimal("VMFG:SERVICE:EST_BASE_CHARGE");
			    }
			    if (dataRow.IsNull("UNIT_PRICE"))
			    {
				    dataRow["UNIT_PRICE"] =
					    dataRow.ToDecimal("VMFG:SERVICE:EST_COST_PER_UNIT");
			    }
            }
		}

		// When the header's desired receive date changed, each part line marks its part as needing
		// MRP.
		if (itIsPart && orderDateChanged)
		{
			using (Updater updater = NewUpdater("VMFG", "PART"))
			{
				updater.Prepare("update PART set MRP_REQUIRED = 'Y' where ID = ? ");
				updater.Parameters[0] = part;
				updater.Execute();
			}
		}
	}

	/// <summary>
	/// Records an insert, update or delete event for the order in PURC_ORDER_SYNC, using the
	/// original ID for deleted rows.
	/// </summary>
	private void Sync(DataRow dataRow)
	{
		string purchOrderID = "";
		string opCode = "I";
		Action operation = Action.Nothing;

		if (dataRow.IsNew)
		{
			operation = Action.Insert;
			purchOrderID = dataRow.ToString("ID");
		}
		else if (dataRow.IsModified)
		{
			operation = Action.Update;
			purchOrderID = dataRow.ToString("ID");
		}
		else if (dataRow.IsDeleted)
		{
			operation = Action.Delete;
			purchOrderID = dataRow.ToOrigString("ID");
		}

		if (operation == Action.Nothing)
		{
			return;
		}

		// Event IDs come from the PURC_ORDER_SYNC counter; a value of 0 or less writes no event.
		int nextTransID = new Utility(base.DatabaseInstanceName).NextTransID("PURC_ORDER_SYNC");
	
		if (nextTransID <= 0)
		{
			return;
		}

		NewQuery();
		DataSet dataSet = new DataSet();

		Query query = NewQuery();
		dataSet = new DataSet();
		// Earlier events for the order are read newest first, so row 0 is the latest one.
		query.Prepare("select PURC_ORDER_ID, EVENT_ID,TYPE from VMFG.PURC_ORDER_SYNC " +
			" where PURC_ORDER_ID = ? order by EVENT_ID desc");
		query.Parameters[0] = purchOrderID;
		query.FillDataSet(dataSet, "PURC_ORDER_SYNC");
		query.Dispose();

		if (dataSet.Tables["PURC_ORDER_SYNC"].Rows.Count != 0)
		{
			// If the newest recorded event for this order is already an update, another update
			// adds nothing and no row is written; inserts and deletes are recorded regardless of
			// earlier events.
			if (operation == Action.Update)
			{
				if (((DataRow)dataSet.Tables["PURC_ORDER_SYNC"].Rows[0]).ToString("TYPE") == "U")
				{
					dataSet.Dispose();
					return;
				}
			}
		}

		switch (operation)
		{
			case Action.Insert: 
				opCode = "I";
				break;
			case Action.Update: 
				opCode = "U";
				break;
			case Action.Delete: 
				opCode = "D";
				break;
		}

		Updater updater = Dbms.Updater(DatabaseInstanceName, DataspaceName, "PURC_ORDER_SYNC");
	
		// The event is written with EXCEPTION set to 'N', together with the new event ID, the
		// operation code and the order ID.
		updater.Prepare("insert into  PURC_ORDER_SYNC (EVENT_ID, TYPE, EXCEPTION, PURC_ORDER_ID) values (?, ?, ?, ?)");
		updater.Parameters[0] = nextTransID;
		updater.Parameters[1] = opCode;
		updater.Parameters[2] = "N";
		updater.Parameters[3] = purchOrderID;
		updater.Execute();
		updater.Dispose(); 
	
		if (dataSet != null)
		{
			dataSet.Dispose();
		}
	}
	#endregion
}

}
