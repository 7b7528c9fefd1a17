/*
 * Finds every demand–supply link for each requested demand and spreads the request's transaction
 * quantity across those links. The framework calls OnExecuteRow once per input row. For
 * SUPPLY_LINKS rows, GetSupplyLinks builds a demand filter and runs six queries, one for each
 * supply type: WO, CP, PO, PD, WH and I. Each query appends rows to the SUPPLY_LINKS_RESULT table
 * of the same DataSet. Allocation passes then fill ASSIGN_QTY, RECEIVE_QTY and OVER_ASSIGN_QTY on
 * those rows. The result table is shared by all entries of one execution, and its rows are told
 * apart by ENTRY_NO and DSL_ID.
 */
using System;
using Bridevel.DataLogic;
using Bridevel.Data;
using Bridevel;

namespace Bridevel.Vmfg.Shared
{

	/// <summary>
	/// Data service whose request table SUPPLY_LINKS holds one demand plus a quantity and return
	/// flag per ENTRY_NO, and whose child table SUPPLY_LINKS_RESULT holds one row per matching
	/// link.
	/// </summary>
	public class GetSupplyLinksDataService : DataService
	{
		private Utility utility = new Utility();

		public GetSupplyLinksDataService() : base()
		{
		    TableDefinition table;
			// Registers the request table under "SHARED" with ENTRY_NO as its key, so each input
			// row is identified by its entry number.
			table = base.DeclareService("SHARED","SUPPLY_LINKS", new string[] { "ENTRY_NO" } );
			table.AddColumn("ENTRY_NO", typeof(int));
			table.AddColumn("IS_RETURN", typeof(bool));
			table.AddColumn("DEMAND_TYPE", typeof(string));
			table.AddColumn("DEMAND_BASE_ID", typeof(string));
			table.AddColumn("DEMAND_LOT_ID", typeof(string));
			table.AddColumn("DEMAND_SPLIT_ID", typeof(string));
			table.AddColumn("DEMAND_SUB_ID", typeof(string));
			table.AddColumn("DEMAND_SEQ_NO", typeof(int));
			table.AddColumn("DEMAND_NO", typeof(int));
			table.AddColumn("TRANSACTION_QTY", typeof(decimal));

		    // AddChildTable returns the child definition and the variable is reassigned, so every
		    // AddColumn call after this line defines the result table; its key pairs the parent's
		    // ENTRY_NO with the link's DSL_ID. ASSIGN_QTY, RECEIVE_QTY and OVER_ASSIGN_QTY are
		    // never read from the database and are filled only by the allocation passes at the end
		    // of GetSupplyLinks.
		    table = table.AddChildTable("SUPPLY_LINKS_RESULT", new string[] {"ENTRY_NO", "DSL_ID"} );
		    table.AddColumn ("ENTRY_NO", typeof (int));
		    table.AddColumn ("DSL_ID", typeof (int));
		    table.AddColumn ("WO_TYPE", typeof (string));
		    table.AddColumn ("SUPPLY_TYPE", typeof (string));
		    table.AddColumn ("SUPPLY_BASE_ID", typeof (string));
		    table.AddColumn ("SUPPLY_PART_ID", typeof (string));
		    table.AddColumn ("SUPPLY_LOT_ID", typeof(string));
		    table.AddColumn ("SUPPLY_SPLIT_ID", typeof(string));
 		    table.AddColumn ("SUPPLY_SUB_ID", typeof(string));
		    table.AddColumn("SUPPLY_SEQ_NO", typeof(int));
			table.AddColumn("SUPPLY_NO", typeof(int));
		    table.AddColumn("ASSIGN_QTY", typeof(decimal));
		    table.AddColumn("RECEIVE_QTY", typeof(decimal));
		    table.AddColumn("LINK_ALLOCATED_QTY", typeof(decimal));
		    table.AddColumn("LINK_RECEIVED_QTY", typeof(decimal));
  		    table.AddColumn("LINK_ISSUED_QTY", typeof(decimal));
		    table.AddColumn("ALLOCATED_QTY", typeof(decimal));
		    table.AddColumn("FULFILLED_QTY", typeof(decimal));
		    table.AddColumn("ISSUED_QTY", typeof(decimal));
		    table.AddColumn("PART_ID", typeof(string));
		    table.AddColumn ("DESIRED_QTY", typeof (decimal));
		    table.AddColumn("RECEIVED_QTY", typeof(decimal));
		    table.AddColumn("OVER_ASSIGN_QTY", typeof(decimal));
		    table.AddColumn("VENDOR_ID", typeof(string));	    
		    table.AddColumn("VENDOR_PART_ID", typeof(string));	    
		    table.AddColumn("DESIRED_RECV_DATE", typeof(System.DateTime));	    
		    table.AddColumn("IS_RETURN", typeof(bool));	    
		}

        /// <summary>
        /// Adds nothing to the base hook before rows are processed.
        /// </summary>
        protected override void OnBeforeExecute(DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
        }

	    /// <summary>
	    /// The base handling runs first, then only rows of the SUPPLY_LINKS table are expanded into
	    /// result rows; rows of other tables, including the result table, pass through untouched.
	    /// </summary>
	    protected override void OnExecuteRow(string tableName, DataRow dataRow)
	    {
	        base.OnExecuteRow(tableName, dataRow);
            
	        if (tableName == "SUPPLY_LINKS")
	        {
	            this.GetSupplyLinks(dataRow);
	        }
	    }

		/// <summary>
		/// Adds nothing to the base hook after all rows are processed.
		/// </summary>
		protected override void OnAfterExecute(DataSet dataSet)
		{
			base.OnAfterExecute(dataSet);
		}

	    /// <summary>
	    /// Fills the result table for one request row in two phases: six queries load the links for
	    /// the demand, then three passes split TRANSACTION_QTY over the loaded rows in date order.
	    /// </summary>
	    private void GetSupplyLinks(DataRow dataRow)
	    {
	        string whereClause ="";
            string query ="";
	        Query oraQuery = NewQuery();
	        string demandType = dataRow.ToString("DEMAND_TYPE");
	        int entryNo = dataRow.ToInt32("ENTRY_NO");
            // The quantity to be spread over the links; it seeds remainingQty for the allocation
            // passes.
            decimal dAdjustQuantity = dataRow.ToDecimal("TRANSACTION_QTY");
            bool isReturn = dataRow.ToBoolean("IS_RETURN");
            // The result table is looked up by name in the DataSet that owns the input row, so
            // rows added here become part of the same response.
            DataTable dtSupplyLinksData = (DataTable)dataRow.Table.DataSet.Tables["SUPPLY_LINKS_RESULT"];
            // Builds the demand filter appended to every query. CD matches base, sequence and
            // number; CO matches base and sequence; RQ also matches lot, split, sequence and
            // number; WH matches base and sequence. For any other demand type the filter stays
            // empty and the queries below carry no demand condition.
            if (demandType.Equals("CD"))
            {
                // Each part starts with "and" because the filter is appended after the fixed where
                // conditions of each query. String values have single quotes doubled so they stay
                // inside the SQL literals, while the numeric columns are appended as their text
                // form.
                whereClause = "  and L.DEMAND_TYPE = 'CD'";
                whereClause = whereClause + " and L.DEMAND_BASE_ID = '" + dataRow.ToString("DEMAND_BASE_ID").Replace("'", "''") + "'";
                whereClause = whereClause + " and L.DEMAND_SEQ_NO = " + dataRow.ToString("DEMAND_SEQ_NO");
                whereClause = whereClause + " and L.DEMAND_NO = " + dataRow.ToString("DEMAND_NO");
            }
            else if (demandType.Equals("CO"))
            {
                whereClause = "  and L.DEMAND_TYPE = 'CO'";
                whereClause = whereClause + " and L.DEMAND_BASE_ID = '" + dataRow.ToString("DEMAND_BASE_ID").Replace("'", "''") + "'";
                whereClause = whereClause + " and L.DEMAND_SEQ_NO = " + dataRow.ToString("DEMAND_SEQ_NO");
            }
            else if (demandType.Equals("RQ"))
            {
                whereClause = "  and L.DEMAND_TYPE = 'RQ'";
                whereClause = whereClause + " and L.DEMAND_BASE_ID = '" + dataRow.ToString("DEMAND_BASE_ID").Replace("'", "''") + "'";
                whereClause = whereClause + " and L.DEMAND_LOT_ID = '" + dataRow.ToString("DEMAND_LOT_ID").Replace("'", "''") + "'";
                whereClause = whereClause + " and L.DEMAND_SPLIT_ID = '" + dataRow.ToString("DEMAND_SPLIT_ID").Replace("'", "''") + "'";
                whereClause = whereClause + " and L.DEMAND_SEQ_NO = " + dataRow.ToString("DEMAND_SEQ_NO");
                whereClause = whereClause + " and L.DEMAND_NO = " + dataRow.ToString("DEMAND_NO");
            }
            else if (demandType.Equals("WH"))
            {
                whereClause = "  and L.DEMAND_TYPE = 'WH'";
                whereClause = whereClause + " and L.DEMAND_BASE_ID = '" + dataRow.ToString("DEMAND_BASE_ID").Replace("'", "''") + "'";
                whereClause = whereClause + " and L.DEMAND_SEQ_NO = " + dataRow.ToString("DEMAND_SEQ_NO");
            }
            // Loads links of supply type WO joined to work orders of type 'W' on base, lot, split
            // and sub IDs. DATE1 is the scheduled finish and DATE2 the desired want date, and both
            // feed the date fallback below.
            query = "select W.SCHED_FINISH_DATE AS DATE1, W.DESIRED_WANT_DATE AS DATE2, L.ID AS DSL_ID, L.SUPPLY_TYPE AS SUPPLY_TYPE, L.SUPPLY_BASE_ID AS SUPPLY_BASE_ID, L.SUPPLY_LOT_ID AS SUPPLY_LOT_ID, L.SUPPLY_SPLIT_ID AS SUPPLY_SPLIT_ID, L.SUPPLY_SUB_ID AS SUPPLY_SUB_ID, L.SUPPLY_SEQ_NO AS SUPPLY_SEQ_NO, L.SUPPLY_NO AS SUPPLY_NO, L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, L.RECEIVED_QTY AS LINK_RECEIVED_QTY, L.ISSUED_QTY AS LINK_ISSUED_QTY, W.TYPE AS WO_TYPE, W.PART_ID AS PART_ID, W.DESIRED_QTY AS DESIRED_QTY, W.RECEIVED_QTY AS RECEIVED_QTY, W.ALLOCATED_QTY AS ALLOCATED_QTY, W.FULFILLED_QTY AS FULFILLED_QTY, W.STATUS AS STATUS from VMFG.WORK_ORDER AS W, VMFG.DEMAND_SUPPLY_LINK AS L where L.SUPPLY_TYPE = 'WO' and L.SUPPLY_BASE_ID = W.BASE_ID and L.SUPPLY_LOT_ID = W.LOT_ID and L.SUPPLY_SPLIT_ID = W.SPLIT_ID and L.SUPPLY_SUB_ID = W.SUB_ID and W.TYPE = 'W'" + whereClause; 
	        oraQuery.Prepare(query);
	        oraQuery.Execute();
	        DataRow newDataRow;
	        // Each database row becomes one result row carrying the request's ENTRY_NO and
	        // IS_RETURN. Vendor columns are not set for this supply type.
	        while (oraQuery.Read())
	        {
	            newDataRow = (DataRow)dtSupplyLinksData.NewRow();
	            newDataRow["IS_RETURN"] = isReturn;
	            newDataRow["ENTRY_NO"] = entryNo;
	            newDataRow["DSL_ID"] = oraQuery["DSL_ID"];
	            newDataRow["WO_TYPE"] = oraQuery["WO_TYPE"];
	            newDataRow["SUPPLY_TYPE"] = oraQuery["SUPPLY_TYPE"];
	            newDataRow["SUPPLY_BASE_ID"] = oraQuery["SUPPLY_BASE_ID"];
	            newDataRow["SUPPLY_LOT_ID"] = oraQuery["SUPPLY_LOT_ID"];
	            newDataRow["SUPPLY_SPLIT_ID"] = oraQuery["SUPPLY_SPLIT_ID"];
	            newDataRow["SUPPLY_SUB_ID"] = oraQuery["SUPPLY_SUB_ID"];
	            newDataRow["SUPPLY_SEQ_NO"] = oraQuery["SUPPLY_SEQ_NO"];
	            newDataRow["SUPPLY_NO"] = oraQuery["SUPPLY_NO"];
	            newDataRow["LINK_ALLOCATED_QTY"] = oraQuery["LINK_ALLOCATED_QTY"];
	            newDataRow["LINK_RECEIVED_QTY"] = oraQuery["LINK_RECEIVED_QTY"];
	            newDataRow["LINK_ISSUED_QTY"] = oraQuery["LINK_ISSUED_QTY"];
	            newDataRow["ALLOCATED_QTY"] = oraQuery["ALLOCATED_QTY"];
	            newDataRow["FULFILLED_QTY"] = oraQuery["FULFILLED_QTY"];
	            newDataRow["PART_ID"] = oraQuery["PART_ID"];
	            newDataRow["DESIRED_QTY"] = oraQuery["DESIRED_QTY"];
	            newDataRow["RECEIVED_QTY"] = oraQuery["RECEIVED_QTY"];
	            // The desired receive date falls back in order: DATE1, then DATE2, then today's
	            // date. Each value is read as text and tested for being empty. For example, a row
	            // with no scheduled finish but a want date gets the want date. The chosen text is
	            // parsed back with Convert.ToDateTime under the current culture.
	            string date1 = oraQuery.ToString("DATE1");
	            string date = oraQuery.ToString("DATE2");
	            string curDate = DateTime.Today.ToString();
	            if (date1.Length == 0)
	            {
	                date1 = date;
	            }
	            if (date1.Length == 0)
	            {
	                date1 = curDate;
	            }
	            DateTime schFinishDate = Convert.ToDateTime(date1);
	            newDataRow["DESIRED_RECV_DATE"] = schFinishDate;
	            dtSupplyLinksData.Rows.Add(newDataRow);
	        }
	        // Each Query object is prepared and executed once, so it is disposed and a new one is
	        // created before the next statement.
	        oraQuery.Dispose();
	        oraQuery = NewQuery();

	        // Loads links of supply type CP by joining through CO_PRODUCT to its 'W' work order.
	        // Part and quantities come from the co-product row, WO_TYPE comes from the work order,
	        // and DATE1 and DATE2 are the work order's dates as in the previous query.
	        query = "select W.SCHED_FINISH_DATE AS DATE1, W.DESIRED_WANT_DATE AS DATE2, L.ID AS DSL_ID, L.SUPPLY_TYPE AS SUPPLY_TYPE, L.SUPPLY_BASE_ID AS SUPPLY_BASE_ID, L.SUPPLY_LOT_ID AS SUPPLY_LOT_ID, L.SUPPLY_SPLIT_ID AS SUPPLY_SPLIT_ID, L.SUPPLY_SUB_ID AS SUPPLY_SUB_ID, W.TYPE AS WO_TYPE, L.SUPPLY_SEQ_NO AS SUPPLY_SEQ_NO, L.SUPPLY_NO AS SUPPLY_NO, L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, L.RECEIVED_QTY AS LINK_RECEIVED_QTY, L.ISSUED_QTY AS LINK_ISSUED_QTY, CP.PART_ID AS PART_ID, CP.DESIRED_QTY AS DESIRED_QTY, CP.RECEIVED_QTY AS RECEIVED_QTY, CP.ALLOCATED_QTY AS ALLOCATED_QTY, CP.FULFILLED_QTY AS FULFILLED_QTY,CP.LINE_STATUS AS LINE_STATUS from VMFG.DEMAND_SUPPLY_LINK AS L, VMFG.CO_PRODUCT AS CP, VMFG.WORK_ORDER AS W where L.SUPPLY_TYPE = 'CP' and L.SUPPLY_BASE_ID = CP.WORKORDER_BASE_ID and L.SUPPLY_LOT_ID = CP.WORKORDER_LOT_ID and L.SUPPLY_SPLIT_ID = CP.WORKORDER_SPLIT_ID and L.SUPPLY_SUB_ID = CP.WORKORDER_SUB_ID and CP.WORKORDER_TYPE = 'W' and CP.WORKORDER_TYPE = W.TYPE and CP.WORKORDER_BASE_ID = W.BASE_ID and CP.WORKORDER_LOT_ID = W.LOT_ID and CP.WORKORDER_SPLIT_ID = W.SPLIT_ID and CP.WORKORDER_SUB_ID = W.SUB_ID" + whereClause;
	        oraQuery.Prepare(query);
	        oraQuery.Execute();
	        while (oraQuery.Read())
	        {
	            newDataRow = (DataRow)dtSupplyLinksData.NewRow();
                newDataRow["IS_RETURN"] = isReturn;
	            newDataRow["ENTRY_NO"] = entryNo;
	            newDataRow["DSL_ID"] = oraQuery["DSL_ID"];
	            newDataRow["WO_TYPE"] = oraQuery["WO_TYPE"];
	            newDataRow["SUPPLY_TYPE"] = oraQuery["SUPPLY_TYPE"];
	            newDataRow["SUPPLY_BASE_ID"] = oraQuery["SUPPLY_BASE_ID"];
	            newDataRow["SUPPLY_LOT_ID"] = oraQuery["SUPPLY_LOT_ID"];
	            newDataRow["SUPPLY_SPLIT_ID"] = oraQuery["SUPPLY_SPLIT_ID"];
	            newDataRow["SUPPLY_SUB_ID"] = oraQuery["SUPPLY_SUB_ID"];
	            newDataRow["SUPPLY_SEQ_NO"] = oraQuery["SUPPLY_SEQ_NO"];
	            newDataRow["SUPPLY_NO"] = oraQuery["SUPPLY_NO"];
	            newDataRow["LINK_ALLOCATED_QTY"] = oraQuery["LINK_ALLOCATED_QTY"];
	            newDataRow["LINK_RECEIVED_QTY"] = oraQuery["LINK_RECEIVED_QTY"];
	            newDataRow["LINK_ISSUED_QTY"] = oraQuery["LINK_ISSUED_QTY"];
	            newDataRow["ALLOCATED_QTY"] = oraQuery["ALLOCATED_QTY"];
	            newDataRow["FULFILLED_QTY"] = oraQuery["FULFILLED_QTY"];
	            newDataRow["PART_ID"] = oraQuery["PART_ID"];
	            newDataRow["DESIRED_QTY"] = oraQuery["DESIRED_QTY"];
	            newDataRow["RECEIVED_QTY"] = oraQuery["RECEIVED_QTY"];
	            // Same fallback as for WO rows: scheduled finish, then want date, then today.
	            string date1 = oraQuery.ToString("DATE1");
	            string date = oraQuery.ToString("DATE2");
	            string curDate = DateTime.Today.ToString();
	            if (date1.Length == 0)
	            {
	                date1 = date;
	            }
	            if (date1.Length == 0)
	            {
	                date1 = curDate;
	            }
	            DateTime schFinishDate = Convert.ToDateTime(date1);
	            newDataRow["DESIRED_RECV_DATE"] = schFinishDate;
	            dtSupplyLinksData.Rows.Add(newDataRow);
	        }
	        oraQuery.Dispose();
	        oraQuery = NewQuery();

	        // Loads links of supply type PO, matching SUPPLY_BASE_ID to the order ID and
	        // SUPPLY_SEQ_NO to the line number. ORDER_QTY is reported as DESIRED_QTY and
	        // TOTAL_RECEIVED_QTY as RECEIVED_QTY. DATE1 is the line date and DATE2 the order
	        // header date.
	        query = "select PL.DESIRED_RECV_DATE AS DATE1, O.DESIRED_RECV_DATE AS DATE2, L.ID AS DSL_ID, L.SUPPLY_TYPE AS SUPPLY_TYPE, L.SUPPLY_BASE_ID AS SUPPLY_BASE_ID, L.SUPPLY_LOT_ID AS SUPPLY_LOT_ID, L.SUPPLY_SPLIT_ID AS SUPPLY_SPLIT_ID, L.SUPPLY_SUB_ID AS SUPPLY_SUB_ID, L.SUPPLY_SEQ_NO AS SUPPLY_SEQ_NO, L.SUPPLY_NO AS SUPPLY_NO, L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, L.RECEIVED_QTY AS LINK_RECEIVED_QTY, L.ISSUED_QTY as LINK_ISSUED_QTY, PL.PART_ID AS PART_ID, PL.ORDER_QTY AS DESIRED_QTY, PL.TOTAL_RECEIVED_QTY AS RECEIVED_QTY, PL.ALLOCATED_QTY AS ALLOCATED_QTY, PL.FULFILLED_QTY AS FULFILLED_QTY, PL.LINE_STATUS AS LINE_STATUS, O.VENDOR_ID AS VENDOR_ID, PL.VENDOR_PART_ID AS VENDOR_PART_ID from VMFG.DEMAND_SUPPLY_LINK AS L, VMFG.PURC_ORDER_LINE AS PL, VMFG.PURCHASE_ORDER AS O where L.SUPPLY_TYPE = 'PO' and L.SUPPLY_BASE_ID = PL.PURC_ORDER_ID and L.SUPPLY_SEQ_NO = PL.LINE_NO and PL.PURC_ORDER_ID = O.ID" + whereClause;
	        oraQuery.Prepare(query);
	        oraQuery.Execute();
	        while (oraQuery.Read())
	        {
	            newDataRow = (DataRow) dtSupplyLinksData.NewRow();
                newDataRow["IS_RETURN"] = isReturn;
	            newDataRow["ENTRY_NO"] = entryNo;
	            newDataRow["DSL_ID"] = oraQuery["DSL_ID"];
	            newDataRow["SUPPLY_TYPE"] = oraQuery["SUPPLY_TYPE"];
	            newDataRow["SUPPLY_BASE_ID"] = oraQuery["SUPPLY_BASE_ID"];
	            newDataRow["SUPPLY_LOT_ID"] = oraQuery["SUPPLY_LOT_ID"];
	            newDataRow["SUPPLY_SPLIT_ID"] = oraQuery["SUPPLY_SPLIT_ID"];
	            newDataRow["SUPPLY_SUB_ID"] = oraQuery["SUPPLY_SUB_ID"];
	            newDataRow["SUPPLY_SEQ_NO"] = oraQuery["SUPPLY_SEQ_NO"];
	            newDataRow["SUPPLY_NO"] = oraQuery["SUPPLY_NO"];
	            newDataRow["LINK_ALLOCATED_QTY"] = oraQuery["LINK_ALLOCATED_QTY"];
	            newDataRow["LINK_RECEIVED_QTY"] = oraQuery["LINK_RECEIVED_QTY"];
	            newDataRow["LINK_ISSUED_QTY"] = oraQuery["LINK_ISSUED_QTY"];
	            newDataRow["ALLOCATED_QTY"] = oraQuery["ALLOCATED_QTY"];
	            newDataRow["FULFILLED_QTY"] = oraQuery["FULFILLED_QTY"];
	            newDataRow["PART_ID"] = oraQuery["PART_ID"];
	            newDataRow["DESIRED_QTY"] = oraQuery["DESIRED_QTY"];
	            newDataRow["RECEIVED_QTY"] = oraQuery["RECEIVED_QTY"];
	            // The vendor comes from the order header and the vendor part from the order line;
	            // WO_TYPE is left unset for purchase rows.
	            newDataRow["VENDOR_ID"] = oraQuery["VENDOR_ID"];
                newDataRow["VENDOR_PART_ID"] = oraQuery["VENDOR_PART_ID"];
	            string date1 = oraQuery.ToString("DATE1");
	            string date = oraQuery.ToString("DATE2");
	            string curDate = DateTime.Today.ToString();
	            if (date1.Length == 0)
	            {
	                date1 = date;
	            }
	            if (date1.Length == 0)
	            {
	                date1 = curDate;
	            }
	            DateTime schFinishDate = Convert.ToDateTime(date1);
	            newDataRow["DESIRED_RECV_DATE"] = schFinishDate;
	            dtSupplyLinksData.Rows.Add(newDataRow);
	        }
	        oraQuery.Dispose();
	        oraQuery = NewQuery();

	        // Loads links of supply type PD. These are matched on order ID, line number and
	        // SUPPLY_NO equal to the delivery schedule line number. Quantities come from the
	        // schedule line, while part, status and vendor part come from the order line.
	        query = "select PLD.DESIRED_RECV_DATE AS DATE1, PL.DESIRED_RECV_DATE AS DATE2, O.DESIRED_RECV_DATE AS DATE3, L.ID AS DSL_ID, L.SUPPLY_TYPE AS SUPPLY_TYPE, L.SUPPLY_BASE_ID AS SUPPLY_BASE_ID, L.SUPPLY_LOT_ID AS SUPPLY_LOT_ID, L.SUPPLY_SPLIT_ID AS SUPPLY_SPLIT_ID, L.SUPPLY_SUB_ID AS SUPPLY_SUB_ID, L.SUPPLY_SEQ_NO AS SUPPLY_SEQ_NO, L.SUPPLY_NO AS SUPPLY_NO, L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, L.RECEIVED_QTY AS LINK_RECEIVED_QTY, L.ISSUED_QTY as LINK_ISSUED_QTY, PL.PART_ID AS PART_ID, PLD.ORDER_QTY AS DESIRED_QTY, PLD.RECEIVED_QTY AS RECEIVED_QTY, PLD.ALLOCATED_QTY AS ALLOCATED_QTY, PLD.FULFILLED_QTY AS FULFILLED_QTY, PL.LINE_STATUS AS LINE_STATUS, O.VENDOR_ID AS VENDOR_ID, PL.VENDOR_PART_ID AS VENDOR_PART_ID from VMFG.DEMAND_SUPPLY_LINK AS L, VMFG.PURC_LINE_DEL AS PLD, VMFG.PURC_ORDER_LINE AS PL, VMFG.PURCHASE_ORDER AS O where L.SUPPLY_TYPE = 'PD' and L.SUPPLY_BASE_ID = PLD.PURC_ORDER_ID and L.SUPPLY_SEQ_NO = PLD.PURC_ORDER_LINE_NO and L.SUPPLY_NO = PLD.DEL_SCHED_LINE_NO and PLD.PURC_ORDER_ID = PL.PURC_ORDER_ID and PLD.PURC_ORDER_LINE_NO = PL.LINE_NO and PL.PURC_ORDER_ID = O.ID" + whereClause;
	        oraQuery.Prepare(query);
	        oraQuery.Execute();
	        while (oraQuery.Read())
	        {
	            newDataRow = (DataRow) dtSupplyLinksData.NewRow();
                newDataRow["IS_RETURN"] = isReturn;
	            newDataRow["ENTRY_NO"] = entryNo;
	            newDataRow["DSL_ID"] = oraQuery["DSL_ID"];
	            newDataRow["SUPPLY_TYPE"] = oraQuery["SUPPLY_TYPE"];
	            newDataRow["SUPPLY_BASE_ID"] = oraQuery["SUPPLY_BASE_ID"];
	            newDataRow["SUPPLY_LOT_ID"] = oraQuery["SUPPLY_LOT_ID"];
	            newDataRow["SUPPLY_SPLIT_ID"] = oraQuery["SUPPLY_SPLIT_ID"];
	            newDataRow["SUPPLY_SUB_ID"] = oraQuery["SUPPLY_SUB_ID"];
	            newDataRow["SUPPLY_SEQ_NO"] = oraQuery["SUPPLY_SEQ_NO"];
	            newDataRow["SUPPLY_NO"] = oraQuery["SUPPLY_NO"];
	            newDataRow["LINK_ALLOCATED_QTY"] = oraQuery["LINK_ALLOCATED_QTY"];
	            newDataRow["LINK_RECEIVED_QTY"] = oraQuery["LINK_RECEIVED_QTY"];
	            newDataRow["LINK_ISSUED_QTY"] = oraQuery["LINK_ISSUED_QTY"];
	            newDataRow["ALLOCATED_QTY"] = oraQuery["ALLOCATED_QTY"];
	            newDataRow["FULFILLED_QTY"] = oraQuery["FULFILLED_QTY"];
	            newDataRow["PART_ID"] = oraQuery["PART_ID"];
	            newDataRow["DESIRED_QTY"] = oraQuery["DESIRED_QTY"];
	            newDataRow["RECEIVED_QTY"] = oraQuery["RECEIVED_QTY"];
	            newDataRow["VENDOR_ID"] = oraQuery["VENDOR_ID"];
                newDataRow["VENDOR_PART_ID"] = oraQuery["VENDOR_PART_ID"];
	            // Three-level fallback: schedule line date, then order line date, then order
	            // header date, then today.
	            string date1 = oraQuery.ToString("DATE1");
                string date2 = oraQuery.ToString("DATE2");
	            string date = oraQuery.ToString("DATE3");
	            string curDate = DateTime.Today.ToString();
	            if (date1.Length == 0)
	            {
	                date1 = date2;
	            }
	            if (date1.Length == 0)
	            {
	                date1 = date;
	            }
	            if (date1.Length == 0)
	            {
	                date1 = curDate;
	            }
	            DateTime schFinishDate = Convert.ToDateTime(date1);
	            newDataRow["DESIRED_RECV_DATE"] = schFinishDate;
	            dtSupplyLinksData.Rows.Add(newDataRow);
	        }
	        oraQuery.Dispose();
	        oraQuery = NewQuery();

	        // Loads links of supply type WH from transfer lines matched on IBT ID and line number.
	        // The supply-side allocated and fulfilled quantities are reported, and the source
	        // warehouse is stored in VENDOR_ID.
	        query = "select I.DESIRED_RECV_DATE AS DATE1, L.ID AS DSL_ID, L.SUPPLY_TYPE AS SUPPLY_TYPE, L.SUPPLY_BASE_ID AS SUPPLY_BASE_ID, L.SUPPLY_LOT_ID AS SUPPLY_LOT_ID, L.SUPPLY_SPLIT_ID AS SUPPLY_SPLIT_ID, L.SUPPLY_SUB_ID AS SUPPLY_SUB_ID, L.SUPPLY_SEQ_NO AS SUPPLY_SEQ_NO, L.SUPPLY_NO AS SUPPLY_NO, L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, L.RECEIVED_QTY AS LINK_RECEIVED_QTY, L.ISSUED_QTY as LINK_ISSUED_QTY, IL.PART_ID AS PART_ID, IL.ORDER_QTY AS DESIRED_QTY, IL.RECEIVED_QTY AS RECEIVED_QTY, IL.SUP_ALLOCATED_QTY AS ALLOCATED_QTY, IL.SUP_FULFILLED_QTY AS FULFILLED_QTY, IL.LINE_STATUS AS LINE_STATUS, I.FROM_WHSE_ID AS VENDOR_ID from VMFG.DEMAND_SUPPLY_LINK AS L, VMFG.IBT_LINE AS IL, VMFG.IBT AS I where L.SUPPLY_TYPE = 'WH' and L.SUPPLY_BASE_ID = IL.IBT_ID and L.SUPPLY_SEQ_NO = IL.LINE_NO and IL.IBT_ID = I.ID" + whereClause;
	        oraQuery.Prepare(query);
	        oraQuery.Execute();
	        while (oraQuery.Read())
	        {
	            newDataRow = (DataRow) dtSupplyLinksData.NewRow();
                newDataRow["IS_RETURN"] = isReturn;
	            newDataRow["ENTRY_NO"] = entryNo;
	            newDataRow["DSL_ID"] = oraQuery["DSL_ID"];
	            newDataRow["SUPPLY_TYPE"] = oraQuery["SUPPLY_TYPE"];
	            newDataRow["SUPPLY_BASE_ID"] = oraQuery["SUPPLY_BASE_ID"];
	            newDataRow["SUPPLY_LOT_ID"] = oraQuery["SUPPLY_LOT_ID"];
	            newDataRow["SUPPLY_SPLIT_ID"] = oraQuery["SUPPLY_SPLIT_ID"];
	            newDataRow["SUPPLY_SUB_ID"] = oraQuery["SUPPLY_SUB_ID"];
	            newDataRow["SUPPLY_SEQ_NO"] = oraQuery["SUPPLY_SEQ_NO"];
	            newDataRow["SUPPLY_NO"] = oraQuery["SUPPLY_NO"];
	            newDataRow["LINK_ALLOCATED_QTY"] = oraQuery["LINK_ALLOCATED_QTY"];
	            newDataRow["LINK_RECEIVED_QTY"] = oraQuery["LINK_RECEIVED_QTY"];
	            newDataRow["LINK_ISSUED_QTY"] = oraQuery["LINK_ISSUED_QTY"];
	            newDataRow["ALLOCATED_QTY"] = oraQuery["ALLOCATED_QTY"];
	            newDataRow["FULFILLED_QTY"] = oraQuery["FULFILLED_QTY"];
	            newDataRow["PART_ID"] = oraQuery["PART_ID"];
	            newDataRow["DESIRED_QTY"] = oraQuery["DESIRED_QTY"];
	            newDataRow["RECEIVED_QTY"] = oraQuery["RECEIVED_QTY"];
	            newDataRow["VENDOR_ID"] = oraQuery["VENDOR_ID"];
	            // This query returns a single date, so it is tested for database null and copied
	            // as a value without a text round trip; today's date is used when it is null.
	            if (oraQuery.IsNull("DATE1"))
	            {
	                newDataRow["DESIRED_RECV_DATE"] = DateTime.Today;
	            }
	            else
	            {
	                newDataRow["DESIRED_RECV_DATE"] = oraQuery["DATE1"];
	            }
	            dtSupplyLinksData.Rows.Add(newDataRow);
	        }
	        oraQuery.Dispose();
	        oraQuery = NewQuery();

	        query = "select L.ID AS DSL_ID, L.SUPPLY_TYPE AS SUPPLY_TYPE, L.SUPPLY_BASE_ID AS SUPPLY_BASE_ID, L.SUPPLY_LOT_ID AS SUPPLY_LOT_ID, L.SUPPLY_SPLIT_ID AS SUPPLY_SPLIT_ID, L.SUPPLY_SUB_ID AS SUPPLY_SUB_ID, L.SUPPLY_SEQ_NO AS SUPPLY_SEQ_NO, L.SUPPLY_NO AS SUPPLY_NO, L.ALLOCATED_QTY AS LINK_ALLOCATED_QTY, L.RECEIVED_QTY AS LINK_RECEIVED_QTY, L.ISSUED_QTY as LINK_ISSUED_QTY, PW.PART_ID AS PART_ID, PW.AVAILABLE_QTY AS DESIRED_QTY, PW.COMMITTED_CO AS QTY1, PW.COMMITTED_REQ AS QTY2, PW.COMMITTED_IBT AS QTY3 from VMFG.DEMAND_SUPPLY_LINK AS L, VMFG.PART_WAREHOUSE AS PW where L.SUPPLY_TYPE = 'I' and L.SUPPLY_BASE_ID = PW.WAREHOUSE_ID and L.SUPPLY_PART_ID = PW.PART_ID" + whereClause;
	        oraQuery.Prepare(query);
	        oraQuery.Execute();
	        while (oraQuery.Read())
	        {
	            newDataRow = (DataRow) dtSupplyLinksData.NewRow();
	            newDataRow["IS_RETURN"] = isReturn;
	            newDataRow["ENTRY_NO"] = entryNo;
	            newDataRow["DSL_ID"] = oraQuery["DSL_ID"];
	            newDataRow["SUPPLY_TYPE"] = oraQuery["SUPPLY_TYPE"];
	            newDataRow["SUPPLY_BASE_ID"] = oraQuery["SUPPLY_BASE_ID"];
	            newDataRow["SUPPLY_LOT_ID"] = oraQuery["SUPPLY_LOT_ID"];
	            newDataRow["SUPPLY_SPLIT_ID"] = oraQuery["SUPPLY_SPLIT_ID"];
	            newDataRow["SUPPLY_SUB_ID"] = oraQuery["SUPPLY_SUB_ID"];
	            newDataRow["SUPPLY_SEQ_NO"] = oraQuery["SUPPLY_SEQ_NO"];
	            newDataRow["SUPPLY_NO"] = oraQuery["SUPPLY_NO"];
	            newDataRow["LINK_ALLOCATED_QTY"] = oraQuery["LINK_ALLOCATED_QTY"];
	            newDataRow["LINK_RECEIVED_QTY"] = oraQuery["LINK_RECEIVED_QTY"];
	            newDataRow["LINK_ISSUED_QTY"] = oraQuery["LINK_ISSUED_QTY"];
	            // Allocated quantity for stock rows is the sum of the three committed columns; for
	            // example, committed 2, 3 and 0 give 5.
	            newDataRow["ALLOCATED_QTY"] = (oraQuery.ToDecimal("QTY1") + oraQuery.ToDecimal("QTY2")
	                    + oraQuery.ToDecimal("QTY3"));
	            // Stock rows report no fulfilled or received amount.
	            newDataRow["FULFILLED_QTY"] = 0;
	            newDataRow["PART_ID"] = oraQuery["PART_ID"];
	            newDataRow["DESIRED_QTY"] = oraQuery["DESIRED_QTY"];
	            newDataRow["RECEIVED_QTY"] = 0;
                // Stock rows carry no desired date, so in the date-ordered passes below their
                // position depends on how DataTable sorts a null date; DSL_ID breaks ties.
                newDataRow["DESIRED_RECV_DATE"] = Convert.DBNull;
	            dtSupplyLinksData.Rows.Add(newDataRow);
	        }
	        oraQuery.Dispose();

		    // The allocation starts from the full transaction quantity. A zero or negative
		    // quantity stops the first pass at once, and the later passes then do nothing.
		    decimal remainingQty = dAdjustQuantity;
		    decimal linkAvailableQTy, linkReceivedQty, linkIssuedQty;
		    // The empty filter selects every row currently in the result table, ordered by desired
		    // date and then DSL_ID. The selection has no ENTRY_NO condition, so it includes any
		    // rows added for earlier entries in the same execution.
		    foreach (DataRow dr in dtSupplyLinksData.Select("","DESIRED_RECV_DATE, DSL_ID"))
		    {
		        // Once the quantity is used up, the loop stops, and rows after that point keep
		        // ASSIGN_QTY, RECEIVE_QTY and OVER_ASSIGN_QTY unset.
		        if (remainingQty <= 0)
		        {
		            break;
                }
                // The return flag is read from the row, so a row loaded for another entry is
                // handled with its own flag.
                isReturn = dr.ToBoolean("IS_RETURN");
                linkIssuedQty = dr.ToDecimal("LINK_ISSUED_QTY");
                linkReceivedQty = dr.ToDecimal("LINK_RECEIVED_QTY");
                // For a return, a link can absorb what has been issued on it. Otherwise it can
                // absorb what it has received but not yet issued.
                if (isReturn)
                {
                    linkAvailableQTy = linkIssuedQty;
                }
                else
                {
                    linkAvailableQTy = linkReceivedQty - linkIssuedQty;
                }
                // Each row takes the smaller of its capacity and what remains. For example, with
                // 10 to assign and rows of capacity 4, 3 and 5, the rows get 4, 3 and 3, and the
                // last one leaves 0 remaining.
                if (remainingQty > linkAvailableQTy)
                {
                    remainingQty = remainingQty - linkAvailableQTy;
                }
                else
                {
                    linkAvailableQTy = remainingQty;
                    remainingQty = 0;
                }
                // Every visited row gets its assigned share, and its receive and over-assign
                // amounts are reset to 0 so the later passes start from known values.
                dr["ASSIGN_QTY"] = linkAvailableQTy;
                dr["RECEIVE_QTY"] = 0;
                dr["OVER_ASSIGN_QTY"] = 0;
		    }
		    // After the loop, isReturn holds the flag of the last row visited, or the request's
		    // own flag if no row was visited. Quantity left over for a non-return goes to work
		    // order and co-product links in a second pass.
		    if (remainingQty > 0 && !isReturn)
		    {
		        // Only WO and CP rows are visited, in the same date-then-DSL_ID order as the first
		        // pass.
		        foreach (DataRow dr in dtSupplyLinksData.Select("SUPPLY_TYPE IN ('WO', 'CP')", "DESIRED_RECV_DATE, DSL_ID"))
		        {
		            // Capacity here is what is allocated on the link but not yet received. For
		            // example, with 5 remaining, a row allocated 8 and received 6 takes 2, and a
		            // next row allocated 10 and received 4 takes the last 3.
		            linkAvailableQTy = dr.ToDecimal("LINK_ALLOCATED_QTY") - dr.ToDecimal("LINK_RECEIVED_QTY");
		            if (remainingQty > linkAvailableQTy)
		            {
		                remainingQty = remainingQty - linkAvailableQTy;
		            }
		            else
		            {
		                linkAvailableQTy = remainingQty;
		                remainingQty = 0;
		            }
                    // RECEIVE_QTY is replaced with this pass's share, while ASSIGN_QTY grows by
                    // the same amount on top of the first pass's value.
                    dr["RECEIVE_QTY"] = linkAvailableQTy;
                    dr["ASSIGN_QTY"] = dr.ToDecimal("ASSIGN_QTY") + linkAvailableQTy;
		            // The check comes after the update, so the row that uses up the quantity is
		            // still recorded.
		            if (remainingQty <= 0)
		            {
		                break;
		            }
		        }
		    }
            // Any quantity still left after both passes is recorded as over-assignment, whether or
            // not the request is a return.
            if (remainingQty > 0)
            {
		        // Only the first WO or CP row in date order receives the leftover, because the
		        // loop breaks after one row. If there are no such rows, the leftover is not
		        // written anywhere.
		        foreach (DataRow dr in dtSupplyLinksData.Select("SUPPLY_TYPE IN ('WO', 'CP')", "DESIRED_RECV_DATE, DSL_ID"))
		        {
		            dr["OVER_ASSIGN_QTY"] = remainingQty;
		            break;
		        }
            }
	    }
    
       }
}
