/*
 * Finds the demand links recorded against one supply record and spreads that record's transaction
 * quantity across them. For a DEMAND_LINKS input row, GetDemandLinks builds one SQL filter from
 * the supply keys and runs six queries. Each query joins VMFG.DEMAND_SUPPLY_LINK to one kind of
 * demand record (RQ, OP, CO, CD, WH or I), and each link found becomes a DEMAND_LINKS_RESULT row
 * tagged with the input's ENTRY_NO. The result rows are then walked twice in required-date order:
 * the first pass fills QTY_TO_BE_ALLOCATED and the second fills QTY_TO_BE_ISSUED on RQ links. Each
 * pass starts again from the full absolute transaction quantity.
 */
using System;
using System.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Data service whose input table is DEMAND_LINKS and whose output is its child table
	/// DEMAND_LINKS_RESULT. The work is done row by row from OnExecuteRow rather than in the before
	/// or after hooks.
	/// </summary>
	public class GetDemandLinksDataService : DataService
	{
		private Utility utility = new Utility();

		/// <summary>
		/// Declares the service schema. The parent table DEMAND_LINKS is keyed by ENTRY_NO and
		/// carries the supply identity plus a signed TRANSACTION_QTY. GetDemandLinks reads these
		/// columns by name, so renaming one here means changing the matching reads there.
		/// </summary>
		public GetDemandLinksDataService()
		{
			TableDefinition supplyTableDef = DeclareService("SHARED", "DEMAND_LINKS", "ENTRY_NO");
			supplyTableDef.AddColumn("ENTRY_NO", typeof(Int32));
			supplyTableDef.AddColumn("SUPPLY_TYPE", typeof(String));
			supplyTableDef.AddColumn("SUPPLY_BASE_ID", typeof(String));
			supplyTableDef.AddColumn("SUPPLY_LOT_ID", typeof(String));
			supplyTableDef.AddColumn("SUPPLY_SPLIT_ID", typeof(String));
			supplyTableDef.AddColumn("SUPPLY_SUB_ID", typeof(String));
			supplyTableDef.AddColumn("SUPPLY_SEQ_NO", typeof(Int32));
			supplyTableDef.AddColumn("SUPPLY_NO", typeof(Int32));
			supplyTableDef.AddColumn("TRANSACTION_QTY", typeof(Decimal));
			
			// Child rows are keyed by ENTRY_NO and DSL_ID, so one input entry can own many links,
			// one per demand-supply link id. Most columns are copied from the query results.
			// QTY_TO_BE_ALLOCATED and QTY_TO_BE_ISSUED are computed afterwards by the two
			// allocation passes.
			TableDefinition demandLinksResultTableDef = supplyTableDef.AddChildTable("DEMAND_LINKS_RESULT", "ENTRY_NO", "DSL_ID");
			demandLinksResultTableDef.AddColumn("ENTRY_NO", typeof(Int32));
			demandLinksResultTableDef.AddColumn("DSL_ID", typeof(Int32));
			demandLinksResultTableDef.AddColumn("SUPPLY_TYPE", typeof(String));
			demandLinksResultTableDef.AddColumn("SUPPLY_BASE_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("SUPPLY_LOT_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("SUPPLY_SPLIT_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("SUPPLY_SUB_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("SUPPLY_SEQ_NO", typeof(Int32));
			demandLinksResultTableDef.AddColumn("SUPPLY_NO", typeof(Int32));
			demandLinksResultTableDef.AddColumn("DEMAND_TYPE", typeof(String));
			demandLinksResultTableDef.AddColumn("DEMAND_BASE_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("DEMAND_PART_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("DEMAND_LOT_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("DEMAND_SPLIT_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("DEMAND_SUB_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("DEMAND_SEQ_NO", typeof(Int32));
			demandLinksResultTableDef.AddColumn("DEMAND_NO", typeof(Int32));
			demandLinksResultTableDef.AddColumn("PART_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("WAREHOUSE_ID", typeof(String));
			demandLinksResultTableDef.AddColumn("ALLOCATED_QTY", typeof(Decimal));
			demandLinksResultTableDef.AddColumn("RECEIVED_QTY", typeof(Decimal));
			demandLinksResultTableDef.AddColumn("ISSUED_QTY", typeof(Decimal));
			demandLinksResultTableDef.AddColumn("DEMAND_ORDER_REQD_QTY", typeof(Decimal));
			demandLinksResultTableDef.AddColumn("DEMAND_ORDER_ISSUED_QTY", typeof(Decimal));
			demandLinksResultTableDef.AddColumn("DEMAND_ORDER_ALLOCATED_QTY", typeof(Decimal));
			demandLinksResultTableDef.AddColumn("DEMAND_ORDER_FULFILLED_QTY", typeof(Decimal));
			demandLinksResultTableDef.AddColumn("QTY_TO_BE_ALLOCATED", typeof(Decimal));
			demandLinksResultTableDef.AddColumn("QTY_TO_BE_ISSUED", typeof(Decimal));
			demandLinksResultTableDef.AddColumn("DEMAND_REQUIRED_DATE", typeof(System.DateTime));
		}

		/// <summary>
		/// Adds nothing beyond the base behaviour. It is kept as an override point that runs before
		/// any rows are handled.
		/// </summary>
		protected override void OnBeforeExecute(Bridevel.Data.DataSet dataSet) {
			base.OnBeforeExecute(dataSet);
		}

		/// <summary>
		/// The base handling runs first. After that, only rows of the DEMAND_LINKS table are
		/// expanded into demand links; rows of other tables, including DEMAND_LINKS_RESULT, pass
		/// through untouched.
		/// </summary>
		protected override void OnExecuteRow(string tableName, Bridevel.Data.DataRow dataRow) {
			base.OnExecuteRow(tableName, dataRow);
			
			if (tableName == "DEMAND_LINKS")
			{
				GetDemandLinks(dataRow);
			}
		}

		/// <summary>
		/// Adds nothing beyond the base behaviour once all rows have been executed.
		/// </summary>
		protected override void OnAfterExecute(Bridevel.Data.DataSet dataSet) {
			base.OnAfterExecute(dataSet);
		}

		/// <summary>
		/// Runs the link queries for one supply row, appends the result rows, and then computes the
		/// two per-link quantities. Nothing is returned: the output is the rows added to
		/// DEMAND_LINKS_RESULT in the same DataSet as the input row.
		/// </summary>
		private void GetDemandLinks(Bridevel.Data.DataRow dataRow)
		{
			string conditions = "";
			string query = "";
			Bridevel.Data.Query q = NewQuery();
			Bridevel.Data.DataSet result = new Bridevel.Data.DataSet();

			// SUPPLY_TYPE chooses which supply key columns go into the WHERE filter. ENTRY_NO is
			// stamped on every result row so each row joins back to its parent.
			string supplyType = dataRow.ToString("SUPPLY_TYPE");
			int entryNo = dataRow.ToInt32("ENTRY_NO");

			// A negative quantity marks a reversal. Its absolute value is used for all later
			// arithmetic, and the sign is kept in the reversed flag. For example, -4 becomes 4
			// with reversed set to true.
			decimal transactionQty = dataRow.ToDecimal("TRANSACTION_QTY");
			bool reversed = false;
			if (transactionQty < 0)
			{
				reversed = true;
				transactionQty = transactionQty * -1;
			}

			// The output table is looked up through the input row's own DataSet, so result rows
			// land beside the parent they belong to.
			Bridevel.Data.DataTable resultTable = (Bridevel.Data.DataTable)dataRow.Table.DataSet.Tables["DEMAND_LINKS_RESULT"];

			//query for demand links
			if (supplyType.Equals("PD"))
			{
				// Each condition string begins with " and", so it can be appended directly to the
				// end of every query's WHERE clause. Single quotes in text keys are doubled so the
				// value stays inside its SQL string literal.
				conditions = "  and L.SUPPLY_TYPE = 'PD'";
				conditions = conditions + " and L.SUPPLY_BASE_ID = '" + dataRow.ToString("SUPPLY_BASE_ID").Replace("'", "''") + "'";
				// Numeric keys are spliced in unquoted, using the text form of the row value.
				conditions = conditions + " and L.SUPPLY_SEQ_NO = " + dataRow.ToString("SUPPLY_SEQ_NO");
				conditions = conditions + " and L.SUPPLY_NO = " + dataRow.ToString("SUPPLY_NO"); 
			}
			else if (supplyType.Equals("PO"))
			{
				// A PO supply is matched on its base id and sequence number only; SUPPLY_NO is not
				// part of the filter.
				conditions = "  and L.SUPPLY_TYPE = 'PO'";
				conditions = conditions + " and L.SUPPLY_BASE_ID = '" + dataRow.ToString("SUPPLY_BASE_ID").Replace("'", "''") + "'";
				conditions = conditions + " and L.SUPPLY_SEQ_NO = " + dataRow.ToString("SUPPLY_SEQ_NO");
			}
			else if (supplyType.Equals("WO"))
			{
				// A WO supply is matched on the full base, lot, split and sub key. It has no
				// sequence or number component.
				conditions = "  and L.SUPPLY_TYPE = 'WO'";
				conditions = conditions + " and L.SUPPLY_BASE_ID = '" + dataRow.ToString("SUPPLY_BASE_ID").Replace("'", "''") + "'";
				conditions = conditions + " and L.SUPPLY_LOT_ID = '" + dataRow.ToString("SUPPLY_LOT_ID").Replace("'", "''") + "'";
				conditions = conditions + " and L.SUPPLY_SPLIT_ID = '" + dataRow.ToString("SUPPLY_SPLIT_ID").Replace("'", "''") + "'";
				conditions = conditions + " and L.SUPPLY_SUB_ID = '" + dataRow.ToString("SUPPLY_SUB_ID").Replace("'", "''") + "'";
			}
			else if (supplyType.Equals("WH"))
			{
				// A WH supply uses the same base id and sequence match as PO. For any other
				// SUPPLY_TYPE, conditions stays empty and the queries carry no supply filter.
				conditions = "  and L.SUPPLY_TYPE = 'WH'";
				conditions = conditions + " and L.SUPPLY_BASE_ID = '" + dataRow.ToString("SUPPLY_BASE_ID").Replace("'", "''") + "'";
				conditions = conditions + " and L.SUPPLY_SEQ_NO = " + dataRow.ToString("SUPPLY_SEQ_NO");
			}

			//demand links against MOs
			query = "select " +
				"R.REQUIRED_DATE AS DATE1, " +
				" L.ID AS DSL_ID, " +
				"L.DEMAND_TYPE AS DEMAND_TYPE, " +
				"L.DEMAND_BASE_ID AS DEMAND_BASE_ID, " +
				"L.DEMAND_LOT_ID AS DEMAND_LOT_ID, " +
				"L.DEMAND_SPLIT_ID AS DEMAND_SPLIT_ID, " +
				"L.DEMAND_SUB_ID AS DEMAND_SUB_ID, " +
				"L.DEMAND_SEQ_NO AS DEMAND_SEQ_NO, " +
				"L.DEMAND_NO AS DEMAND_NO, " +
				"L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, " +
				"L.RECEIVED_QTY AS LINK_RECEIVED_QTY, " +
				"R.WAREHOUSE_ID AS WAREHOUSE_ID, " +
				"L.ISSUED_QTY AS LINK_ISSUED_QTY, " +
				"L.DEMAND_PART_ID AS LINK_DEMAND_PART_ID, " +
				"L.SUPPLY_PART_ID AS LINK_SUPPLY_PART_ID, " +
				"L.SUPPLY_MODE AS LINK_SUPPLY_MODE, " +
				"R.LENGTH AS DEMAND_LENGTH, " +
				"R.WIDTH AS DEMAND_WIDTH, " +
				"R.HEIGHT AS DEMAND_HEIGHT, " +
				"R.CALC_QTY AS DEMAND_QTY, " +
				"R.ISSUED_QTY AS DEMAND_ISSUED_QTY, " +
				"R.ALLOCATED_QTY AS DEMAND_ALLOCATED_QTY, " +
				"R.FULFILLED_QTY AS DEMAND_FULFILLED_QTY, " +
				"R.PART_ID AS DEMAND_PART_ID, " +
				"R.STATUS AS DEMAND_STATUS " +
				"from " +
				"VMFG.REQUIREMENT AS R, " +
				"VMFG.DEMAND_SUPPLY_LINK AS L " +
				"where R.WORKORDER_TYPE = 'W' " +
				"and L.DEMAND_TYPE = 'RQ' " +
				"and L.DEMAND_BASE_ID = R.WORKORDER_BASE_ID " +
				"and L.DEMAND_LOT_ID = R.WORKORDER_LOT_ID " +
				"and L.DEMAND_SPLIT_ID = R.WORKORDER_SPLIT_ID " +
				"and L.DEMAND_SUB_ID = R.WORKORDER_SUB_ID " +
				"and L.DEMAND_SEQ_NO = R.OPERATION_SEQ_NO " +
				"and L.DEMAND_NO = R.PIECE_NO" + conditions;

			// Each row read becomes one result row. Supply columns are copied from the input row
			// and demand columns from the joined requirement.
			q.Prepare(query);
			q.Execute();
			while (q.Read())
			{
				// In this branch and the operations branch, PART_ID comes from the link's demand
				// part. The order, transfer and warehouse branches take it from the demand record
				// instead.
				Bridevel.Data.DataRow resultRow = (Bridevel.Data.DataRow)resultTable.NewRow();
					resultRow["ENTRY_NO"] = entryNo;
					resultRow["DSL_ID"] = q["DSL_ID"];
					resultRow["SUPPLY_TYPE"] = dataRow["SUPPLY_TYPE"];
					resultRow["SUPPLY_BASE_ID"] = dataRow["SUPPLY_BASE_ID"];
					resultRow["SUPPLY_LOT_ID"] = dataRow["SUPPLY_LOT_ID"];
					resultRow["SUPPLY_SPLIT_ID"] = dataRow["SUPPLY_SPLIT_ID"];
					resultRow["SUPPLY_SUB_ID"] = dataRow["SUPPLY_SUB_ID"];
					resultRow["SUPPLY_SEQ_NO"] = dataRow["SUPPLY_SEQ_NO"];
					resultRow["SUPPLY_NO"] = dataRow["SUPPLY_NO"];
					resultRow["DEMAND_TYPE"] = q["DEMAND_TYPE"];
					resultRow["DEMAND_BASE_ID"] = q["DEMAND_BASE_ID"];
					resultRow["DEMAND_LOT_ID"] = q["DEMAND_LOT_ID"];
					resultRow["DEMAND_SPLIT_ID"] = q["DEMAND_SPLIT_ID"];
					resultRow["DEMAND_SUB_ID"] = q["DEMAND_SUB_ID"];
					resultRow["DEMAND_SEQ_NO"] = q["DEMAND_SEQ_NO"];
					resultRow["DEMAND_NO"] = q["DEMAND_NO"];
					resultRow["PART_ID"] = q["LINK_DEMAND_PART_ID"];
					resultRow["WAREHOUSE_ID"] = q["WAREHOUSE_ID"];
					resultRow["RECEIVED_QTY"] = q["LINK_RECEIVED_QTY"];
					resultRow["ALLOCATED_QTY"] = q["LINK_ALLOCATED_QTY"];
					resultRow["ISSUED_QTY"] = q["LINK_ISSUED_QTY"];
					resultRow["DEMAND_ORDER_REQD_QTY"] = q["DEMAND_QTY"];
					resultRow["DEMAND_ORDER_ISSUED_QTY"] = q["DEMAND_ISSUED_QTY"];
					resultRow["DEMAND_ORDER_ALLOCATED_QTY"] = q["DEMAND_ALLOCATED_QTY"];
					resultRow["DEMAND_ORDER_FULFILLED_QTY"] = q["DEMAND_FULFILLED_QTY"];
					
					// A missing required date falls back to today. Today's date is turned into
					// text with the current culture and parsed back with the same culture, so both
					// values feed the same conversion.
					String d1 = q.ToString("DATE1");
					System.DateTime d2_Util = System.DateTime.Today;
					String d2 = d2_Util.ToString();
					if (d1.Length == 0)
					{
						d1 = d2;
					}
					// Convert.ToDateTime throws FormatException if DATE1 holds text it cannot
					// parse, and that aborts the remaining queries for this entry.
					System.DateTime fdate = System.Convert.ToDateTime(d1);
					resultRow["DEMAND_REQUIRED_DATE"] = fdate;
				resultTable.Rows.Add(resultRow);
			}
			// The query is disposed before q is reassigned to a fresh query for the next demand
			// type.
			q.Dispose();


			//demand links against operations
			q = NewQuery();
			// Operation demands are matched on the work-order key and SEQUENCE_NO only; DEMAND_NO
			// is not compared. The scheduled finish date serves as the required date.
			query = "select O.SCHED_FINISH_DATE AS DATE1, L.ID AS DSL_ID, " +
				"L.DEMAND_TYPE AS DEMAND_TYPE, " +
				"L.DEMAND_BASE_ID AS DEMAND_BASE_ID, " +
				"L.DEMAND_LOT_ID AS DEMAND_LOT_ID, " +
				"L.DEMAND_SPLIT_ID AS DEMAND_SPLIT_ID, " +
				"L.DEMAND_SUB_ID AS DEMAND_SUB_ID, " +
				"L.DEMAND_SEQ_NO AS DEMAND_SEQ_NO, " +
				"L.DEMAND_NO AS DEMAND_NO, " +
				"L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, " +
				"L.RECEIVED_QTY AS LINK_RECEIVED_QTY, " +
				"L.ISSUED_QTY AS LINK_ISSUED_QTY, " +
				"L.DEMAND_PART_ID AS LINK_DEMAND_PART_ID, " +
				"L.SUPPLY_PART_ID AS LINK_SUPPLY_PART_ID, " +
				"L.SUPPLY_MODE AS LINK_SUPPLY_MODE, " +
				"O.CALC_END_QTY AS DEMAND_QTY, " +
				"O.COMPLETED_QTY AS DEMAND_ISSUED_QTY, " +
				"O.ALLOCATED_QTY AS DEMAND_ALLOCATED_QTY, " +
				"O.FULFILLED_QTY AS DEMAND_FULFILLED_QTY, " +
				"O.SERVICE_PART_ID AS DEMAND_PART_ID, " +
				"O.STATUS AS DEMAND_STATUS " +
				"from VMFG.DEMAND_SUPPLY_LINK AS L, " +
				"VMFG.OPERATION AS O " +
				"where L.DEMAND_TYPE = 'OP' " +
				"and WORKORDER_TYPE = 'W' " +
				"and L.DEMAND_BASE_ID = O.WORKORDER_BASE_ID " +
				"and L.DEMAND_LOT_ID = O.WORKORDER_LOT_ID " +
				"and L.DEMAND_SPLIT_ID = O.WORKORDER_SPLIT_ID " +
				"and L.DEMAND_SUB_ID = O.WORKORDER_SUB_ID " +
				"and L.DEMAND_SEQ_NO = O.SEQUENCE_NO " + conditions;

			q.Prepare(query);
			q.Execute();
			while (q.Read())
			{
				// This mapping matches the requirement branch except that WAREHOUSE_ID is not set
				// here or in any later branch.
				Bridevel.Data.DataRow resultRow = (Bridevel.Data.DataRow)resultTable.NewRow();
				resultRow["DSL_ID"] = q["DSL_ID"];
				resultRow["SUPPLY_TYPE"] = dataRow["SUPPLY_TYPE"];
				resultRow["SUPPLY_BASE_ID"] = dataRow["SUPPLY_BASE_ID"];
				resultRow["SUPPLY_LOT_ID"] = dataRow["SUPPLY_LOT_ID"];
				resultRow["SUPPLY_SPLIT_ID"] = dataRow["SUPPLY_SPLIT_ID"];
				resultRow["SUPPLY_SUB_ID"] = dataRow["SUPPLY_SUB_ID"];
				resultRow["SUPPLY_SEQ_NO"] = dataRow["SUPPLY_SEQ_NO"];
				resultRow["SUPPLY_NO"] = dataRow["SUPPLY_NO"];
				resultRow["DEMAND_TYPE"] = q["DEMAND_TYPE"];
				resultRow["DEMAND_BASE_ID"] = q["DEMAND_BASE_ID"];
				resultRow["DEMAND_LOT_ID"] = q["DEMAND_LOT_ID"];
				resultRow["DEMAND_SPLIT_ID"] = q["DEMAND_SPLIT_ID"];
				resultRow["DEMAND_SUB_ID"] = q["DEMAND_SUB_ID"];
				resultRow["DEMAND_SEQ_NO"] = q["DEMAND_SEQ_NO"];
				resultRow["DEMAND_NO"] = q["DEMAND_NO"];
				resultRow["ENTRY_NO"] = entryNo;
				resultRow["PART_ID"] = q["LINK_DEMAND_PART_ID"];
				resultRow["ALLOCATED_QTY"] = q["LINK_ALLOCATED_QTY"];
				resultRow["RECEIVED_QTY"] = q["LINK_RECEIVED_QTY"];
				resultRow["ISSUED_QTY"] = q["LINK_ISSUED_QTY"];
				resultRow["DEMAND_ORDER_REQD_QTY"] = q["DEMAND_QTY"];
				resultRow["DEMAND_ORDER_ISSUED_QTY"] = q["DEMAND_ISSUED_QTY"];
				resultRow["DEMAND_ORDER_ALLOCATED_QTY"] = q["DEMAND_ALLOCATED_QTY"];
				resultRow["DEMAND_ORDER_FULFILLED_QTY"] = q["DEMAND_FULFILLED_QTY"];
				
				// Same fallback as for requirements: a blank scheduled finish date becomes today.
				String d1 = q.ToString("DATE1");
				System.DateTime d2_Util = System.DateTime.Today;
				String d2 = d2_Util.ToString();
				if (d1.Length == 0)
				{
					d1 = d2;
				}
				System.DateTime fdate = System.Convert.ToDateTime(d1);
				resultRow["DEMAND_REQUIRED_DATE"] = fdate;
				resultTable.Rows.Add(resultRow);
			}
			q.Dispose();
			
			//demand links against SOs
			q = NewQuery();
			// For customer-order lines, DATE1 is the line's desired ship date and DATE2 is the
			// order header's, so the line date takes precedence.
			query = "select CL.DESIRED_SHIP_DATE AS DATE1, O.DESIRED_SHIP_DATE AS DATE2, L.ID AS DSL_ID, " +
				"L.DEMAND_TYPE AS DEMAND_TYPE, " +
				"L.DEMAND_BASE_ID AS DEMAND_BASE_ID, " +
				"L.DEMAND_LOT_ID AS DEMAND_LOT_ID, " +
				"L.DEMAND_SPLIT_ID AS DEMAND_SPLIT_ID, " +
				"L.DEMAND_SUB_ID AS DEMAND_SUB_ID, " +
				"L.DEMAND_SEQ_NO AS DEMAND_SEQ_NO, " +
				"L.DEMAND_NO AS DEMAND_NO, " +
				"L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, " +
				"L.RECEIVED_QTY AS LINK_RECEIVED_QTY, " +
				"L.ISSUED_QTY as LINK_ISSUED_QTY, " +
				"L.DEMAND_PART_ID AS LINK_DEMAND_PART_ID, " +
				"L.SUPPLY_PART_ID AS LINK_SUPPLY_PART_ID, " +
				"L.SUPPLY_MODE AS LINK_SUPPLY_MODE, " +
				"CL.ORDER_QTY AS DEMAND_QTY, " +
				"CL.TOTAL_SHIPPED_QTY AS DEMAND_ISSUED_QTY, " +
				"CL.ALLOCATED_QTY AS DEMAND_ALLOCATED_QTY, " +
				"CL.FULFILLED_QTY AS DEMAND_FULFILLED_QTY, " +
				"CL.LINE_STATUS AS DEMAND_STATUS, " +
				"CL.PART_ID AS DEMAND_PART_ID " +
				"from VMFG.DEMAND_SUPPLY_LINK AS L, " +
				"VMFG.CUST_ORDER_LINE AS CL, " +
				"VMFG.CUSTOMER_ORDER AS O " +
				"where L.DEMAND_TYPE = 'CO' " +
				"and L.DEMAND_BASE_ID = CL.CUST_ORDER_ID " +
				"and L.DEMAND_SEQ_NO = CL.LINE_NO " +
				"and CL.CUST_ORDER_ID = O.ID" + conditions;

			q.Prepare(query);
			q.Execute();
			while (q.Read())
			{
				Bridevel.Data.DataRow resultRow = (Bridevel.Data.DataRow)resultTable.NewRow();
				resultRow["DSL_ID"] = q["DSL_ID"];
				resultRow["SUPPLY_TYPE"] = dataRow["SUPPLY_TYPE"];
				resultRow["SUPPLY_BASE_ID"] = dataRow["SUPPLY_BASE_ID"];
				resultRow["SUPPLY_LOT_ID"] = dataRow["SUPPLY_LOT_ID"];
				resultRow["SUPPLY_SPLIT_ID"] = dataRow["SUPPLY_SPLIT_ID"];
				resultRow["SUPPLY_SUB_ID"] = dataRow["SUPPLY_SUB_ID"];
				resultRow["SUPPLY_SEQ_NO"] = dataRow["SUPPLY_SEQ_NO"];
				resultRow["SUPPLY_NO"] = dataRow["SUPPLY_NO"];
				resultRow["DEMAND_TYPE"] = q["DEMAND_TYPE"];
				resultRow["DEMAND_BASE_ID"] = q["DEMAND_BASE_ID"];
				resultRow["DEMAND_LOT_ID"] = q["DEMAND_LOT_ID"];
				resultRow["DEMAND_SPLIT_ID"] = q["DEMAND_SPLIT_ID"];
				resultRow["DEMAND_SUB_ID"] = q["DEMAND_SUB_ID"];
				resultRow["DEMAND_SEQ_NO"] = q["DEMAND_SEQ_NO"];
				resultRow["DEMAND_NO"] = q["DEMAND_NO"];
				resultRow["PART_ID"] = q["DEMAND_PART_ID"];
				resultRow["ALLOCATED_QTY"] = q["LINK_ALLOCATED_QTY"];
				resultRow["RECEIVED_QTY"] = q["LINK_RECEIVED_QTY"];
				resultRow["ISSUED_QTY"] = q["LINK_ISSUED_QTY"];
				resultRow["DEMAND_ORDER_REQD_QTY"] = q["DEMAND_QTY"];
				resultRow["ENTRY_NO"] = entryNo;
				resultRow["DEMAND_ORDER_ISSUED_QTY"] = q["DEMAND_ISSUED_QTY"];
				resultRow["DEMAND_ORDER_ALLOCATED_QTY"] = q["DEMAND_ALLOCATED_QTY"];
				resultRow["DEMAND_ORDER_FULFILLED_QTY"] = q["DEMAND_FULFILLED_QTY"];
				
				// Fallback chain from line date to header date to today. For example, a blank line
				// date with a header date of 5 March yields 5 March; if both are blank, today is
				// used.
				String d1 = q.ToString("DATE1");
				String d2 = q.ToString("DATE2");
				System.DateTime d3_Util = System.DateTime.Today;
				String d3 = d3_Util.ToString();
				if (d1.Length == 0)
				{
					d1 = d2;
				}
				if (d1.Length == 0)
				{
					d1 = d3;
				}
				System.DateTime fdate = System.Convert.ToDateTime(d1);
				resultRow["DEMAND_REQUIRED_DATE"] = fdate;
				resultTable.Rows.Add(resultRow);
			}
			q.Dispose();

			//demand links against CDs
			q = NewQuery();
			// Delivery-schedule demands are matched on order id, line number and schedule line
			// number. They read dates at three levels: schedule line, order line and order header.
			query = "select CLD.DESIRED_SHIP_DATE AS DATE1, CL.DESIRED_SHIP_DATE AS DATE2, O.DESIRED_SHIP_DATE AS DATE3, L.ID AS DSL_ID, " +
				"L.DEMAND_TYPE AS DEMAND_TYPE, " +
				"L.DEMAND_BASE_ID AS DEMAND_BASE_ID, " +
				"L.DEMAND_LOT_ID AS DEMAND_LOT_ID, " +
				"L.DEMAND_SPLIT_ID AS DEMAND_SPLIT_ID, " +
				"L.DEMAND_SUB_ID AS DEMAND_SUB_ID, " +
				"L.DEMAND_SEQ_NO AS DEMAND_SEQ_NO, " +
				"L.DEMAND_NO AS DEMAND_NO, " +
				"L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, " +
				"L.RECEIVED_QTY AS LINK_RECEIVED_QTY, " +
				"L.ISSUED_QTY as LINK_ISSUED_QTY, " +
				"L.DEMAND_PART_ID AS LINK_DEMAND_PART_ID, " +
				"L.SUPPLY_PART_ID AS LINK_SUPPLY_PART_ID, " +
				"L.SUPPLY_MODE AS LINK_SUPPLY_MODE, " +
				"CLD.ORDER_QTY AS DEMAND_QTY, " +
				"CLD.SHIPPED_QTY AS DEMAND_ISSUED_QTY, " +
				"CLD.ALLOCATED_QTY AS DEMAND_ALLOCATED_QTY, " +
				"CLD.FULFILLED_QTY AS DEMAND_FULFILLED_QTY, " +
				"CL.PART_ID AS DEMAND_PART_ID, " +
				"CL.LINE_STATUS AS DEMAND_STATUS " +
				"from VMFG.DEMAND_SUPPLY_LINK AS L, " +
				"VMFG.CUST_LINE_DEL AS CLD, " +
				"VMFG.CUST_ORDER_LINE AS CL, " +
				"VMFG.CUSTOMER_ORDER AS O " +
				"where L.DEMAND_TYPE = 'CD' " +
				"and L.DEMAND_BASE_ID = CLD.CUST_ORDER_ID " +
				"and L.DEMAND_SEQ_NO = CLD.CUST_ORDER_LINE_NO " +
				"and L.DEMAND_NO = CLD.DEL_SCHED_LINE_NO " +
				"and CLD.CUST_ORDER_ID = CL.CUST_ORDER_ID " +
				"and CLD.CUST_ORDER_LINE_NO = CL.LINE_NO " +
				"and CL.CUST_ORDER_ID = O.ID" + conditions;

			q.Prepare(query);
			q.Execute();
			while (q.Read())
			{
				Bridevel.Data.DataRow resultRow = (Bridevel.Data.DataRow)resultTable.NewRow();
				resultRow["DSL_ID"] = q["DSL_ID"];
				resultRow["SUPPLY_TYPE"] = dataRow["SUPPLY_TYPE"];
				resultRow["SUPPLY_BASE_ID"] = dataRow["SUPPLY_BASE_ID"];
				resultRow["SUPPLY_LOT_ID"] = dataRow["SUPPLY_LOT_ID"];
				resultRow["SUPPLY_SPLIT_ID"] = dataRow["SUPPLY_SPLIT_ID"];
				resultRow["SUPPLY_SUB_ID"] = dataRow["SUPPLY_SUB_ID"];
				resultRow["SUPPLY_SEQ_NO"] = dataRow["SUPPLY_SEQ_NO"];
				resultRow["SUPPLY_NO"] = dataRow["SUPPLY_NO"];
				resultRow["DEMAND_TYPE"] = q["DEMAND_TYPE"];
				resultRow["DEMAND_BASE_ID"] = q["DEMAND_BASE_ID"];
				resultRow["DEMAND_LOT_ID"] = q["DEMAND_LOT_ID"];
				resultRow["DEMAND_SPLIT_ID"] = q["DEMAND_SPLIT_ID"];
				resultRow["DEMAND_SUB_ID"] = q["DEMAND_SUB_ID"];
				resultRow["DEMAND_SEQ_NO"] = q["DEMAND_SEQ_NO"];
				resultRow["DEMAND_NO"] = q["DEMAND_NO"];
				resultRow["PART_ID"] = q["DEMAND_PART_ID"];
				resultRow["ALLOCATED_QTY"] = q["LINK_ALLOCATED_QTY"];
				resultRow["RECEIVED_QTY"] = q["LINK_RECEIVED_QTY"];
				resultRow["ISSUED_QTY"] = q["LINK_ISSUED_QTY"];
				resultRow["DEMAND_ORDER_REQD_QTY"] = q["DEMAND_QTY"];
				resultRow["DEMAND_ORDER_ISSUED_QTY"] = q["DEMAND_ISSUED_QTY"];
				resultRow["DEMAND_ORDER_ALLOCATED_QTY"] = q["DEMAND_ALLOCATED_QTY"];
				resultRow["DEMAND_ORDER_FULFILLED_QTY"] = q["DEMAND_FULFILLED_QTY"];
				
				// The first non-blank value among schedule, line and header dates wins, and today
				// is the last resort. ENTRY_NO is set in the middle of this block, which is
				// harmless because every column is set before Rows.Add.
				String d1 = q.ToString("DATE1");
				String d2 = q.ToString("DATE2");
				String d3 = q.ToString("DATE3");
				System.DateTime d4_Util = System.DateTime.Today;
				String d4 = d4_Util.ToString();
				resultRow["ENTRY_NO"] = entryNo;
				if (d1.Length == 0)
				{
					d1 = d2;
				}
				if (d1.Length == 0)
				{
					d1 = d3;
				}
				if (d1.Length == 0)
				{
					d1 = d4;
				}
				System.DateTime fdate = System.Convert.ToDateTime(d1);
				resultRow["DEMAND_REQUIRED_DATE"] = fdate;
				resultTable.Rows.Add(resultRow);
			}
			q.Dispose();

            //demand links against IBTs
            q = NewQuery();
            // Transfer demands (link type WH) take the transfer header's desired receive date and
            // the transfer line's quantities. The line's RECEIVED_QTY stands in as the issued
            // quantity.
            query = "select I.DESIRED_RECV_DATE AS DATE1, L.ID AS DSL_ID, " +
                "L.DEMAND_TYPE AS DEMAND_TYPE, " +
                "L.DEMAND_BASE_ID AS DEMAND_BASE_ID, " +
                "L.DEMAND_LOT_ID AS DEMAND_LOT_ID, " +
                "L.DEMAND_SPLIT_ID AS DEMAND_SPLIT_ID, " +
                "L.DEMAND_SUB_ID AS DEMAND_SUB_ID, " +
                "L.DEMAND_SEQ_NO AS DEMAND_SEQ_NO, " +
                "L.DEMAND_NO AS DEMAND_NO, " +
                "L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, " +
                "L.RECEIVED_QTY AS LINK_RECEIVED_QTY, " +
                "L.ISSUED_QTY as LINK_ISSUED_QTY, " +
                "L.DEMAND_PART_ID AS LINK_DEMAND_PART_ID, " +
                "L.SUPPLY_PART_ID AS LINK_SUPPLY_PART_ID, " +
                "L.SUPPLY_MODE AS LINK_SUPPLY_MODE, " +
                "IL.PART_ID AS DEMAND_PART_ID, " +
                "IL.ORDER_QTY AS DEMAND_QTY, " +
                "IL.RECEIVED_QTY AS DEMAND_ISSUED_QTY, " +
                "IL.DEM_ALLOCATED_QTY AS DEMAND_ALLOCATED_QTY, " +
                "IL.DEM_FULFILLED_QTY AS DEMAND_FULFILLED_QTY, " +
                "IL.LINE_STATUS AS DEMAND_STATUS " +
                "from VMFG.DEMAND_SUPPLY_LINK AS L, " +
                "VMFG.IBT_LINE AS IL, " +
                "VMFG.IBT AS I " +
                "where L.DEMAND_TYPE = 'WH' " +
                "and L.DEMAND_BASE_ID = IL.IBT_ID " +
				"and L.DEMAND_SEQ_NO = IL.LINE_NO " +
                "and IL.IBT_ID = I.ID" + conditions;

            q.Prepare(query);
            q.Execute();
            while (q.Read())
            {
				Bridevel.Data.DataRow resultRow = (Bridevel.Data.DataRow)resultTable.NewRow();
				resultRow["ENTRY_NO"] = entryNo;
				resultRow["DSL_ID"] = q["DSL_ID"];
				resultRow["SUPPLY_TYPE"] = dataRow["SUPPLY_TYPE"];
				resultRow["SUPPLY_BASE_ID"] = dataRow["SUPPLY_BASE_ID"];
				resultRow["SUPPLY_LOT_ID"] = dataRow["SUPPLY_LOT_ID"];
				resultRow["SUPPLY_SPLIT_ID"] = dataRow["SUPPLY_SPLIT_ID"];
				resultRow["SUPPLY_SUB_ID"] = dataRow["SUPPLY_SUB_ID"];
				resultRow["SUPPLY_SEQ_NO"] = dataRow["SUPPLY_SEQ_NO"];
				resultRow["SUPPLY_NO"] = dataRow["SUPPLY_NO"];
				resultRow["DEMAND_TYPE"] = q["DEMAND_TYPE"];
				resultRow["DEMAND_BASE_ID"] = q["DEMAND_BASE_ID"];
				resultRow["DEMAND_LOT_ID"] = q["DEMAND_LOT_ID"];
				resultRow["DEMAND_SPLIT_ID"] = q["DEMAND_SPLIT_ID"];
				resultRow["DEMAND_SUB_ID"] = q["DEMAND_SUB_ID"];
				resultRow["DEMAND_SEQ_NO"] = q["DEMAND_SEQ_NO"];
				resultRow["DEMAND_NO"] = q["DEMAND_NO"];
				resultRow["PART_ID"] = q["DEMAND_PART_ID"];
				resultRow["ALLOCATED_QTY"] = q["LINK_ALLOCATED_QTY"];
				resultRow["RECEIVED_QTY"] = q["LINK_RECEIVED_QTY"];
				resultRow["ISSUED_QTY"] = q["LINK_ISSUED_QTY"];
				resultRow["DEMAND_ORDER_REQD_QTY"] = q["DEMAND_QTY"];
				resultRow["DEMAND_ORDER_ISSUED_QTY"] = q["DEMAND_ISSUED_QTY"];
				resultRow["DEMAND_ORDER_ALLOCATED_QTY"] = q["DEMAND_ALLOCATED_QTY"];
				resultRow["DEMAND_ORDER_FULFILLED_QTY"] = q["DEMAND_FULFILLED_QTY"];

				// Unlike the other branches, this one tests for database null rather than an empty
				// string and stores the value directly, with no round trip through text.
				if (q.IsNull("DATE1")) 
				{ 
					resultRow["DEMAND_REQUIRED_DATE"] = System.DateTime.Today; 
				}
				else 
				{ 
					resultRow["DEMAND_REQUIRED_DATE"] = q["DATE1"]; 
				}
 
				 resultTable.Rows.Add(resultRow);
            }
            q.Dispose();


			//demand links against Warehouse
			q = NewQuery();
			// Inventory demands (link type I) join to PART_WAREHOUSE by warehouse and part and
			// have no date column. The three committed quantities come back as QTY1 to QTY3.
			query = "select L.ID AS DSL_ID, " +
				"L.DEMAND_TYPE AS DEMAND_TYPE, " +
				"L.DEMAND_BASE_ID AS DEMAND_BASE_ID, " +
				"L.DEMAND_LOT_ID AS DEMAND_LOT_ID, " +
				"L.DEMAND_SPLIT_ID AS DEMAND_SPLIT_ID, " +
				"L.DEMAND_SUB_ID AS DEMAND_SUB_ID, " +
				"L.DEMAND_SEQ_NO AS DEMAND_SEQ_NO, " +
				"L.DEMAND_NO AS DEMAND_NO, " +
				"L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, " +
				"L.RECEIVED_QTY AS LINK_RECEIVED_QTY, " +
				"L.ISSUED_QTY AS LINK_ISSUED_QTY, " +
				"L.DEMAND_PART_ID AS LINK_DEMAND_PART_ID, " +
				"L.SUPPLY_PART_ID AS LINK_SUPPLY_PART_ID, " +
				"L.SUPPLY_MODE AS LINK_SUPPLY_MODE, " +
				"PW.PART_ID AS DEMAND_PART_ID, " +
				"PW.AVAILABLE_QTY AS DEMAND_QTY, " +
				"PW.COMMITTED_CO AS QTY1, " +
				"PW.COMMITTED_REQ AS QTY2, " +
				"PW.COMMITTED_IBT AS QTY3 " +
				"from VMFG.DEMAND_SUPPLY_LINK AS L, " +
				"VMFG.PART_WAREHOUSE AS PW " +
				"where L.DEMAND_TYPE = 'I' " +
				"and L.DEMAND_BASE_ID = PW.WAREHOUSE_ID " +
				"and L.DEMAND_PART_ID = PW.PART_ID" + conditions;
			
			q.Prepare(query);
			q.Execute();
			while (q.Read())
			{
				Bridevel.Data.DataRow resultRow = (Bridevel.Data.DataRow)resultTable.NewRow();
				resultRow["DSL_ID"] = q["DSL_ID"];
				resultRow["SUPPLY_TYPE"] = dataRow["SUPPLY_TYPE"];
				resultRow["SUPPLY_BASE_ID"] = dataRow["SUPPLY_BASE_ID"];
				resultRow["SUPPLY_LOT_ID"] = dataRow["SUPPLY_LOT_ID"];
				resultRow["SUPPLY_SPLIT_ID"] = dataRow["SUPPLY_SPLIT_ID"];
				resultRow["SUPPLY_SUB_ID"] = dataRow["SUPPLY_SUB_ID"];
				resultRow["SUPPLY_SEQ_NO"] = dataRow["SUPPLY_SEQ_NO"];
				resultRow["SUPPLY_NO"] = dataRow["SUPPLY_NO"];
				resultRow["DEMAND_TYPE"] = q["DEMAND_TYPE"];
				resultRow["DEMAND_BASE_ID"] = q["DEMAND_BASE_ID"];
				resultRow["DEMAND_LOT_ID"] = q["DEMAND_LOT_ID"];
				resultRow["DEMAND_SPLIT_ID"] = q["DEMAND_SPLIT_ID"];
				resultRow["DEMAND_SUB_ID"] = q["DEMAND_SUB_ID"];
				resultRow["DEMAND_SEQ_NO"] = q["DEMAND_SEQ_NO"];
				resultRow["DEMAND_NO"] = q["DEMAND_NO"];
				resultRow["PART_ID"] = q["DEMAND_PART_ID"];
				resultRow["ALLOCATED_QTY"] = q["LINK_ALLOCATED_QTY"];
				resultRow["RECEIVED_QTY"] = q["LINK_RECEIVED_QTY"];
				resultRow["ISSUED_QTY"] = q["LINK_ISSUED_QTY"];
				resultRow["ENTRY_NO"] = entryNo;
				// Required quantity is available plus the QTY2 and QTY3 commitments. For example,
				// available 10, QTY2 3 and QTY3 2 give 15.
				resultRow["DEMAND_ORDER_REQD_QTY"] = q.ToDecimal("DEMAND_QTY") + q.ToDecimal("QTY2") + q.ToDecimal("QTY3");
				// Inventory demands report no issued or fulfilled quantity, so the first pass
				// subtracts nothing for them beyond their allocation.
				resultRow["DEMAND_ORDER_ISSUED_QTY"] = 0;
				// Allocated is the sum of all three commitments. For example, QTY1 4, QTY2 3 and
				// QTY3 2 give 9; with required 15 this leaves 6 open in the first pass.
				resultRow["DEMAND_ORDER_ALLOCATED_QTY"] = q.ToDecimal("QTY1") + q.ToDecimal("QTY2") + q.ToDecimal("QTY3");
				resultRow["DEMAND_ORDER_FULFILLED_QTY"] = 0;
				// The required date is left null because warehouse stock has no due date. Where
				// these rows fall in the date-ordered passes depends on how the table sorts nulls.
				resultRow["DEMAND_REQUIRED_DATE"] = System.Convert.DBNull;
				resultTable.Rows.Add(resultRow);
			}
			q.Dispose();


			// transactionQtyLeft is the quantity still to hand out in the first pass. It starts
			// from the absolute transaction quantity, never from the signed value.
			decimal transactionQtyLeft = transactionQty;
			decimal allocatableQty = 0.0M;
			decimal demandQty = 0.0M;
			decimal orderAllocatedQty = 0.0M;
			decimal orderIssuedQty = 0.0M;
			decimal orderFulfilledQty = 0.0M;
			decimal tempAlloc = 0.0M;
			decimal tempRecd = 0.0M;


			//calculate allocatable qty that can be allocated to each demandlink
			foreach (Bridevel.Data.DataRow oneRow in resultTable.Select("", "DEMAND_REQUIRED_DATE, DSL_ID"))
			{
				// Rows are taken sorted by DEMAND_REQUIRED_DATE and then DSL_ID, so earlier
				// demands are served first and ties break on link id. The loop stops as soon as
				// the quantity is used up.
				if (transactionQtyLeft <= 0)
				{
					break;
				}

				tempAlloc = oneRow.ToDecimal("ALLOCATED_QTY");
				tempRecd = oneRow.ToDecimal("RECEIVED_QTY");
				demandQty =  oneRow.ToDecimal("DEMAND_ORDER_REQD_QTY");
				orderAllocatedQty = oneRow.ToDecimal("DEMAND_ORDER_ALLOCATED_QTY");
				orderIssuedQty = oneRow.ToDecimal("DEMAND_ORDER_ISSUED_QTY");
				orderFulfilledQty = oneRow.ToDecimal("DEMAND_ORDER_FULFILLED_QTY");

				// Open quantity is required minus allocated minus whichever of issued or fulfilled
				// is larger. For example, required 8, allocated 2, issued 1 and fulfilled 3 give 8
				// - 2 - 3 = 3.
				allocatableQty = demandQty - orderAllocatedQty - System.Math.Max(orderIssuedQty, orderFulfilledQty);

				// An over-allocated or over-issued demand would give a negative figure, so it is
				// clamped to zero and takes nothing from the transaction.
				if (allocatableQty < 0)
				{
					allocatableQty = 0;
				}

				// Greedy fill: a demand whose open quantity fits is given all of it and the
				// remainder carries on. Otherwise the demand receives what is left and the
				// remainder drops to zero. For example, with 10 to hand out and open quantities of
				// 3 then 12, the rows get 3 then 7.
				if (transactionQtyLeft > allocatableQty)
				{
					transactionQtyLeft = transactionQtyLeft - allocatableQty;
				}
				else
				{
					allocatableQty = transactionQtyLeft;
					transactionQtyLeft = 0;
				}

				// Rows the loop never reaches, because the quantity ran out, keep whatever
				// QTY_TO_BE_ALLOCATED they already had.
				oneRow["QTY_TO_BE_ALLOCATED"] = allocatableQty;
			}

			// The second pass restarts from the full absolute transaction quantity. It does not
			// use what the first pass left over.
			transactionQtyLeft = transactionQty;
			allocatableQty = 0.0M;
			demandQty = 0.0M;
			orderAllocatedQty = 0.0M;
			orderIssuedQty = 0.0M;
			orderFulfilledQty = 0.0M;
			tempAlloc = 0.0M;
			tempRecd = 0.0M;
			//calculate available excess allocated that can be deallocated from each demandlink
			foreach (Bridevel.Data.DataRow oneRow in resultTable.Select("", "DEMAND_REQUIRED_DATE, DSL_ID"))
			{
				if (transactionQtyLeft <= 0)
				{
					break;
				}

				// Only requirement links take part in the issue pass; links of every other demand
				// type are skipped and do not consume quantity.
				if (oneRow.ToString("DEMAND_TYPE").Equals("RQ"))
				{
					tempAlloc = oneRow.ToDecimal("ALLOCATED_QTY");
					tempRecd = oneRow.ToDecimal("RECEIVED_QTY");
					demandQty =  oneRow.ToDecimal("DEMAND_ORDER_REQD_QTY");
					orderAllocatedQty = oneRow.ToDecimal("DEMAND_ORDER_ALLOCATED_QTY");
					orderIssuedQty = oneRow.ToDecimal("DEMAND_ORDER_ISSUED_QTY");
					orderFulfilledQty = oneRow.ToDecimal("DEMAND_ORDER_FULFILLED_QTY");
					// For a reversal, the quantity that can be given back is what was already
					// issued on the link. For a normal transaction, it is what is allocated on the
					// link but not yet received.
					if (reversed)
					{
						allocatableQty = oneRow.ToDecimal("ISSUED_QTY");
					}
					else
					{
						// For example, a link allocated 4 with 1 received offers 3.
						allocatableQty = tempAlloc - tempRecd;
					}


					// A link with more received than allocated would offer a negative amount, so
					// it offers zero instead.
					if (allocatableQty < 0)
					{
						allocatableQty = 0;
					}

					// The offer is capped at what remains. Because of this cap, the branch below
					// always lands on a remainder that is zero or positive. For example, with 5
					// remaining and offers of 3 then 6, the links get 3 then 2, and the remainder
					// goes 5, 2, 0.
					if (allocatableQty > transactionQtyLeft)
					{
						allocatableQty = transactionQtyLeft;
					}

					if (transactionQtyLeft > allocatableQty)
					{
						transactionQtyLeft = transactionQtyLeft - allocatableQty;
					}
					else
					{
						allocatableQty = transactionQtyLeft;
						transactionQtyLeft = 0;
					}

					if (oneRow.ToString("DEMAND_TYPE").Equals("RQ"))
					{
						// The result is written to QTY_TO_BE_ISSUED, which is separate from the
						// first pass's QTY_TO_BE_ALLOCATED. A row can carry both values.
						oneRow["QTY_TO_BE_ISSUED"] = allocatableQty;
					}
				}
			}
		}

	}
}
