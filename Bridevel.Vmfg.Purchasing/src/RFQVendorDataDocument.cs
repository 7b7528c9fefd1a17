/*
 * Defines the storage layout and save rules behind RFQVendor: an RFQ_VENDOR table in the VMFG
 * schema with RFQ_VENDOR_QUOTE child lines, plus lookups that report named messages when they
 * fail. After a load it sets column defaults and the allowed STATUS codes for quote lines. During
 * save, each new or modified row is finalized by table. Vendor rows get a quoted date from their
 * RFQ. Quote lines are checked for price and currency and get a purchase unit from the matching
 * RFQ line.
 */
#region Using Directives
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Inventory;
#endregion

namespace Bridevel.Vmfg.Purchasing
{
	public class RFQVendorDataDocument : DataDocument
	{
		#region Constructors
		public RFQVendorDataDocument() : base()
		{
			TableDefinition parentTable;
			TableDefinition childTable;

			parentTable = this.DeclareTable("VMFG", "RFQ_VENDOR"
				,"RFQ_ID"
				,"VENDOR_ID"
				);

			// The child key repeats the parent's RFQ_ID and VENDOR_ID and adds RFQ_LINE_NO, so
			// quote lines of one vendor are told apart by line number.
			childTable = parentTable.AddChildTable("RFQ_VENDOR_QUOTE"
				,"RFQ_ID"
				,"VENDOR_ID"
				,"RFQ_LINE_NO"
				);
			
			// Each lookup maps a local column to a key column of another table and names the
			// message used when no match is found.
			parentTable.AddRelatedTable(null, "VMFG", "REQUEST_FOR_QUOTE", "RFQ_ID", "ID").NotFoundErrorMessageName = "RFQNotFound";
			parentTable.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID").NotFoundErrorMessageName = "VendorNotFound";
			parentTable.AddRelatedTable(null, "VMFG", "CONTACT", "CONTACT_ID", "ID").NotFoundErrorMessageName = "ContactNotFound";

			childTable.AddRelatedTable("LINE_VENDOR", "VMFG", "VENDOR", "VENDOR_ID", "ID").NotFoundErrorMessageName = "VendorNotFound";
			childTable.AddRelatedTable(null, "VMFG", "CURRENCY", "CURRENCY_ID", "ID").NotFoundErrorMessageName = "CurrencyNotFound";
			childTable.AddRelatedTable(null, "VMFG", "UNITS", "PURCHASE_UM", "UNIT_OF_MEASURE").NotFoundErrorMessageName = "UnitOfMeasureNotFound";
		}
		#endregion

		#region Events
		protected override void OnBeforeLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnBeforeLoad (dataSet, keyValues);
		}		

		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad (dataSet, keyValues);

			// DateTime.Now is evaluated once, here, so every quote line added after this load
			// defaults to the load time, not the moment the line is created.
			dataSet.Tables["RFQ_VENDOR_QUOTE"].Columns["STATUS_EFF_DATE"].DefaultValue = DateTime.Now;
			dataSet.Tables["RFQ_VENDOR_QUOTE"].Columns["DEF_UNIT_PRICE_CURR"].DefaultValue = 0;
			dataSet.Tables["RFQ_VENDOR_QUOTE"].Columns["DEFAULT_UNIT_PRICE"].DefaultValue = 0;
			DataColumn column = (DataColumn)dataSet.Tables["RFQ_VENDOR_QUOTE"].Columns["STATUS"];
			column.DefaultValue = "Q";
			// STATUS starts at Q and is limited to the four listed codes.
			column.RangeList = "A,W,P,Q";
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave (dataSet);
		}

		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);

			switch(tableName)
			{
				case "RFQ_VENDOR":
					// Unchanged rows skip finalization, so their RFQ is not reloaded.
					if( dataRow.IsNewOrModified )
					{
						this.FinalizeRfqVendor(dataRow);
					}
					break;

				case "RFQ_VENDOR_QUOTE":
					if( dataRow.IsNewOrModified )
					{
						this.FinalizeRfqVendorQuote(dataRow);
					}
					break;
			}
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave (dataSet);
		}
		#endregion

		#region Private
		/// <summary>
		/// Loads the parent request for quote and fails with RFQNotFound when it is missing. A
		/// blank QUOTED_DATE takes the RFQ's REQUEST_DATE, while a set one is kept.
		/// </summary>
		private void FinalizeRfqVendor(DataRow dataRow)
		{
			string rfqID = dataRow.ToString("RFQ_ID");

			RequestForQuote rfq = new RequestForQuote(this.databaseInstanceName);
			rfq.Load(rfqID);
			DataRow rfqRow = rfq.Row;

			if( rfqRow == null )
			{
				throw new UserException(this, "RFQNotFound", new object[] {rfqID});
			}

			if( dataRow.IsNull("QUOTED_DATE") )
			{
				dataRow["QUOTED_DATE"] = rfqRow["REQUEST_DATE"];
			}
		}

		/// <summary>
		/// Price and currency are checked before any lookup, so a line missing either fails without
		/// loading the RFQ.
		/// </summary>
		private void FinalizeRfqVendorQuote(DataRow dataRow)
		{
			if( dataRow.IsNull("DEFAULT_UNIT_PRICE") )
			{
				throw new UserException(this, "RFQVendorDefaultPriceReqd", new string[0]);
			}

			if( dataRow.IsNull("CURRENCY_ID") )
			{
				throw new UserException(this, "CurrencyIDRequired");
			}

			// Get the UM from the parent RFQ Line record.
			string rfqID = dataRow.ToString("RFQ_ID");
			string rfqLineNo = dataRow.ToString("RFQ_LINE_NO");

			RequestForQuote rfq = new RequestForQuote(this.databaseInstanceName);
			rfq.Load(rfqID);
			DataRow rfqRow = rfq.Row;
			if( rfqRow == null )
			{
				throw new UserException(this, "RFQNotFound", new object[] {rfqID});
			}
			
			bool lineFound = false;
			// Single quotes in the RFQ ID are doubled so the ID stays one string literal in the
			// filter expression.
			string findExpr = "RFQ_ID = '" + rfqID.Replace("'", "''") + "' and LINE_NO = " + rfqLineNo;
			// The first matching RFQ_LINE child supplies PURCHASE_UM only when the quote line has
			// none. Any match marks the line found, and no match raises RFQLineNotFound.
			foreach( DataRow rfqLineRow in rfqRow.GetChildRows("RFQ_LINE", findExpr) )
			{
				lineFound = true;
				if( dataRow.IsNull("PURCHASE_UM") )
				{
					dataRow["PURCHASE_UM"] = rfqLineRow["PURCHASE_UM"];
				}
			}

			if( ! lineFound )
			{
				throw new UserException(this, "RFQLineNotFound", new object[] {rfqID, rfqLineNo});
			}
		}
	
		private void FinalizeRfqLine(DataRow dataRow)
		{
			string partID = dataRow.ToString("PART_ID");
			string vendorPartID = dataRow.ToString("VENDOR_PART_ID");

			Part part = null;
			if( partID.Length > 0 )
			{
				part = new Part(this.databaseInstanceName);
				part.Find(partID);
				if( dataRow.IsNull("DESCRIPTION") )
				{
					dataRow["DESCRIPTION"] = part.Row["DESCRIPTION"];
				}

				if( dataRow.IsNull("PURCHASE_UM") )
				{
					dataRow["PURCHASE_UM"] = part.Row["STOCK_UM"];
				}

				if( vendorPartID.Length == 0 )
				{
					dataRow["VENDOR_PART_ID"] = partID;
				}
			}
		}

		#endregion
	}
}
