/*
 * Converts a service quantity from one unit of measure to another and writes one CONVERT_UM_RESULT
 * row per SERVICE_CONVERT_UM input row. OnExecuteRow hands each input row to the private
 * ServiceUnitofMeasureConv method. That method looks up a factor, applies it, and rounds the
 * result to the scale of the target unit. Service-specific factors are tried before general unit
 * conversions, and a factor stored for the opposite direction is applied by dividing.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
   //
   // DataService
   //
   public class ServiceUnitofMeasureConvDataService : DataService
   {
      public ServiceUnitofMeasureConvDataService()
      {
         TableDefinition tableDefinition = this.DeclareService("SHARED", "SERVICE_CONVERT_UM", 
            new string[]{"ENTRY_NO"});
						
         tableDefinition.AddColumn("ENTRY_NO", typeof(int));
         tableDefinition.AddColumn("SERVICE_ID", typeof(string));
         tableDefinition.AddColumn("FROM_QTY", typeof(Decimal));
         tableDefinition.AddColumn("FROM_UM", typeof(string));
         tableDefinition.AddColumn("TO_UM", typeof(string));
						
         // Result rows are keyed by ENTRY_NO, SERVICE_ID and TO_UM, the three values copied from
         // the input row.
         TableDefinition resultTableDefinition = tableDefinition.AddChildTable
            ("CONVERT_UM_RESULT", new string[]{
                       "ENTRY_NO", "SERVICE_ID","TO_UM"});
         resultTableDefinition.AddColumn("ENTRY_NO", 
            typeof(int));
         resultTableDefinition.AddColumn("TO_UM", 
            typeof(string));
         resultTableDefinition.AddColumn("TO_QTY", 
            typeof(Decimal));
         resultTableDefinition.AddColumn("SERVICE_ID", 
            typeof(string));
      }

      protected override void OnBeforeExecute(Bridevel.Data.DataSet dataSet)
      {
         base.OnBeforeExecute (dataSet);
      }

      protected override void OnExecuteRow(string tableName, Bridevel.Data.DataRow dataRow)
      {
         base.OnExecuteRow (tableName, dataRow);
         if (tableName == "SERVICE_CONVERT_UM")
         {
            this.ServiceUnitofMeasureConv(dataRow);
         }
      }

      protected override void OnAfterExecute(Bridevel.Data.DataSet dataSet)
      {
         base.OnAfterExecute (dataSet);
      }

      private void ServiceUnitofMeasureConv(Bridevel.Data.DataRow dataRow)
      {
	 decimal decFromQty = 0.0000000M;
	 Int32 nScale = 0;
	 decimal decFactor = 0.0000000M;
	 decimal decToConvQty  = 0.0000000M;
	 bool blnConversionNeeded = true;
	 bool blnFactorFound = false;
	 bool blnReverseFactor = false;

	 int    nEntryNo = dataRow.ToInt32("ENTRY_NO");
	 decFromQty = dataRow.ToDecimal("FROM_QTY");
	 string strServiceId = dataRow.ToString("SERVICE_ID");
	 string strFromUm = dataRow.ToString("FROM_UM");
	 string strToUm = dataRow.ToString("TO_UM");
	
	 decToConvQty = decFromQty;
	 
	 // No conversion is done when the units match or no service is given. The factor is then 1, so
	 // the zero-factor check below does not fire and FROM_QTY comes back unrounded.
	 if(strFromUm.Equals(strToUm))    
	   blnConversionNeeded = false;
	 
	 if ( strServiceId.Length == 0)
	   blnConversionNeeded = false;
	
	 DataTable serviceUoMConvRsltTable = (DataTable) dataRow.Table.DataSet.Tables["CONVERT_UM_RESULT"];
	 DataRow resultRow;
	 
	 if (!blnConversionNeeded)
	   decFactor = 1;
	 else
	 {
	    //Get SCALE of units which we want to convert to 
	    Query theQuery = NewQuery();
	    DataSet dataSet = new DataSet();
	    theQuery.Prepare("select *  from VMFG.UNITS where UNIT_OF_MEASURE = ? ");
	    theQuery.Parameters[0] = strToUm;
	    theQuery.FillDataSet(dataSet, "UNITS" );
	    // The target unit must exist in UNITS before any factor is looked up, and its SCALE sets
	    // how many decimals are kept.
	    if (dataSet.Tables["UNITS"].Rows.Count <= 0)
	       throw new UserException(this, "UnitOfMeasureNotFound", new object[] {strToUm});
	    nScale = ((DataRow)(dataSet.Tables["UNITS"].Rows[0])).ToInt32("SCALE");
	
	    //Find conversion factor for SERVICE   
	    theQuery.Prepare("select * from VMFG.SERVICE_UNIT_CONV where SERVICE_ID = ? and FROM_UM = ? and TO_UM = ?");
	    theQuery.Parameters[0] = strServiceId;
	    theQuery.Parameters[1] = strFromUm;
	    theQuery.Parameters[2] = strToUm;
	    theQuery.FillDataSet(dataSet, "SERVICE_UNIT_CONV" );
	    if (dataSet.Tables["SERVICE_UNIT_CONV"].Rows.Count > 0)
	    {
	       decFactor = ((DataRow)(dataSet.Tables["SERVICE_UNIT_CONV"].Rows[0])).ToDecimal("CONVERSION_FACTOR");  
	       blnFactorFound = true;
	       blnReverseFactor = false;
	    }
	    else
	    {    // try reverse..
	       theQuery.Prepare("select * from VMFG.SERVICE_UNIT_CONV where SERVICE_ID = ? and FROM_UM = ? and TO_UM = ?");
	       theQuery.Parameters[0] = strServiceId;
	       theQuery.Parameters[1] = strToUm;
	       theQuery.Parameters[2] = strFromUm;
	       theQuery.FillDataSet(dataSet, "SERVICE_UNIT_CONV" );
	       if (dataSet.Tables["SERVICE_UNIT_CONV"].Rows.Count > 0)
	       {
	          decFactor = ((DataRow)(dataSet.Tables["SERVICE_UNIT_CONV"].Rows[0])).ToDecimal("CONVERSION_FACTOR");  
	          blnFactorFound = true;
	          blnReverseFactor = true;
	       }
	       else
	       {
	         //Find conversion factor for UNIT_OF_MEASURE
	         theQuery.Prepare("select * from VMFG.UNITS_CONVERSION where " +
	                             " FROM_UM = ? and TO_UM = ?");
                 theQuery.Parameters[0] = strFromUm;
	         theQuery.Parameters[1] = strToUm;
	         theQuery.FillDataSet(dataSet, "UNITS_CONVERSION" );
	         if (dataSet.Tables["UNITS_CONVERSION"].Rows.Count > 0)
	         {
	            decFactor = ((DataRow)(dataSet.Tables["UNITS_CONVERSION"].Rows[0])).ToDecimal("CONVERSION_FACTOR");  
	            blnFactorFound = true;
	            blnReverseFactor = false;
	         }
	         else
	         {
	           //Find reverse conversion factor for UNIT_OF_MEASURE
	           theQuery.Prepare("select * from VMFG.UNITS_CONVERSION where " +
	                             " FROM_UM = ? and TO_UM = ?");
                   theQuery.Parameters[0] = strToUm;
	           theQuery.Parameters[1] = strFromUm;
	           theQuery.FillDataSet(dataSet, "UNITS_CONVERSION" );
	           if (dataSet.Tables["UNITS_CONVERSION"].Rows.Count > 0)
	           {
	              decFactor = ((DataRow)(dataSet.Tables["UNITS_CONVERSION"].Rows[0])).ToDecimal("CONVERSION_FACTOR");  
	              blnFactorFound = true;
	              blnReverseFactor = true;
	           }
	         }
	       
	       }
	    }
	 }
	
	 // Finding no factor, or a stored factor of zero, raises UMConversionFailed; the zero check
	 // also keeps the reverse case from dividing by zero.
	 if (!blnFactorFound & blnConversionNeeded)
	   throw new UserException(this, "UMConversionFailed");
	 if (decFactor == 0)
	   throw new UserException(this, "UMConversionFailed");
	       
	 if (blnConversionNeeded)
	 {
	     // A reverse factor was stored for TO_UM to FROM_UM, so it divides: with a stored factor
	     // of 12, 24 of FROM_UM becomes 2.
	     if (blnReverseFactor)
	        decToConvQty = decFromQty / decFactor; 
	     else
	        decToConvQty = decFromQty * decFactor; 
	           
	     // Round decToConvQty to SCALE digits: add a small bias,
	     // then truncate.
	               
	     double dvFactor = 1;
	     for (int i = 0; i < nScale; i++)
	        dvFactor = dvFactor * 10;
	              
	     // The bias is just under half a unit in the last kept digit, so exact halves round down.
	     // With SCALE 2, 3.14159 + 0.004999 = 3.146589, times 100 gives 314.6589, truncated to
	     // 314, so 3.14. Likewise 3.1451 gives 3.15, but 3.145 gives 3.14.
	     double dvBias = (double)(0.4999 / dvFactor);
	               
	     decToConvQty = decToConvQty + (decimal)dvBias;
	     decToConvQty = decToConvQty * (decimal)dvFactor;
	     decToConvQty = Decimal.Truncate(decToConvQty);
	     decToConvQty = decToConvQty / (decimal)dvFactor;
	 }
	
         // One result row is added per call, with every column set before Rows.Add.
         resultRow = (DataRow) serviceUoMConvRsltTable.NewRow();

	 resultRow["ENTRY_NO"] = nEntryNo;
	 resultRow["SERVICE_ID"] = strServiceId;
	 resultRow["TO_UM"] = strToUm;
	 resultRow["TO_QTY"] = decToConvQty;
         serviceUoMConvRsltTable.Rows.Add (resultRow);
	                 
      } 
   }
}
