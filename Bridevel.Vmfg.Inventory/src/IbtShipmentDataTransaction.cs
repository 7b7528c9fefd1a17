/*
 * Records the shipment of an IBT order by writing a shipper header, shipper lines, paired
 * inventory transactions, trace links and distribution rows, and by updating the IBT and its
 * lines. The constructor declares the caller's input: an IBT_SHIPMENT header with child
 * IBT_SHIPMENT_LINE rows, which in turn have TRACE rows. OnBeforeSave prepares the updaters and
 * trace objects kept in fields. OnAfterSave then runs Transact, which handles each header through
 * Ship → LoadIbt → Populate or Validate → SaveShipment, and disposes those objects afterwards.
 * Every inventory transaction ID written is collected so that OnAfterSaveCommitted can run average
 * costing on each one once the save is committed.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;
using Bridevel.Vmfg.Shared;
using Bridevel.Vmfg.Inventory;

namespace Bridevel.Vmfg.Inventory
{
	/// <summary>
	/// Saves the shipment of an IBT order.
	/// </summary>
	public class IbtShipmentDataTransaction : DataTransaction
	{
		/// <summary>
		/// Declares three nested input tables: the header keyed by IBT_ID, lines keyed by IBT_ID
		/// and IBT_LINE_NO, and trace rows keyed by IBT_ID, IBT_LINE_NO and TRACE_ID. Later code
		/// looks these up by the names "IBT_SHIPMENT_LINE" and "TRACE", so renaming a table here
		/// means renaming it there too.
		/// </summary>
		public IbtShipmentDataTransaction ()
		{
			TableDefinition tableDef = this.DeclareTransaction("VMFG", "IBT_SHIPMENT", new string[] {"IBT_ID"});
			tableDef.AddColumn("IBT_ID", typeof(string));
			tableDef.AddColumn("TRANSACTION_DATE", typeof(DateTime));
			tableDef.AddColumn("PACKLIST_ID", typeof(string));
			tableDef.AddColumn("SHIP_ALL", typeof(bool));
			tableDef.AddColumn("CLOSE_SHORT", typeof(bool));
			tableDef.AddColumn("USER_RECEIVED_QTY", typeof(decimal));
			tableDef.AddColumn("STATUS", typeof(string));
			tableDef.AddColumn("ASN_ID", typeof(string));
			tableDef.AddColumn("BOL_ID", typeof(string));
			tableDef.AddColumn("CUSTOMS_DOC_ID", typeof(string));
			tableDef.AddColumn("ESL_FILENAME", typeof(string));
			tableDef.AddColumn("ESL_REPORT_NO", typeof(int));
			tableDef.AddColumn("FREE_ON_BOARD", typeof(string));
			tableDef.AddColumn("INTER_CONSIGNEE", typeof(string));
			// LONG_DESCRIPTION is typed object so it can hold either a string or a byte array;
			// SaveShipment and SaveShipmentLine convert it to the form the connected database
			// needs.
			tableDef.AddColumn("LONG_DESCRIPTION", typeof(object));
			tableDef.AddColumn("POOL_CODE", typeof(string));
			tableDef.AddColumn("SHIP_REASON_CD", typeof(string));
			tableDef.AddColumn("SALES_TAX_GROUP_ID", typeof(string));
			tableDef.AddColumn("SHIP_VIA", typeof(string));
			tableDef.AddColumn("TARE_WEIGHT", typeof(decimal));
			tableDef.AddColumn("TOTAL_GROSS_WEIGHT", typeof(decimal));
			tableDef.AddColumn("TOTAL_NET_WEIGHT", typeof(decimal));
			tableDef.AddColumn("USER_ID", typeof(string));
			tableDef.AddColumn("VEHICLE_NUMBER", typeof(string));
			tableDef.AddColumn("WEIGH_BILL_NUMBER", typeof(string));
			tableDef.AddColumn("SITE_ID", typeof(string));
			// Joins SITE_ID to SITE.ID to bring in ENTITY_ID and SITE_NAME, and sets
			// "SiteNotFound" as the message name used when no site matches.
			tableDef.AddRelatedTable("SITE", "VMFG", "SITE","SITE_ID","ID",
				new string[] {"ENTITY_ID","SITE_NAME"}).NotFoundErrorMessageName = "SiteNotFound";


			// STOCK_QTY on these rows is filled by Validate or Populate and, for lines with a
			// part, recomputed in SaveShipment, so a caller value does not survive the save.
			TableDefinition detailTableDef = tableDef.AddChildTable("IBT_SHIPMENT_LINE", new string[] {"IBT_ID", "IBT_LINE_NO"});
			detailTableDef.AddColumn("IBT_ID", typeof(string));
			detailTableDef.AddColumn("IBT_LINE_NO", typeof(int));
			detailTableDef.AddColumn("USER_QTY", typeof(decimal));
			detailTableDef.AddColumn("STOCK_QTY", typeof(decimal));
			detailTableDef.AddColumn("ACT_FREIGHT", typeof(decimal));
			detailTableDef.AddColumn("ITA_SPECIAL_CHARGE", typeof(string));
			detailTableDef.AddColumn("LONG_DESCRIPTION", typeof(object));
			detailTableDef.AddColumn("MISC_REFERENCE", typeof(string));
			detailTableDef.AddColumn("NET_SHIP_WEIGHT", typeof(decimal));
			detailTableDef.AddColumn("NMFC_CODE_ID", typeof(string));
			detailTableDef.AddColumn("PACKAGE_TYPE", typeof(string));
			detailTableDef.AddColumn("PALLET_COUNT", typeof(int));
			detailTableDef.AddColumn("SERVICE_CHARGE_ID", typeof(string));
			detailTableDef.AddColumn("SHIPPING_UM", typeof(string));
			detailTableDef.AddColumn("SHIPPING_WEIGHT", typeof(decimal));
			detailTableDef.AddColumn("SHIP_DIMENSIONS", typeof(string));
			detailTableDef.AddColumn("TARE_WEIGHT", typeof(decimal));
			detailTableDef.AddColumn("UNIT_PRICE", typeof(decimal));
			detailTableDef.AddColumn("VAT_CODE", typeof(string));
			detailTableDef.AddColumn("WEIGHT_UM", typeof(string));
			detailTableDef.AddColumn("TRANSIT_LOC_ID", typeof(string));
			detailTableDef.AddColumn("LOCATION_ID", typeof(string));
			detailTableDef.AddColumn("CARTON_COUNT", typeof(string));

			// Each trace row says how much of one line's quantity comes from one trace ID;
			// PrepareTrace finds them by filtering on IBT_ID and IBT_LINE_NO.
			TableDefinition traceTableDef = detailTableDef.AddChildTable("TRACE", new string[] {"IBT_ID", "IBT_LINE_NO", "TRACE_ID"});
			traceTableDef.AddColumn("IBT_ID", typeof(string));
			traceTableDef.AddColumn("IBT_LINE_NO", typeof(int));
			traceTableDef.AddColumn("TRACE_ID", typeof(string));
			traceTableDef.AddColumn("QTY", typeof(decimal));
			
			
		}

		/// <summary>
		/// Set in OnBeforeSave; supplies the connection kind used for the LONG_DESCRIPTION
		/// conversion and the default user ID.
		/// </summary>
		Instance instance;
		ApplGlobal applGlobal;
		/// <summary>
		/// Starts as today and is replaced whenever a header supplies TRANSACTION_DATE; it is not
		/// reset between headers, so a header without a date uses the last date set.
		/// </summary>
		DateTime transactionDate = DateTime.Today;
		string userID="";
		/// <summary>
		/// The caller's TRACE table, assigned in Transact and read by PrepareTrace.
		/// </summary>
		DataTable traceTable;
		DataTable dtSupplyLinks;
		bool orderHasTracedParts;

		/// <summary>
		/// Every INVENTORY_TRANS ID written in this save, without duplicates; cleared in
		/// OnBeforeSave and walked in OnAfterSaveCommitted.
		/// </summary>
		List<int> transactionIDs = new List<int>();
		/// <summary>
		/// IDs of the most recent outbound and inbound transactions from DoInventory;
		/// LinkInventory, DoDemandSupplyLink and SaveShipmentLine read them, so they must run after
		/// both DoInventory calls for the same line.
		/// </summary>
		int outTransID;
		int inTransID;
		/// <summary>
		/// Running LINE_NO for the current packlist's shipper lines.
		/// </summary>
		int packlistLineNo;

		/// <summary>
		/// PrepareTrace fills this object's _TRACE_DETAIL table; its data set is cleared at the
		/// start of each traced call.
		/// </summary>
		_Trace trace;
		Query traceProfileQuery;	
		/// <summary>
		/// Prepared once in OnBeforeSave and reused for every row, with only the parameters
		/// changing.
		/// </summary>
		Updater updaterInvTrans1;
		Updater updaterIbtLine;
		Updater updaterIbt;
		Updater updaterShipperLine;
		Updater updaterShipper;

		/// <summary>
		/// The IBT currently being shipped; LoadIbt replaces both fields for each header row.
		/// </summary>
		Ibt ibt;
		DataSet ibtDataSet;

	


		/// <summary>
		/// Must run before OnAfterSave, because every updater used by Transact is prepared here.
		/// The application global is loaded from the first header row only, so at least one header
		/// row is needed.
		/// </summary>
		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);

			instance = Dbms.GetInstanceInfo(this.databaseInstanceName);
			applGlobal = new ApplGlobal(this.DatabaseInstanceName);
			// Cleared so that costing after commit covers only the transactions of this save.
			transactionIDs.Clear();

			// Load the application global into the Shared/ApplGlobal Business Object
			Helpers.LoadApplicationGlobal((DataRow)dataSet.Tables[0].Rows[0], this.databaseInstanceName, applGlobal);

			// Prepared once; PrepareTrace reuses it for every line and clears its data between
			// calls.
			trace =  new _Trace(this.DatabaseInstanceName);
			trace.Prepare();
			traceProfileQuery = NewQuery();

			#region IBT LINE Updater

			updaterIbtLine = NewUpdater("IBT_LINE");
			// Parameters in order: stock shipped qty, user shipped qty, IBT ID, line number;
			// SaveShipmentLineTrans fills them with running totals, not increments.
			updaterIbtLine.Prepare("update IBT_LINE set SHIPPED_QTY =  ?, USER_SHIPPED_QTY = ? where IBT_ID = ? and LINE_NO = ?");

			#endregion

			#region IBT Updater

			updaterIbt = NewUpdater("IBT");
			// Status 'S' is fixed in the statement; only the shipped date and ID are parameters.
			updaterIbt.Prepare("update IBT set STATUS = 'S', SHIPPED_DATE = ? where ID = ? ");

			#endregion

			#region IBT SHIPPER LINE Updater

			updaterShipperLine = NewUpdater("IBT_SHIPPER_LINE");
			// Parameters are set by position in SaveShipmentLine, indices 0 to 25 in this column
			// order, so adding or moving a column means shifting those indices.
			updaterShipperLine.Prepare( "insert into  IBT_SHIPPER_LINE "
				+ "(ACT_FREIGHT," +
				  "CARTON_COUNT," +   
				  "DIMENSIONS_UM," +
				  "IBT_ID," +
				  "IBT_LINE_NO," +
				  "IN_TRANSACTION_ID," +
				  "ITA_SPECIAL_CHARGE," +
				  "LINE_NO," +
				  "LONG_DESCRIPTION," +
				  "MISC_REFERENCE," +
				  "NET_SHIP_WEIGHT," +
				  "NMFC_CODE_ID," +
				  "OUT_TRANSACTION_ID," +
				  "PACKAGE_TYPE," +
				  "PALLET_COUNT," +
				  "SERVICE_CHARGE_ID," +
				  "SHIPPED_QTY," +
				  "SHIPPER_ID," +
				  "SHIPPING_UM," +
				  "SHIPPING_WEIGHT," +
				  "SHIP_DIMENSIONS," +
				  "TARE_WEIGHT," +
				  "UNIT_PRICE," +
				  "USER_SHIPPED_QTY," +
				  "VAT_CODE," +
				  "WEIGHT_UM)" );

			#endregion

			#region INVENTORY TRANS Updater (Issue)

			updaterInvTrans1 = NewUpdater("INVENTORY_TRANS");
			// The 17 columns map to parameter indices 0 to 16 in DoInventory; both the outbound
			// and the inbound transaction of a line go through this one statement.
			updaterInvTrans1.Prepare("insert into INVENTORY_TRANS "
				+ "(TRANSACTION_ID, IBT_ID, IBT_LINE_NO,PART_ID,TYPE,CLASS,QTY, TRANSACTION_DATE,WAREHOUSE_ID,LOCATION_ID,USER_ID,POSTING_CANDIDATE,ACT_MATERIAL_COST,ACT_LABOR_COST, ACT_BURDEN_COST,ACT_SERVICE_COST, SITE_ID)");

			#endregion

			#region IBT SHIPPER Updater 

			updaterShipper = NewUpdater("IBT_SHIPPER");
			// The 25 columns map to parameter indices 0 to 24 in SaveShipment.
			updaterShipper.Prepare( "insert into  IBT_SHIPPER "
				+ "(IBT_ID,SHIPPER_ID,SHIPPED_DATE,MARKED_FOR_PURGE,ASN_ID,BOL_ID,CUSTOMS_DOC_ID,SITE_ID,ESL_FILENAME,ESL_REPORT_NO, FREE_ON_BOARD,INTER_CONSIGNEE,LONG_DESCRIPTION,POOL_CODE, SALES_TAX_GROUP_ID,SHIP_REASON_CD, SHIP_VIA,TARE_WEIGHT,TOTAL_GROSS_WEIGHT,TOTAL_NET_WEIGHT,USER_ID, VEHICLE_NUMBER,WEIGH_BILL_NUMBER,USER_RECEIVED_QTY,RECEIVED_QTY)" );

			#endregion


		}

		/// <summary>
		/// Runs average costing for each collected transaction ID in list order. A non-empty
		/// message ID from costing, or any exception it throws, clears the caller's data set and
		/// ends the loop with an exception, so IDs after the failing one are not costed.
		/// </summary>
		protected override void OnAfterSaveCommitted(DataSet dataSet)
		{
			base.OnAfterSaveCommitted (dataSet);
			foreach (int id in this.transactionIDs)
			{
				try
				{
					string msgID = Helpers.PerformAverageCosting(this.applGlobal, id, this.databaseInstanceName);
					if (msgID.Length > 0)
					{
						dataSet.Clear();
						throw new Exception(msgID);
					}
				}
				catch (Exception err)
				{
					dataSet.Clear();
					throw err;
				}
			}

		}

		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);
		}
		

		/// <summary>
		/// Does all the writing through Transact, then marks the caller's rows as unchanged so that
		/// generated values such as PACKLIST_ID and STOCK_QTY read as saved, and finally disposes
		/// the per-save objects.
		/// </summary>
		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

			Transact(dataSet);

			dataSet.AcceptChanges();

			if (this.traceTable != null)
				this.traceTable.Dispose();

			if (this.dtSupplyLinks != null)
				this.dtSupplyLinks.Dispose();

			if (this.trace != null)	this.trace.Dispose();
			if (this.ibt != null) this.ibt.Dispose();
			if (this.ibtDataSet != null) this.ibtDataSet.Dispose();
			if (this.traceProfileQuery != null)	this.traceProfileQuery.Dispose();
			if (this.updaterInvTrans1 != null) this.updaterInvTrans1.Dispose();
			if (this.updaterIbtLine != null) this.updaterIbtLine.Dispose();
			if (this.updaterIbt != null) this.updaterIbt.Dispose();
			if (this.updaterShipperLine != null) this.updaterShipperLine.Dispose();
			if (this.updaterShipper != null) this.updaterShipper.Dispose();
            
		}

		private void Transact(DataSet dataSet)
		{
				// Headers are handled in ascending IBT_ID order; Select with a null filter returns
				// every row, sorted.
				foreach (DataRow inputRow in dataSet.Tables[0].Select(null, "IBT_ID ASC"))
				{
						this.traceTable = (DataTable)dataSet.Tables["TRACE"];
						this.Ship(inputRow);
				}
		}

		/// <summary>
		/// For one header: loads the IBT, then either builds lines from the open balances (ship
		/// all) or checks the caller's lines, then writes the shipment. Ship all is refused when
		/// any line's part has a trace profile, because Populate discards the caller's trace rows
		/// and PrepareTrace would then find none.
		/// </summary>
		private void Ship(DataRow inputRow)
		{
				LoadIbt(inputRow);

				this.orderHasTracedParts = OrderHasTracedParts();

				if (inputRow.ToBoolean("SHIP_ALL") == true)
				{
					if (this.orderHasTracedParts == true)
					{
						throw new UserException(this,"IbtHasTrcShipAllNotAllowed", new object[] {inputRow.ToString("IBT_ID")});
					}
					Populate(inputRow);
				}
				else
				{
					Validate(inputRow);
				}

				PopulateDSLLinks(inputRow);
				SaveShipment(inputRow);
				}

		/// <summary>
		/// Reuses one prepared query, re-executed for each IBT line's joined part ID, and stops at
		/// the first part with a trace profile row. Lines without a part are skipped, and an IBT
		/// with no lines returns false.
		/// </summary>
		private bool OrderHasTracedParts()
		{
			bool hasTracedParts = false;
			Query q = NewQuery();
			q.Prepare("select PART_ID from VMFG.TRACE_PROFILE where PART_ID = ?");
			foreach (DataRow ibtLineRow in this.ibtDataSet.Tables["IBT_LINE"].Rows)
			{
				if (hasTracedParts) break;
				if (ibtLineRow.IsNull("VMFG:PART:ID")) continue;
				q.Parameters[0] = ibtLineRow["VMFG:PART:ID"];
				q.Execute();
				hasTracedParts = q.Read();
			}

			q.CloseReader();
			return hasTracedParts;
		}

		/// <summary>
		/// Returns true when the loaded IBT data has any CUST_LINE_DEL row with the given row's
		/// CUST_ORDER_LINE_NO; the number is inserted into the filter unquoted.
		/// </summary>
		private bool OrderLineHasDelSched(DataRow dataRow)
		{
			string lineNo = dataRow.ToString("CUST_ORDER_LINE_NO");
			if (this.ibtDataSet.Tables["CUST_LINE_DEL"].Select("CUST_ORDER_LINE_NO = " + lineNo).Length != 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Loads a fresh Ibt for the header's IBT_ID. Later code relies on its "IBT" and "IBT_LINE"
		/// tables and on the "IBT_LINE" relation that DoInventory uses to reach the IBT row.
		/// </summary>
		private void LoadIbt(DataRow inputRow)
		{
			this.ibt = new Ibt(DatabaseInstanceName);
			this.ibt.Load(inputRow.ToString("IBT_ID"));
			this.ibtDataSet = this.ibt.DataSet;
				 
			// An empty first table means the IBT does not exist; the error carries the requested
			// ID.
			if( this.ibtDataSet.Tables[0].Rows.Count == 0 )
			{
				throw new UserException(this, "IbtShipperIbtNotFound", new object[] {inputRow.ToString("IBT_ID")});
			}
		}

		/// <summary>
		/// For each caller line, finds the IBT line with the same LINE_NO, or raises
		/// "IbtShipperIbtLineNotFound" with "ID/line", for example "A100/3". It then fills
		/// STOCK_QTY from USER_QTY, converting when the units differ.
		/// </summary>
		private void Validate(DataRow inputRow)
		{
			bool samePart = true;

			string shipPriority = "";

			decimal ordShipQty = 0.0M;
			decimal userShipQty = 0.0M;

			foreach (DataRow inputDetailRow in inputRow.GetChildRows("IBT_SHIPMENT_LINE"))
			{
				int ibtLineNo = inputDetailRow.ToInt32("IBT_LINE_NO");
				System.Data.DataRow[] ibtLineRows = this.ibtDataSet.Tables["IBT_LINE"].Select("LINE_NO = " + ibtLineNo.ToString());
				if (ibtLineRows.Length == 0)
				{
					throw new UserException(this, "IbtShipperIbtLineNotFound", new object[] {inputRow.ToString("IBT_ID") + "/" + ibtLineNo.ToString()});
				}

				#region Convert the User Ship Qty to Stock Um
				DataRow ibtLineRow = (DataRow)ibtLineRows[0];

				// The default for lines whose units match or that have no part; SaveShipment
				// recomputes STOCK_QTY for lines with a part.
				inputDetailRow["STOCK_QTY"] = inputDetailRow["USER_QTY"];

				// If the order line is a "standard" line, convert the Sales Qty into Stock Qty.
				if (!ibtLineRow.IsNull("PART_ID")) 
				{
					string stockUM = ibtLineRow.ToString("VMFG:PART:STOCK_UM");
					string ibtUM = ibtLineRow.ToString("IBT_UM");
					// A one-row UnitofMeasureConversion converts USER_QTY from IBT_UM to the
					// part's stock unit; with an IBT unit holding 12 stock units, USER_QTY 2 gives
					// STOCK_QTY 24.
					if (!ibtUM.Equals(stockUM))
					{
						decimal stockQty = 0.0M;
						Bridevel.Vmfg.Shared.UnitofMeasureConversion uomConversionObject = new Bridevel.Vmfg.Shared.UnitofMeasureConversion(this.DatabaseInstanceName);
						uomConversionObject.Prepare();
						DataRow convertInputRow = uomConversionObject.NewInputRow(1);
						convertInputRow["PART_ID"] = ibtLineRow.ToString("PART_ID");
						convertInputRow["FROM_UM"] = ibtUM;
						convertInputRow["TO_UM"]  = stockUM;
						convertInputRow["FROM_QTY"]  = inputDetailRow.ToDecimal("USER_QTY");
						uomConversionObject.Execute();
						stockQty = ((DataRow)uomConversionObject.Tables["CONVERT_UM_RESULT"].Rows[0]).ToDecimal("TO_QTY");
						inputDetailRow["STOCK_QTY"] = stockQty;
					}
				}

				#endregion

				//check for user qty greater than order qty
				userShipQty = inputDetailRow.ToDecimal("USER_QTY");
				ordShipQty = System.Convert.ToDecimal(ibtLineRows[0]["SHIPPED_QTY"].ToString());

				shipPriority = ibtLineRows[0]["LINE_STATUS"].ToString();
				if (!(samePart))
				{
					if (!(ordShipQty < userShipQty && shipPriority == "A"))
					{
						throw new UserException(this, "IbtLineFullyShipped", 
							new object[] {});
					}
				}

			}
		}

		/// <summary>
		/// Builds ship-all lines: for each IBT line with status "A" and a positive user order qty
		/// above the user shipped qty, it adds a caller line for the balance, with STOCK_QTY
		/// converted to the stock unit.
		/// </summary>
		private void Populate(DataRow inputRow)
		{
			DataTable inputDetailTable = (DataTable)inputRow.Table.DataSet.Tables["IBT_SHIPMENT_LINE"];
			// Any lines and trace rows the caller sent for this IBT are thrown away, because
			// ship-all replaces them with the remaining balances.
			string ibtRowFilter = "IBT_ID = '" + inputRow.ToString("IBT_ID").Replace("'", "''") + "'";
			DataTable inputTraceTable = (DataTable)inputRow.Table.DataSet.Tables["TRACE"];
			// Select returns an array, so rows can be removed inside these loops without changing
			// the collection being enumerated.
			foreach (DataRow oldTraceRow in inputTraceTable.Select(ibtRowFilter))
				inputTraceTable.Rows.Remove(oldTraceRow);
			foreach (DataRow oldLineRow in inputDetailTable.Select(ibtRowFilter))
				inputDetailTable.Rows.Remove(oldLineRow);

			decimal orderQty = 0.0M;
			decimal shippedQty = 0.0M;
			string lineStatus="";
			int ibtLineNo = 0;

			foreach (DataRow detailRow in this.ibtDataSet.Tables["IBT_LINE"].Rows)
			{
				orderQty = detailRow.ToDecimal("USER_ORDER_QTY");
				shippedQty = detailRow.ToDecimal("USER_SHIPPED_QTY");
				lineStatus = detailRow.ToString("LINE_STATUS");
				ibtLineNo = detailRow.ToInt32("LINE_NO");

				// Lines with zero order qty, fully shipped lines and lines with any status other
				// than "A" get no shipment line.
				if (orderQty > 0 && orderQty > shippedQty && lineStatus.Equals("A") )//detailRow is also checked for status as "A" 
				{
					DataRow newInputDetailRow = (DataRow)inputDetailTable.NewRow();
					newInputDetailRow["IBT_ID"] = inputRow["IBT_ID"];
					newInputDetailRow["IBT_LINE_NO"] = ibtLineNo;
					// The balance in user units: ordered 10 with 4 already shipped gives USER_QTY
					// 6.
					newInputDetailRow["USER_QTY"] = orderQty - shippedQty;
					newInputDetailRow["STOCK_QTY"] = newInputDetailRow["USER_QTY"];

					// If the order line is a "standard" line, convert the Sales Qty into Stock Qty.
					if (!detailRow.IsNull("PART_ID")) 
					{
						string stockUM = detailRow.ToString("VMFG:PART:STOCK_UM");
						string ibtUM = detailRow.ToString("IBT_UM");
						// An empty IBT unit is taken as the stock unit, so no conversion runs and
						// STOCK_QTY equals USER_QTY.
						if (ibtUM.Length == 0) ibtUM = stockUM;

						if (!ibtUM.Equals(stockUM))
						{
							decimal stockQty = 0.0M;
							Bridevel.Vmfg.Shared.UnitofMeasureConversion uomConversionObject = new Bridevel.Vmfg.Shared.UnitofMeasureConversion(this.DatabaseInstanceName);
							uomConversionObject.Prepare();
							DataRow convertInputRow = uomConversionObject.NewInputRow(1);
							convertInputRow["PART_ID"] = detailRow.ToString("PART_ID");
							convertInputRow["FROM_UM"] = ibtUM;
							convertInputRow["TO_UM"]  = stockUM;
							convertInputRow["FROM_QTY"]  = newInputDetailRow["USER_QTY"];
							uomConversionObject.Execute();
							stockQty = ((DataRow)uomConversionObject.Tables["CONVERT_UM_RESULT"].Rows[0]).ToDecimal("TO_QTY");
							newInputDetailRow["STOCK_QTY"] = stockQty;
						}
					}
					inputDetailTable.Rows.Add(newInputDetailRow);
				}
				
			}
		}

		private void PopulateDSLLinks(DataRow inputRow)
		{
			
			this.dtSupplyLinks = new DataTable();
		}

		/// <summary>
		/// Asks GetSupplyLinks for the supply links of one shipment line, passing its STOCK_QTY as
		/// the transaction quantity and the IBT ID and line as the demand. The entry number is the
		/// line number, which is what DoDemandSupplyLink filters the result on.
		/// </summary>
		private DataTable GetSupplyLinks(DataRow inputRow, string demandType)
		{
			Bridevel.Vmfg.Shared.GetSupplyLinks getSupplyLinksObject = new Bridevel.Vmfg.Shared.GetSupplyLinks(this.DatabaseInstanceName);
			getSupplyLinksObject.Prepare();
			DataRow getSuppLinksInRow = getSupplyLinksObject.NewInputRow(inputRow.ToInt32("IBT_LINE_NO"));
			getSuppLinksInRow["IS_RETURN"] = false;
			getSuppLinksInRow["TRANSACTION_QTY"] = inputRow["STOCK_QTY"];
			getSuppLinksInRow["DEMAND_TYPE"] = demandType;
			getSuppLinksInRow["DEMAND_BASE_ID"] = inputRow["IBT_ID"];
			getSuppLinksInRow["DEMAND_SEQ_NO"] = inputRow["IBT_LINE_NO"];
			getSupplyLinksObject.Execute();
			return (DataTable)getSupplyLinksObject.Tables["SUPPLY_LINKS_RESULT"];
		}

		/// <summary>
		/// Writes one IBT_SHIPPER row for the header and then, for each line with positive
		/// USER_QTY, the inventory and trace postings followed by one IBT_SHIPPER_LINE row. Empty
		/// SHIP_VIA and SITE_ID fall back to the IBT's values, and an empty USER_ID falls back to
		/// the instance user.
		/// </summary>
		private void SaveShipment(DataRow headerRow)
		{
			Query q = NewQuery();

			// A null CLOSE_SHORT counts as false.
			bool closeShort = false;
			if (!headerRow.IsNull("CLOSE_SHORT"))
			{
				if (headerRow.ToBoolean("CLOSE_SHORT").Equals(true)) closeShort = true;
			}

			string ID = headerRow.ToString("IBT_ID");
			string ibtFilter = "ID = '" + ID.Replace("'", "''") + "'";
			
			DataRow ibtRow = (DataRow)this.ibtDataSet.Tables["IBT"].Select(ibtFilter)[0];
			DataRow ibtLineRow;

			string packlistID = headerRow.ToString("PACKLIST_ID");
			string headShipVia = headerRow.ToString("SHIP_VIA");
			if (headShipVia.Length == 0) headShipVia = ibtRow.ToString("SHIP_VIA");

			this.userID = headerRow.ToString("USER_ID");
			if (this.userID.Length == 0) this.userID = instance.UserID;
						
			string siteID = headerRow.ToString("SITE_ID");
			if (siteID.Length == 0)
				siteID = ibtRow.ToString("SITE_ID");

			decimal shippedQty = 0.0M;
            
			// Sets the shared transaction date only when the header gives one; see the field for
			// the carry-over.
			if (!headerRow.IsNull("TRANSACTION_DATE")) this.transactionDate = headerRow.ToDateTime("TRANSACTION_DATE");


            #region LongDescription
			// Long Description is type Object.  This can be cast to a String(varChar),
			// but needs to be converted to a Byte(LongVarBinary) for saving.
			if (instance.IsSqlServerConnection
				&& (headerRow["LONG_DESCRIPTION"].GetType() == typeof(string) || headerRow.IsNull("LONG_DESCRIPTION")))
			{
				// On SQL Server a string, or null, is stored as UTF-16 bytes, so null becomes a
				// zero-length byte array.
				headerRow["LONG_DESCRIPTION"] = Encoding.Unicode.GetBytes(headerRow["LONG_DESCRIPTION"].ToString());
			}
			else if (instance.IsOracleConnection)
			{
				// On Oracle, bytes are decoded back to a UTF-16 string and null becomes an empty
				// string; with other connections the value is left unchanged.
				if (headerRow["LONG_DESCRIPTION"].GetType() == typeof(byte[]))
				{
					headerRow["LONG_DESCRIPTION"] = Encoding.Unicode.GetString((byte[])headerRow["LONG_DESCRIPTION"]);
				}
				else if(headerRow.IsNull("LONG_DESCRIPTION"))
					headerRow["LONG_DESCRIPTION"] = headerRow["LONG_DESCRIPTION"].ToString();
			}
			#endregion LongDescription


			#region PackList ID
			// With no packlist ID given, numbers are drawn from the site's GENERAL numbering for
			// IBT_SHIPPER.SHIPPER_ID, and each draw advances the sequence. A number that already
			// exists in IBT_SHIPPER is skipped and the next one drawn. A caller-supplied ID gets
			// no such existence check.
			if (packlistID.Length == 0)
			{
				string autoNumSuffix;
				string autoNumPrefix;
				int autoNumSeed;
				bool autoNumIncludeYear;
				short autoNumSeqLen;

				// loop until we find a unique packlistID #
				bool isFound = true;
				while (isFound)
				{
					packlistID = Dbms.GetNextNumberAndAdvance(this.databaseInstanceName, "VMFG", "IBT_SHIPPER",
						"SHIPPER_ID", "GENERAL", siteID,							 
						out autoNumSuffix, out autoNumPrefix, out autoNumSeed, out autoNumIncludeYear, out autoNumSeqLen);
					
					Query query = NewQuery();
					query.Prepare("select SHIPPER_ID from VMFG.IBT_SHIPPER where SHIPPER_ID = ? ");
					query.Parameters[0] = packlistID;
					query.Execute();
					isFound = query.Read();
					query.Dispose();
				}

				
				// Written back so that the caller's row shows the packlist ID that was generated.
				headerRow["PACKLIST_ID"] = packlistID;
			}
			#endregion

			updaterShipper.Parameters[0] = ID;
			updaterShipper.Parameters[1] = packlistID;
			updaterShipper.Parameters[2] = transactionDate;
			// MARKED_FOR_PURGE starts as "N", and both received quantities start at zero.
			updaterShipper.Parameters[3] = "N";
			updaterShipper.Parameters[4] = headerRow["ASN_ID"];
			updaterShipper.Parameters[5] = headerRow["BOL_ID"];
			updaterShipper.Parameters[6] = headerRow["CUSTOMS_DOC_ID"];
			updaterShipper.Parameters[7] = siteID;
			updaterShipper.Parameters[8] = headerRow["ESL_FILENAME"];
			updaterShipper.Parameters[9] = headerRow["ESL_REPORT_NO"];
			updaterShipper.Parameters[10] = headerRow["FREE_ON_BOARD"];
			updaterShipper.Parameters[11] = headerRow["INTER_CONSIGNEE"]; 
			updaterShipper.Parameters[12] = headerRow["LONG_DESCRIPTION"];
			updaterShipper.Parameters[13] = headerRow["POOL_CODE"];
			updaterShipper.Parameters[14] = headerRow["SALES_TAX_GROUP_ID"];
			updaterShipper.Parameters[15] = headerRow["SHIP_REASON_CD"];
			updaterShipper.Parameters[16] = headShipVia;
			updaterShipper.Parameters[17] = headerRow["TARE_WEIGHT"];
			updaterShipper.Parameters[18] = headerRow["TOTAL_GROSS_WEIGHT"];
			updaterShipper.Parameters[19] = headerRow["TOTAL_NET_WEIGHT"];
			updaterShipper.Parameters[20] = this.userID;
			updaterShipper.Parameters[21] = headerRow["VEHICLE_NUMBER"];
			updaterShipper.Parameters[22] = headerRow["WEIGH_BILL_NUMBER"];
			updaterShipper.Parameters[23] = 0.0M;
			updaterShipper.Parameters[24] = 0.0M;
			updaterShipper.Execute();

			//save ibt shipper lines
			this.packlistLineNo = 0;
			string lineNo = "0";

			foreach (DataRow sl in headerRow.GetChildRows("IBT_SHIPMENT_LINE"))
			{
				// Lines with zero or negative quantity get no shipper line.
				if (sl.ToDecimal("USER_QTY") <= 0) continue;

				this.packlistLineNo++;

				lineNo = sl.ToString("IBT_LINE_NO");
				shippedQty = sl.ToDecimal("USER_QTY");

				string qryString = "IBT_ID = '" + ID.Replace("'", "''") + "' and LINE_NO = " + lineNo;
				// Validate or Populate has already matched each caller line to an IBT line, so
				// this Select finds a row.
				ibtLineRow = (DataRow)this.ibtDataSet.Tables["IBT_LINE"].Select(qryString)[0];


				// Convert the USER_QTY (In User UM) to STOCK_QTY (In Stock UM)
				if (!ibtLineRow.IsNull("PART_ID")) 
				{
					// Lines with a part get STOCK_QTY recomputed from USER_QTY here; lines without
					// a part keep the value set by Validate or Populate.
					string stockUM = ibtLineRow.ToString("VMFG:PART:STOCK_UM");
					string ibtUM = ibtLineRow.ToString("IBT_UM");
					if (ibtUM.Length == 0) ibtUM = stockUM;

					if (!ibtUM.Equals(stockUM))
					{
						decimal stockQty = 0.0M;
						Bridevel.Vmfg.Shared.UnitofMeasureConversion uomConversionObject = new Bridevel.Vmfg.Shared.UnitofMeasureConversion(this.DatabaseInstanceName);
						uomConversionObject.Prepare();
						DataRow convertInputRow = uomConversionObject.NewInputRow(1);
						convertInputRow["PART_ID"] = ibtLineRow.ToString("VMFG:PART:ID");
						convertInputRow["FROM_UM"] = ibtUM;
						convertInputRow["TO_UM"]  = stockUM;
						convertInputRow["FROM_QTY"]  = shippedQty;
						uomConversionObject.Execute();
						stockQty = ((DataRow)uomConversionObject.Tables["CONVERT_UM_RESULT"].Rows[0]).ToDecimal("TO_QTY");
						sl["STOCK_QTY"] = stockQty;
					}
					else
					{
						sl["STOCK_QTY"] = shippedQty;
					}
				}

				
				// Must come before SaveShipmentLine, which writes the inbound and outbound
				// transaction IDs that this call creates.
				SaveShipmentLineTrans(sl, ibtLineRow, closeShort);

				SaveShipmentLine(sl, ibtLineRow, packlistID, packlistLineNo);

			}				
		}

		/// <summary>
		/// Inserts one IBT_SHIPPER_LINE row, applying the same LONG_DESCRIPTION conversion as the
		/// header and linking the line to the transaction pair of the latest SaveShipmentLineTrans
		/// call.
		/// </summary>
		private void SaveShipmentLine(DataRow shipperLineRow, DataRow ibtLineRow, string packlistID, int lineNo)
		{
			if (instance.IsSqlServerConnection
				&& (shipperLineRow["LONG_DESCRIPTION"].GetType() == typeof(string) || shipperLineRow.IsNull("LONG_DESCRIPTION")))
			{
				shipperLineRow["LONG_DESCRIPTION"] = Encoding.Unicode.GetBytes(shipperLineRow["LONG_DESCRIPTION"].ToString());
			}
			else if (instance.IsOracleConnection)
			{
				if (shipperLineRow["LONG_DESCRIPTION"].GetType() == typeof(byte[]))
				{
					shipperLineRow["LONG_DESCRIPTION"] = Encoding.Unicode.GetString((byte[])shipperLineRow["LONG_DESCRIPTION"]);
				}
				else if(shipperLineRow.IsNull("LONG_DESCRIPTION"))
					shipperLineRow["LONG_DESCRIPTION"] = shipperLineRow["LONG_DESCRIPTION"].ToString();
			}

			decimal actFreight = shipperLineRow.ToDecimal("ACT_FREIGHT");

			updaterShipperLine.Parameters[0] = actFreight;
			updaterShipperLine.Parameters[1] = shipperLineRow["CARTON_COUNT"];
			// DIMENSIONS_UM is always written as a database null.
			updaterShipperLine.Parameters[2] = System.Convert.DBNull;
			updaterShipperLine.Parameters[3] = ibtLineRow["IBT_ID"];
			updaterShipperLine.Parameters[4] = ibtLineRow["LINE_NO"];
			updaterShipperLine.Parameters[5] = this.inTransID;
			updaterShipperLine.Parameters[6] = shipperLineRow["ITA_SPECIAL_CHARGE"];
			// The packlist line number from SaveShipment, not the IBT line number, which goes in
			// parameter 4.
			updaterShipperLine.Parameters[7] = lineNo;
			updaterShipperLine.Parameters[8] = shipperLineRow["LONG_DESCRIPTION"];
			updaterShipperLine.Parameters[9] = shipperLineRow["MISC_REFERENCE"];
			updaterShipperLine.Parameters[10] = shipperLineRow["NET_SHIP_WEIGHT"];
			updaterShipperLine.Parameters[11] = shipperLineRow["NMFC_CODE_ID"];
			updaterShipperLine.Parameters[12] = this.outTransID;
			updaterShipperLine.Parameters[13] = shipperLineRow["PACKAGE_TYPE"];
			updaterShipperLine.Parameters[14] = shipperLineRow["PALLET_COUNT"];
			updaterShipperLine.Parameters[15] = shipperLineRow["SERVICE_CHARGE_ID"];
			updaterShipperLine.Parameters[16] = shipperLineRow["STOCK_QTY"];
			updaterShipperLine.Parameters[17] = packlistID;
			updaterShipperLine.Parameters[18] = shipperLineRow["SHIPPING_UM"];
			updaterShipperLine.Parameters[19] = shipperLineRow["SHIPPING_WEIGHT"];
			updaterShipperLine.Parameters[20] = shipperLineRow["SHIP_DIMENSIONS"];
			updaterShipperLine.Parameters[21] = shipperLineRow["TARE_WEIGHT"];
			updaterShipperLine.Parameters[22] = shipperLineRow["UNIT_PRICE"];
			updaterShipperLine.Parameters[23] = shipperLineRow["USER_QTY"];
			updaterShipperLine.Parameters[24] = shipperLineRow["VAT_CODE"];
			updaterShipperLine.Parameters[25] = shipperLineRow["WEIGHT_UM"];
			updaterShipperLine.Execute();
		}

		/// <summary>
		/// Posts one shipment line in a fixed order: the outbound transaction and its trace rows,
		/// the inbound transaction and its trace rows, the cross-link of the pair, the supply-link
		/// distribution rows, the IBT status and shipped date, and finally the IBT line's shipped
		/// quantities.
		/// </summary>
		private void SaveShipmentLineTrans(DataRow shipperLineRow, DataRow ibtLineRow, bool closeShort)
		{
			decimal userShipQty = shipperLineRow.ToDecimal("USER_QTY");

            // Lines with zero or negative quantity post no stock, trace or IBT update. SaveShipment
            // inserts no shipper line for them.
            if (userShipQty <= 0) return;

			decimal stockShipQty = shipperLineRow.ToDecimal("STOCK_QTY");

			string ibtID = shipperLineRow.ToString("IBT_ID");
			string ibtLineNo = shipperLineRow.ToString("IBT_LINE_NO");
 
			// "O" posts at the line's source location with the from-warehouse site; see
			// DoInventory.
			DoInventory(shipperLineRow, ibtLineRow, "O");

			// Returns 0 when the line has no part or no trace profile applies; entries are
			// numbered from 1, so the Select below then picks no rows.
			int entryNo = this.PrepareTrace(stockShipQty, ibtLineRow, "A" , "O");
			
			foreach (DataRow outTraceRow in this.trace.Tables["_TRACE_DETAIL"].Select("ENTRY_NO = " + entryNo.ToString()))
			{
				outTraceRow["INV_TRANSACTION_ID"] = this.outTransID;
				this.LinkTrace(outTraceRow, "O");
			}
			
			// The outbound trace rows must be linked before this point, because the next
			// PrepareTrace call clears the trace data set.
			DoInventory(shipperLineRow, ibtLineRow, "I");

			// The same quantity and trace IDs are prepared again, this time for the inbound
			// transaction.
			entryNo = this.PrepareTrace(stockShipQty, ibtLineRow, "A", "I");

			foreach (DataRow inTraceRow in this.trace.Tables["_TRACE_DETAIL"].Select("ENTRY_NO = " + entryNo.ToString()))
			{
				inTraceRow["INV_TRANSACTION_ID"] = this.inTransID;
				this.LinkTrace(inTraceRow, "I");
			}

			// Runs only after both DoInventory calls, since it needs both IDs.
			LinkInventory();

			DoDemandSupplyLink(shipperLineRow, ibtLineRow);

			DataRow ibtShipperLineRow = (DataRow)shipperLineRow.GetParentRow("IBT_SHIPMENT_LINE");

			// The shipped date is the same transaction date used for the shipper and inventory.
			updaterIbt.Parameters[0] = this.transactionDate;
			// Marks the whole IBT as shipped with status 'S' after each posted line.
			updaterIbt.Parameters[1] = ibtID;
			updaterIbt.Execute();

			// New totals are the loaded values plus this shipment: stock 24 plus 12 gives
			// SHIPPED_QTY 36, and user 2 plus 1 gives USER_SHIPPED_QTY 3.
			decimal prevUserShippedQty = ibtLineRow.ToDecimal("USER_SHIPPED_QTY");
			decimal prevSalesShippedQty = ibtLineRow.ToDecimal("SHIPPED_QTY");

			updaterIbtLine.Parameters[0] = prevSalesShippedQty + stockShipQty; 
			updaterIbtLine.Parameters[1] = prevUserShippedQty + userShipQty; 
			updaterIbtLine.Parameters[2] = ibtID;
			updaterIbtLine.Parameters[3] = ibtLineNo;
			updaterIbtLine.Execute();

		}

		/// <summary>
		/// Fetches the warehouse ("WH") supply links for the line and inserts one INV_TRANS_DIST
		/// row for each qualifying link, tying the current inbound and outbound pair to that link's
		/// DSL_ID.
		/// </summary>
		private void DoDemandSupplyLink(DataRow shipperLineRow, DataRow ibtLineRow)
		{
			this.dtSupplyLinks = GetSupplyLinks(shipperLineRow, "WH");
			int lineNo = ibtLineRow.ToInt32("LINE_NO");

			// One INV_TRANS_DIST row is inserted for each supply link with positive received and
			// assigned quantities. It records the quantity assigned to that link and the link's ID.
			foreach (DataRow supplyLinkRow in dtSupplyLinks.Select("ENTRY_NO = " + lineNo.ToString() + " and LINK_RECEIVED_QTY > 0 and ASSIGN_QTY > 0"))
			{
				// A separate updater is prepared and disposed for each distribution row.
				Bridevel.Data.Updater updaterDist = NewUpdater("INV_TRANS_DIST");
				updaterDist.Prepare("insert into  INV_TRANS_DIST "
					+ "(IN_TRANS_ID, OUT_TRANS_ID, DIST_QTY, DEMAND_SUPPLY_ID)");
				updaterDist.Parameters[0] = this.inTransID;
				updaterDist.Parameters[1] = this.outTransID;
				updaterDist.Parameters[2] = supplyLinkRow["ASSIGN_QTY"];
				updaterDist.Parameters[3] = supplyLinkRow["DSL_ID"];
				updaterDist.Execute();
				updaterDist.Dispose();
			}
		}

		/// <summary>
		/// Inserts one INVENTORY_TRANS row of class "A" for the line, outbound ("O") or inbound
		/// ("I"), and records its ID in outTransID or inTransID and in transactionIDs.
		/// </summary>
		private void DoInventory(DataRow shipperLineRow, DataRow ibtLineRow, string transType)
		{
			int transID = 0;
			string transLocID = string.Empty;

			// Reaches the IBT header through the "IBT_LINE" relation to get the warehouse and both
			// sites.
			DataRow ibtRow = (DataRow)ibtLineRow.GetParentRow("IBT_LINE");
			// Both directions use the from-warehouse; only the site and the location differ.
			string wh = ibtRow.ToString("FROM_WHSE_ID");
			string fromSiteID = ibtRow.ToString("FROM_WAREHOUSE:SITE_ID");
			string toSiteID = ibtRow.ToString("TO_WAREHOUSE:SITE_ID");
			string siteID = "";
			// An inbound row takes the to-warehouse site, and an outbound row the from-warehouse
			// site.
			if (transType == "I")
				siteID = toSiteID;
			else
				siteID = fromSiteID;

			// The transit location comes from the shipment line, or from the IBT line when the
			// shipment line leaves it empty; inbound rows use it.
			string transLoc = shipperLineRow.ToString("TRANSIT_LOC_ID");
			if (transLoc.Length == 0) transLoc = ibtLineRow.ToString("TRANSIT_LOC_ID");

			// The source location comes from the shipment line, or from the part-site primary
			// location; outbound rows use it.
			string loc = shipperLineRow.ToString("LOCATION_ID");
			if (loc.Length == 0) loc = ibtLineRow.ToString("VMFG:PART_SITE:PRIMARY_LOC_ID");

			if (transType == "I")
			{
				this.inTransID = 0;
				this.inTransID = this.GetNextTransID();
				transID = this.inTransID;
				transLocID = transLoc;

			}
			else
			{
				this.outTransID = 0;
				this.outTransID = this.GetNextTransID();
				transID = this.outTransID;
				transLocID = loc;

			}

			string dbInstance = this.instance.InstanceName;

			// Used only to run the prepared insert through ExecuteInventory.
			InventoryTransactionDataTransaction invTrans = new InventoryTransactionDataTransaction();

			updaterInvTrans1.Parameters[0] = transID;
			updaterInvTrans1.Parameters[1] = ibtLineRow["IBT_ID"];
			updaterInvTrans1.Parameters[2] = ibtLineRow["LINE_NO"];
			updaterInvTrans1.Parameters[3] = ibtLineRow["PART_ID"];
			updaterInvTrans1.Parameters[4] = transType;
			// The cost columns are written as zero, and POSTING_CANDIDATE as "Y".
			updaterInvTrans1.Parameters[5] = "A";
			updaterInvTrans1.Parameters[6] = shipperLineRow["STOCK_QTY"];
			updaterInvTrans1.Parameters[7] = this.transactionDate;
			updaterInvTrans1.Parameters[8] = wh;
			updaterInvTrans1.Parameters[9] = transLocID;
			updaterInvTrans1.Parameters[10] = this.userID;
			updaterInvTrans1.Parameters[11] = "Y";
			updaterInvTrans1.Parameters[12] = 0.0M;
			updaterInvTrans1.Parameters[13] = 0.0M;
			updaterInvTrans1.Parameters[14] = 0.0M;
			updaterInvTrans1.Parameters[15] = 0.0M;
			updaterInvTrans1.Parameters[16] = siteID;

            // Each time ExecuteInventory returns false, the ID is raised by one and the insert is
            // retried, so an ID of 500 becomes 501; the loop has no retry limit and ends only on
            // success.
            while (true)
            {
                bool isOK = invTrans.ExecuteInventory(updaterInvTrans1, dbInstance);
                if (isOK)
                {
                    if (transType == "I")
                        inTransID = transID;
                    else
                        outTransID = transID;

                    // The same ID is added only once, so costing runs once per transaction.
                    if (!this.transactionIDs.Contains(transID))
                        this.transactionIDs.Add(transID);
                    return;
                }
                else
                {
                    transID++;
                    this.updaterInvTrans1.Parameters[0] = transID;
                }
            }

		}

		/// <summary>
		/// Points each transaction of the pair at the other through TRANSFER_TRANS_ID: with out 501
		/// and in 502, row 501 gets 502 and row 502 gets 501.
		/// </summary>
		private void LinkInventory()
		{
			Bridevel.Data.Updater outTransUpdater = NewUpdater("INVENTORY_TRANS");
			outTransUpdater.Prepare("update INVENTORY_TRANS set TRANSFER_TRANS_ID = ? where TRANSACTION_ID = ?");
			outTransUpdater.Parameters[0] = this.inTransID;
			outTransUpdater.Parameters[1] = this.outTransID;
			outTransUpdater.Execute();
			outTransUpdater.Dispose();

			Bridevel.Data.Updater inTransUpdater = NewUpdater("INVENTORY_TRANS");
			inTransUpdater.Prepare("update INVENTORY_TRANS set TRANSFER_TRANS_ID = ? where TRANSACTION_ID = ?");
			inTransUpdater.Parameters[0] = this.outTransID;
			inTransUpdater.Parameters[1] = this.inTransID;
			inTransUpdater.Execute();
			inTransUpdater.Dispose();

		}
		
		/// <summary>
		/// Inserts one TRACE_INV_TRANS row for a trace detail row, taking the part from its parent
		/// row reached through the "_TRACE_DETAIL" relation. A row with no parent is skipped.
		/// </summary>
		private void LinkTrace(DataRow traceRow, string direction)
		{
			DataRow detailRow = (DataRow)traceRow.GetParentRow("_TRACE_DETAIL");
			if (detailRow == null)
			{
				return;
			}
			string partID = detailRow.ToString("PART_ID");
			decimal qty = traceRow.ToDecimal("QTY");
			// Outbound quantities are stored negative, so 5 becomes -5; inbound quantities stay
			// positive.
			if (direction == "O") qty = qty * -1.0M;
			string traceID = traceRow.ToString("TRACE_ID");
			int invTransID = traceRow.ToInt32("INV_TRANSACTION_ID");
			
			Bridevel.Data.Updater updaterTraceInvTrans = NewUpdater("TRACE_INV_TRANS");
			updaterTraceInvTrans.Prepare("insert into  TRACE_INV_TRANS "
				+ "(PART_ID, TRACE_ID, TRANSACTION_ID, QTY)");
			updaterTraceInvTrans.Parameters[0] = partID;
			updaterTraceInvTrans.Parameters[1] = traceID;
			updaterTraceInvTrans.Parameters[2] = invTransID;
			updaterTraceInvTrans.Parameters[3] = qty;
			updaterTraceInvTrans.Execute();
			updaterTraceInvTrans.Dispose();
			
		}

		/// <summary>
		/// Gives only a starting ID; DoInventory moves past any ID whose insert fails.
		/// </summary>
		private int GetNextTransID()
        {
            Utility sqlUtility = new Utility(this.databaseInstanceName);
            return sqlUtility.NextTransID("INVENTORY_TRANS");
        }

        /// <summary>
        /// Builds trace entries for one line from the caller's TRACE rows. It returns 0 when the
        /// line has no part or no matching trace profile, and otherwise clears the trace data,
        /// creates entry 1 and spreads the ship qty over the trace rows in order.
        /// </summary>
        private int PrepareTrace(decimal shipQty, DataRow ibtLineRow, string transClass, string transType)
		{
			int entryNo = 0;
			string partID = ibtLineRow.ToString("PART_ID");

			// Lines without a part are never traced.
			if (partID.Length == 0) return entryNo;

			decimal transQty = shipQty;

			string filter = "";
			string applyToFilter = " and";

			string fieldFilter = "";

			// Class "A", the only one used here, accepts a profile that applies to either issue or
			// receipt.
			if (transClass.Equals("R"))
			{
				applyToFilter = applyToFilter + " APPLY_TO_REC = 'Y' ";
			}
			else if (transClass.Equals("I"))
			{
				applyToFilter = applyToFilter + " APPLY_TO_ISSUE = 'Y' ";
			}
			else if (transClass.Equals("A"))
			{
				applyToFilter = applyToFilter + " (APPLY_TO_ISSUE = 'Y' OR APPLY_TO_REC = 'Y') ";
			}

			filter = "select PART_ID,NUMBERING_ID,APPLY_TO_REC,APPLY_TO_ISSUE,APPLY_TO_ADJ, " 
				+    " APPLY_TO_LABOR," 
				+		"APROPERTY_1_REQD,APROPERTY_2_REQD,APROPERTY_3_REQD,APROPERTY_4_REQD, " 
				+		"APROPERTY_5_REQD,NPROPERTY_1_REQD,NPROPERTY_2_REQD,NPROPERTY_3_REQD,NPROPERTY_4_REQD, " 
				+		"NPROPERTY_5_REQD,MAX_LOT_QTY " 
				+	" from VMFG.TRACE_PROFILE " 
				+	" where PART_ID = ?";

			filter = filter + applyToFilter;

			// Prepared again on each call because the statement text depends on the class.
			traceProfileQuery.Prepare(filter);

			traceProfileQuery.Parameters[0] = partID;
			
			traceProfileQuery.Execute();

			// Without a matching profile the part is not traced and no caller trace rows are
			// required.
			if (!traceProfileQuery.Read())
			{
				traceProfileQuery.CloseReader();
				return entryNo;
			}
			traceProfileQuery.CloseReader();

			string ibtID = ibtLineRow.ToString("IBT_ID");
			string lineNo = ibtLineRow.ToString("LINE_NO");
		
			// The IBT ID is quoted, with single quotes doubled; the line number goes in unquoted.
			fieldFilter = " IBT_ID = '" + ibtID.Replace("'", "''") + "'";
			fieldFilter = fieldFilter + " and IBT_LINE_NO = " + lineNo;

            System.Data.DataRow[] foundTraceRows;
            System.Data.DataRow[] sourceTraceRows = this.traceTable.Select(fieldFilter);
            foundTraceRows = sourceTraceRows;

			// A traced part must have at least one caller trace row for the line, or
			// "IbtTraceReqd" is raised with the ID, line and part.
			if (foundTraceRows.Length == 0) 
			{
				throw new UserException(this, "IbtTraceReqd", 
					new object[] {ibtID, lineNo, partID});
			}

			// Clearing here removes the entries of the previous call, which is why callers link
			// one set of rows before asking for the next.
			this.trace.DataSet.Clear();

			entryNo = 0;
			string selectTraceID = "";

			for (int foundIndex = 0; foundIndex < foundTraceRows.Length; foundIndex++)
			{
				DataRow sourceTraceRow = (DataRow)foundTraceRows[foundIndex];

				// Only one input entry is made, so a traced line always returns entry 1.
				if (foundIndex == 0)
				{
					DataRow inputRow = trace.NewInputRow(++entryNo);
					inputRow["PART_ID"] = partID;
					inputRow["TRANSACTION_CLASS"] = transClass;
					inputRow["TRANSACTION_TYPE"] = transType;
					inputRow["TRANSACTION_QTY"] = shipQty;
					inputRow["DOCUMENT_TYPE"] = "IBT";
				}

				// Trace rows left over once the quantity is covered are ignored: shipping 5 from
				// rows of 6 and 2 uses 5 from the first and skips the second.
				if (transQty <= 0)
				{
					break;
				}

				selectTraceID = sourceTraceRow.ToString("TRACE_ID");
				
				// Checks that the trace ID exists for this part in VMFG.TRACE; one query is
				// prepared per trace row.
				Query siteIDQuery = NewQuery();
				siteIDQuery.Prepare("select ID, SITE_ID from VMFG.TRACE where PART_ID = ? and ID = ?");
				siteIDQuery.Parameters[0] = partID;
				siteIDQuery.Parameters[1] = selectTraceID;
				
				siteIDQuery.Execute();

				bool isFound = false;
				while(siteIDQuery.Read())
				{
					isFound = true;
				}
				siteIDQuery.CloseReader();

				// An unknown trace ID raises "IbtShipTraceIDNotFound" with that ID.
				if (!isFound)
					throw new UserException(this, "IbtShipTraceIDNotFound", 
						new object[] {selectTraceID});

				DataRow traceRow = trace.NewDetailRow(entryNo, selectTraceID);
				traceRow["BASE_DOCUMENT_ID"] = ibtID;
				traceRow["BASE_DOCUMENT_LINE_NO"] = lineNo;

				// Each row takes at most what is still unallocated: shipping 10 from rows of 6 and
				// 7 gives 6 and then 4.
				decimal qty = sourceTraceRow.ToDecimal("QTY");
				if (qty > transQty)
					qty = transQty;

				// If the trace rows add up to less than the ship qty, the remainder stays
				// unallocated and no error is raised here.
				transQty = transQty - qty;

				traceRow["QTY"] = qty;

			}

			// 0 when no trace entry was built, otherwise 1; SaveShipmentLineTrans selects
			// _TRACE_DETAIL rows by this number.
			return entryNo;
		}

	}
}
