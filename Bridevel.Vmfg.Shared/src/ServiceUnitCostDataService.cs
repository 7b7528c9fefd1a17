/*
 * Works out a unit cost, base charge, minimum charge and purchase quantity for each
 * SERVICE_UNIT_COST input row, and writes them as a SERVICE_UNIT_COST_RESULT row under the same
 * ENTRY_NO and SERVICE_ID. OnExecuteRow passes each input row to the private ServiceUnitCost
 * method. That method first tries the cost recorded for a work order operation and, only if none
 * is chosen, falls back to the vendor service quote price breaks. Break selection depends on
 * PurcQuoteType from ApplGlobal, and ServiceUnitofMeasureConv is called when the quote's purchase
 * unit differs from the usage unit.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
   //
   // DataService
   //
   public class ServiceUnitCostDataService : DataService
   {
      /// <summary>
      /// Rebuilt and refound at the start of every ServiceUnitCost call, and only its PurcQuoteType
      /// is read.
      /// </summary>
      private ApplGlobal applGlobal;

      public ServiceUnitCostDataService()
      {
         TableDefinition tableDefinition = this.DeclareService("SHARED", "SERVICE_UNIT_COST", 
            new string[]{"ENTRY_NO"});
						
         tableDefinition.AddColumn("ENTRY_NO", typeof(int));
         tableDefinition.AddColumn("TYPE", typeof(string));
         tableDefinition.AddColumn("BASE_ID", typeof(string));
         tableDefinition.AddColumn("LOT_ID", typeof(string));
         tableDefinition.AddColumn("SPLIT_ID", typeof(string));
         tableDefinition.AddColumn("SUB_ID", typeof(string));
         tableDefinition.AddColumn("OPER_SEQ_NO", typeof(int));
         tableDefinition.AddColumn("VENDOR_ID", typeof(string));
         tableDefinition.AddColumn("VENDOR_SERVICE_ID", typeof(string));
         tableDefinition.AddColumn("SERVICE_ID", typeof(string));
         tableDefinition.AddColumn("USAGE_UM", typeof(string));
         tableDefinition.AddColumn("FROM_QTY", typeof(Decimal));
         tableDefinition.AddColumn("QTY", typeof(Decimal));
         tableDefinition.AddColumn("TO_UM", typeof(string));
						
         // Result rows are keyed by ENTRY_NO and SERVICE_ID, the two columns ServiceUnitCost sets
         // before adding a row. A request for which no cost is found gets no result row.
         TableDefinition resultTableDefinition = tableDefinition.AddChildTable
            ("SERVICE_UNIT_COST_RESULT", new string[]{
                       "ENTRY_NO", "SERVICE_ID"});
         resultTableDefinition.AddColumn("ENTRY_NO", 
            typeof(int));
         resultTableDefinition.AddColumn("SERVICE_ID", 
            typeof(string));
         resultTableDefinition.AddColumn("UNIT_COST", 
            typeof(Decimal));
         resultTableDefinition.AddColumn("BASE_CHARGE", 
            typeof(Decimal));
         resultTableDefinition.AddColumn("MIN_CHARGE", 
            typeof(Decimal));
         resultTableDefinition.AddColumn("PURCHASE_QTY", 
            typeof(Decimal));
      }

      protected override void OnBeforeExecute(Bridevel.Data.DataSet dataSet)
      {
         base.OnBeforeExecute (dataSet);
      }

      protected override void OnExecuteRow(string tableName, Bridevel.Data.DataRow dataRow)
      {
         base.OnExecuteRow (tableName, dataRow);

         // Rows of any other table, including the result table, are handled only by the base
         // class.
         if (tableName == "SERVICE_UNIT_COST")
         {
            this.ServiceUnitCost(dataRow);
         }
      }

      protected override void OnAfterExecute(Bridevel.Data.DataSet dataSet)
      {
         base.OnAfterExecute (dataSet);
      }

      private void ServiceUnitCost(Bridevel.Data.DataRow dataRow)
      {
         applGlobal = new ApplGlobal (DatabaseInstanceName);
         applGlobal.Find ();
	 string strPurcQuoteType = applGlobal.PurcQuoteType;
	 
	 int    nEntryNo = dataRow.ToInt32("ENTRY_NO");
	 
	 string strType = dataRow.ToString("TYPE");
	 string strBaseId = dataRow.ToString("BASE_ID");
	 string strLotId = dataRow.ToString("LOT_ID");
	 string strSplitId = dataRow.ToString("SPLIT_ID");
	 string strSubId = dataRow.ToString("SUB_ID");
	 int nOperSeqNo = dataRow.ToInt32("OPER_SEQ_NO");
	 string strVendorId = dataRow.ToString("VENDOR_ID");
	 string strServiceId = dataRow.ToString("SERVICE_ID");
	 string strVendorServiceId = dataRow.ToString("VENDOR_SERVICE_ID");
	 string strUsageUm = dataRow.ToString("USAGE_UM");
	 decimal decQty = dataRow.ToDecimal("QTY");
	 // Starts equal to QTY and is changed only when a quote's purchase unit differs from the usage
	 // unit.
	 decimal decPurchaseQty = decQty;
	 decimal decUnitCost = 0.0M;
	 decimal decBaseCharge = 0.0M;
	 decimal decMinCharge = 0.0M;
	 
	 // Set by whichever source yields a cost. It both ends the method after the operation lookup
	 // and decides whether the final result row is written.
	 bool blnSrvOperFound = false;

	 DataTable serviceUnitCostRsltTable = (DataTable) dataRow.Table.DataSet.Tables["SERVICE_UNIT_COST_RESULT"];
	 DataRow resultRow;

	 //Read Operation Services
	 if ((strType.Length + strBaseId.Length + strLotId.Length + strSplitId.Length +
		strSubId.Length) > 0)
	 {
	    // The operation lookup runs when any of the five work order key parts is non-empty, since
	    // their length sum is zero only when all are empty. Rows come back largest QTY first,
	    // which the selection loop relies on.
	    Query theQuery = NewQuery();
	    DataSet dataSet = new DataSet();
	    
	    theQuery.Prepare(
	       "select QTY, " +
	       "UNIT_COST, " +
	       "BASE_CHARGE, " +
	       "MINIMUM_CHARGE " +
	       " from VMFG.OPER_SERVICE_COST " +
	       " where WORKORDER_TYPE = ? " +
	       " and WORKORDER_BASE_ID = ? " +
	       " and WORKORDER_LOT_ID = ? " +
	       " and WORKORDER_SPLIT_ID = ? " +
	       " and WORKORDER_SUB_ID = ? " +
	       " and OPERATION_SEQ_NO = ? " +
	       " order by WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID, OPERATION_SEQ_NO, QTY DESC "
	    );
	    theQuery.Parameters[0] = strType;
	    theQuery.Parameters[1] = strBaseId;
	    theQuery.Parameters[2] = strLotId;
	    theQuery.Parameters[3] = strSplitId;
	    theQuery.Parameters[4] = strSubId;
	    theQuery.Parameters[5] = nOperSeqNo;
	    theQuery.FillDataSet(dataSet, "OPER_SERVICE_COST" );
	    if (dataSet.Tables["OPER_SERVICE_COST"].Rows.Count > 0)
	       foreach (DataRow operServiceCostRow in dataSet.Tables["OPER_SERVICE_COST"].Rows)
	       {
	
		  // Costs are copied from every row visited, before the match test. So with no match the
		  // variables hold the last row's values, and the vendor quote path overwrites all three
		  // if it finds a quote.
		  decimal decOperSrvQty = operServiceCostRow.ToDecimal("QTY");
		  decUnitCost = operServiceCostRow.ToDecimal("UNIT_COST");
		  decBaseCharge = operServiceCostRow.ToDecimal("BASE_CHARGE");
		  decMinCharge = operServiceCostRow.ToDecimal("MINIMUM_CHARGE");
		
		  // With type B the first row whose QTY does not exceed the request wins: for breaks 100,
		  // 50 and 10, a request of 60 picks the 50 row. With type U the first row strictly below
		  // the request wins, so a request of 50 picks 10. Any other type never matches here.
		  if (strPurcQuoteType == "B")
		  {
		     if ((decOperSrvQty > decQty))
			continue;
		     blnSrvOperFound = true;
		     break;
		  }
		  else
		     if (strPurcQuoteType == "U" && decOperSrvQty < decQty )
		     {
		        blnSrvOperFound = true;
		        break;
		     }
	       }
	    
	    // Raises the base charge so the total reaches the minimum. For example, unit cost 2,
	    // quantity 10, base 5 and minimum 40 give a total of 25, so the base becomes 40 - 20 = 20.
	    if ((decUnitCost * decQty + decBaseCharge) < decMinCharge) 
	       decBaseCharge =  decMinCharge - decUnitCost * decQty;
	 }

	 // An operation cost found here is final: its result uses the requested QTY as PURCHASE_QTY
	 // and the vendor quote lookup is skipped.
	 if (blnSrvOperFound)
	 {
            resultRow = (DataRow) serviceUnitCostRsltTable.NewRow();
	    resultRow["ENTRY_NO"] = nEntryNo;
	    resultRow["SERVICE_ID"] = strServiceId;
	    serviceUnitCostRsltTable.Rows.Add (resultRow);

	    resultRow["UNIT_COST"] = decUnitCost;
	    resultRow["BASE_CHARGE"] = decBaseCharge;
	    resultRow["MIN_CHARGE"] = decMinCharge;
	    resultRow["PURCHASE_QTY"] = decQty;

	    return;
	 }

	 //Read Vendor/Service
	 if (strServiceId.Length > 0 || strVendorServiceId.Length > 0)
	 {
	    String strSql;
	    Query serviceCostQry = NewQuery();
	    DataSet serviceCostDS = new DataSet();
	    
	    // With no vendor service ID, or one equal to SERVICE_ID, the quote is reached through
	    // VENDOR_SERVICE by vendor and service. Otherwise VENDOR_SERV_QUOTE is read directly by
	    // vendor and vendor service ID.
	    if (strVendorServiceId.Length == 0 || strVendorServiceId.Equals(strServiceId))
	    {
	     strSql = "select DEFAULT_UNIT_PRICE, " +
		"QTY_BREAK_1,QTY_BREAK_2,QTY_BREAK_3,QTY_BREAK_4,QTY_BREAK_5,QTY_BREAK_6, " +
		"QTY_BREAK_7,QTY_BREAK_8,QTY_BREAK_9,QTY_BREAK_10,UNIT_PRICE_1, " +
		"UNIT_PRICE_2,UNIT_PRICE_3,UNIT_PRICE_4,UNIT_PRICE_5,UNIT_PRICE_6, " +
		"UNIT_PRICE_7,UNIT_PRICE_8,UNIT_PRICE_9,UNIT_PRICE_10,VQ.VENDOR_SERVICE_ID AS VENDOR_SERVICE_ID,VQ.PURCHASE_UM AS PURCHASE_UM, " +
		"BASE_CHARGE, " +
		"MINIMUM_CHARGE " +
		" from VMFG.VENDOR_SERVICE AS VS, VMFG.VENDOR_SERV_QUOTE AS VQ " +
		"  where VS.VENDOR_ID = ? and VS.SERVICE_ID = ? " +
		"and VQ.VENDOR_ID = VS.VENDOR_ID " +
		" and VQ.VENDOR_SERVICE_ID = VS.VENDOR_SERVICE_ID ";
	    serviceCostQry.Prepare(strSql);
	    serviceCostQry.Parameters[0] = strVendorId;
	    serviceCostQry.Parameters[1] = strServiceId;
	    }
	    else
	    {
	     strSql = "select DEFAULT_UNIT_PRICE,QTY_BREAK_1, " +
		"QTY_BREAK_2, QTY_BREAK_3, QTY_BREAK_4, QTY_BREAK_5, QTY_BREAK_6, " +
		"QTY_BREAK_7, QTY_BREAK_8, QTY_BREAK_9, QTY_BREAK_10, UNIT_PRICE_1, " +
		"UNIT_PRICE_2, UNIT_PRICE_3, UNIT_PRICE_4, UNIT_PRICE_5, UNIT_PRICE_6, " +
		"UNIT_PRICE_7, UNIT_PRICE_8, UNIT_PRICE_9, UNIT_PRICE_10, VENDOR_SERVICE_ID,PURCHASE_UM, " +
		"BASE_CHARGE,MINIMUM_CHARGE " +
		" from VMFG.VENDOR_SERV_QUOTE " +
		"  where VENDOR_ID = ? and VENDOR_SERVICE_ID = ?";
	    serviceCostQry.Prepare(strSql);
	    serviceCostQry.Parameters[0] = strVendorId;
	    serviceCostQry.Parameters[1] = strVendorServiceId;
	    }
	    
	    serviceCostQry.FillDataSet (serviceCostDS, "SERVICE_COST" );
	    // Each quote row recomputes every output value, so when several rows are returned the last
	    // one decides the result; neither query has an order by clause.
	    foreach (DataRow serviceCostRow in serviceCostDS.Tables["SERVICE_COST"].Rows)
	    {
	       decimal decDefUnitPrice = serviceCostRow.ToDecimal("DEFAULT_UNIT_PRICE");
	       decUnitCost = decDefUnitPrice;
	       
	       // An empty purchase unit is taken to be the usage unit, which skips the conversion
	       // below.
	       string strPurchaseUm = serviceCostRow.ToString("PURCHASE_UM");
	       if( strPurchaseUm.Length == 0 )
	          strPurchaseUm = strUsageUm;
	       
	       blnSrvOperFound = true;
	       
	       decimal[] ara_decOrdQty = new decimal[10];
	       decimal[] ara_decUnitPrice = new decimal[10];
	       ara_decOrdQty[0] = serviceCostRow.ToDecimal("QTY_BREAK_1");
	       ara_decUnitPrice[0] = serviceCostRow.ToDecimal("UNIT_PRICE_1");
	       ara_decOrdQty[1] = serviceCostRow.ToDecimal("QTY_BREAK_2");
	       ara_decUnitPrice[1] = serviceCostRow.ToDecimal("UNIT_PRICE_2");
	       ara_decOrdQty[2] = serviceCostRow.ToDecimal("QTY_BREAK_3");
	       ara_decUnitPrice[2] = serviceCostRow.ToDecimal("UNIT_PRICE_3");
	       ara_decOrdQty[3] = serviceCostRow.ToDecimal("QTY_BREAK_4");
	       ara_decUnitPrice[3] = serviceCostRow.ToDecimal("UNIT_PRICE_4");
	       ara_decOrdQty[4] = serviceCostRow.ToDecimal("QTY_BREAK_5");
	       ara_decUnitPrice[4] = serviceCostRow.ToDecimal("UNIT_PRICE_5");
	       ara_decOrdQty[5] = serviceCostRow.ToDecimal("QTY_BREAK_6");
	       ara_decUnitPrice[5] = serviceCostRow.ToDecimal("UNIT_PRICE_6");
	       ara_decOrdQty[6] = serviceCostRow.ToDecimal("QTY_BREAK_7");
	       ara_decUnitPrice[6] = serviceCostRow.ToDecimal("UNIT_PRICE_7");
	       ara_decOrdQty[7] = serviceCostRow.ToDecimal("QTY_BREAK_8");
	       ara_decUnitPrice[7] = serviceCostRow.ToDecimal("UNIT_PRICE_8");
	       ara_decOrdQty[8] = serviceCostRow.ToDecimal("QTY_BREAK_9");
	       ara_decUnitPrice[8] = serviceCostRow.ToDecimal("UNIT_PRICE_9");
	       ara_decOrdQty[9] = serviceCostRow.ToDecimal("QTY_BREAK_10");
	       ara_decUnitPrice[9] = serviceCostRow.ToDecimal("UNIT_PRICE_10");
	       // at this point all quote quantities are in purchase_um
	
	       // - If the purchase um and the base um are not the same, need
	       //   to convert the quote minimums quantities to the base um.
	
	       if (strPurchaseUm != strUsageUm)
	       {
	    	  // One converter and one input row (ENTRY_NO 1) are reused for all eleven
	    	  // conversions. The code reads CONVERT_UM_RESULT row i after the i-th Execute, so it
	    	  // depends on each call adding exactly one result row, in order.
	    	  ServiceUnitofMeasureConv uofmConversion = new ServiceUnitofMeasureConv(DatabaseInstanceName);
	    	  uofmConversion.Prepare();

	          DataRow uofmConversionDtRw = uofmConversion.NewInputRow(1);
	    	  
	    	  for (int i = 0; i < 10; i++)
	    	  {
	    		 uofmConversionDtRw["SERVICE_ID"] = strServiceId;
	    		 uofmConversionDtRw["FROM_UM"] = strPurchaseUm;
	    		 uofmConversionDtRw["TO_UM"]  = strUsageUm;
	    		 uofmConversionDtRw["FROM_QTY"] = ara_decOrdQty[i];
	    	     uofmConversion.Execute();
	    	
	             DataTable umDataTable = ((DataTable) (uofmConversion.Tables["CONVERT_UM_RESULT"]));
		      	 DataRow  umDataRow = (DataRow) umDataTable.Rows[i];
	             // Break quantities are turned from the purchase unit into the usage unit so they
	             // compare directly with QTY.
	             ara_decOrdQty[i] = umDataRow.ToDecimal("TO_QTY");
	    	  }

	    	  // The eleventh conversion runs the other way, turning the requested quantity from
	    	  // the usage unit into the purchase unit. Its result sits at position 10 and becomes
	    	  // PURCHASE_QTY.
	    	  uofmConversionDtRw["SERVICE_ID"] = strServiceId;
	    	  uofmConversionDtRw["TO_UM"] = strPurchaseUm;
	    	  uofmConversionDtRw["FROM_UM"]  = strUsageUm;
	    	  uofmConversionDtRw["FROM_QTY"] = decQty;
	    	  uofmConversion.Execute();
	    	  
	          DataTable purchaseUmTable = ((DataTable) (uofmConversion.Tables["CONVERT_UM_RESULT"]));
	          DataRow  purchaseUmRow = (DataRow) purchaseUmTable.Rows[10];
	          decPurchaseQty = purchaseUmRow.ToDecimal("TO_QTY");
	       }
	
	       // The Quote Break prices are the deault
	       // In case of MIN PO QTY, , prices for next lower qty  are used.
	       // In case of MAX PO QTY, , prices for next higher qty  are used.
	       if(strPurcQuoteType == "B") 
	          decUnitCost = decDefUnitPrice;
	       // Breaks are scanned from the tenth down, skipping any with a zero quantity or zero
	       // price. Take breaks 10, 50 and 100 priced 5, 4 and 3. Type B takes the highest break
	       // not above the request, so 60 gives 4. Any other type walks down through breaks at or
	       // above the request, keeps the last price taken, and stops at the first break below: 60
	       // gives 3 and 5 gives 5. If no break applies, the default price stays.
	       for (int i = 9; i >= 0 ;i--)
	       {
	          if (ara_decOrdQty[i] != 0 && ara_decUnitPrice[i] != 0)
	          {
	             if (strPurcQuoteType == "B")
	             {
	                if (ara_decOrdQty[i] > decQty)
	                  continue;
	                decUnitCost = ara_decUnitPrice[i];
	                break;
	             }
	             else
	             {
	                if (ara_decOrdQty[i] < decQty)
	                   break; 
	                decUnitCost = ara_decUnitPrice[i];
	             }
	          }
	       }

	 	   // Charges come straight from the quote; on this path the base charge is not raised
	 	   // toward the minimum.
	 	   decBaseCharge = serviceCostRow.ToDecimal("BASE_CHARGE");
	 	   decMinCharge = serviceCostRow.ToDecimal("MINIMUM_CHARGE");
	    }
	 }
	 // PURCHASE_QTY here is the request in the purchase unit when a conversion ran, otherwise QTY
	 // unchanged. If neither lookup found anything, no row is written for this ENTRY_NO.
	 if (blnSrvOperFound){
            resultRow = (DataRow) serviceUnitCostRsltTable.NewRow();
	    resultRow["ENTRY_NO"] = nEntryNo;
	    resultRow["SERVICE_ID"] = strServiceId;
	    serviceUnitCostRsltTable.Rows.Add (resultRow);

	    resultRow["UNIT_COST"] = decUnitCost;
	    resultRow["BASE_CHARGE"] = decBaseCharge;
       resultRow["MIN_CHARGE"] = decMinCharge;
 		 resultRow["PURCHASE_QTY"] = decPurchaseQty;
 	}
      }
   }
}
