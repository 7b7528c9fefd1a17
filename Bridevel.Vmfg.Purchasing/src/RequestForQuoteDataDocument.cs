/*
 * Builds the data layer for requests for quote by declaring REQUEST_FOR_QUOTE with its site and
 * customer quote lookups and its RFQ_BINARY and RFQ_LINE children. Each line resolves its unit,
 * part, part-site, service and service-site, and has its own RFQ_LINE_BINARY children. After load,
 * the status column gets a default and an allowed list, and every line copies SITE_ID from its
 * parent. During save, new headers receive unique IDs, and new or modified headers, lines and
 * binary rows are filled with defaults.
 */
using System;
using System.EnterpriseServices;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Inventory;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Purchasing
{
	public class RequestForQuoteDataDocument : DataDocument
	{
		ApplGlobal applGlobal;
		/// <summary>
		/// Used only to finalize RFQ_BINARY and RFQ_LINE_BINARY rows in OnSaveRow.
		/// </summary>
		Utility    utility    = new Utility();

		public RequestForQuoteDataDocument()
		{
		}

        protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

			this.applGlobal = new ApplGlobal(databaseInstanceName);
			disposables.Add(this.applGlobal);
			this.applGlobal.Load();

			TableDefinition rfq = this.DeclareTable("VMFG", "REQUEST_FOR_QUOTE", new string[]{"ID"} );

			RelatedTableDefinition rfqSite = rfq.AddRelatedTable( null, "VMFG", "SITE" );
				rfqSite.NotFoundErrorMessageName = "SiteNotFound";
				// These relations set their parent and key columns through properties rather than
				// the constructor arguments used for PART_SITE and SERVICE_SITE.
				rfqSite.ParentColumnNames = CreateStringArray( new string[]{ "SITE_ID" }  );
				rfqSite.KeyColumnNames = CreateStringArray( new string[]{ "ID" } );

			RelatedTableDefinition customerQuote = rfq.AddRelatedTable( null, "VMFG", "QUOTE" );
				customerQuote.NotFoundErrorMessageName = "CustomerQuoteNotFound";
				// A customer quote is matched on both its ID and SITE_ID, so the quote must belong
				// to the same site as the RFQ.
				customerQuote.ParentColumnNames = CreateStringArray( new string[]{ "CUSTOMER_QUOTE_ID","SITE_ID" }  );
				customerQuote.KeyColumnNames = CreateStringArray( new string[]{ "ID","SITE_ID" } );

			rfq.AddChildTable( "RFQ_BINARY", new string[]{ "RFQ_ID","TYPE" } );

			TableDefinition rfqLine = rfq.AddChildTable( "RFQ_LINE", new string[]{ "RFQ_ID","LINE_NO" } );

			RelatedTableDefinition uom = rfqLine.AddRelatedTable( null, "VMFG", "UNITS" );
				uom.NotFoundErrorMessageName = "UnitOfMeasureNotFound";
				uom.ParentColumnNames = CreateStringArray( new string[]{ "PURCHASE_UM" } );
				uom.KeyColumnNames    = CreateStringArray( new string[]{ "UNIT_OF_MEASURE" } );
				uom.DataColumnNames   = CreateStringArray( new string[]{ "SCALE" } );

			RelatedTableDefinition part = rfqLine.AddRelatedTable( null, "VMFG", "PART" );
				part.NotFoundErrorMessageName = "PartNotFound";
				part.ParentColumnNames = CreateStringArray( new string[]{ "PART_ID" } );
				part.KeyColumnNames    = CreateStringArray( new string[]{ "ID" } );
				part.DataColumnNames   = CreateStringArray( new string[]{ "COMMODITY_CODE", "PRODUCT_CODE", "STOCK_UM",
					"HTS_CODE", "ORIG_COUNTRY_ID", "MATERIAL_CODE", "PIECE_TRACKED", "CONSUMABLE", "INVENTORY_LOCKED",
					"LENGTH_REQD", "WIDTH_REQD", "HEIGHT_REQD", "INSPECTION_REQD" } );

			// SITE_ID is added to lines because PART_SITE and SERVICE_SITE are keyed on PART_ID or
			// SERVICE_ID together with SITE_ID, and the value is copied from the parent in
			// OnAfterLoad and FinalizeRfqLine.
			rfqLine.AddColumn("SITE_ID",typeof(string));
			RelatedTableDefinition partSite = rfqLine.AddRelatedTable( null, "VMFG", "PART_SITE", 
				"PART_ID,SITE_ID", "PART_ID,SITE_ID",
				new string[]{ "UNIT_PRICE", "ORIG_COUNTRY_ID", "WHSALE_UNIT_COST",
								"UNIT_MATERIAL_COST", "UNIT_LABOR_COST", "UNIT_BURDEN_COST",
								"UNIT_SERVICE_COST", "BURDEN_PER_UNIT", "PURC_BUR_PER_UNIT",
								"BURDEN_PERCENT", "PURC_BUR_PERCENT"} );
			partSite.NotFoundErrorMessageName = "PartSiteNotFound";

			RelatedTableDefinition service = rfqLine.AddRelatedTable( null, "VMFG", "SERVICE" );
				service.ParentColumnNames = CreateStringArray( new string[]{ "SERVICE_ID" } );
				service.KeyColumnNames    = CreateStringArray( new string[]{ "ID" } );
				service.NotFoundErrorMessageName = "ServiceNotFound";
				service.DataColumnNames = CreateStringArray( new string[] {"DESCRIPTION", "VENDOR_ID", "VAT_CODE", "SERVICE_PART_ID" 
						, "USAGE_UM", "PLAN_TRANSIT_DAYS", "SCHEDULE_RANK", "RUN", "RUN_TYPE", "LOAD_SIZE_QTY", "MINIMUM_MOVE_QTY" } );

			RelatedTableDefinition serviceSite = rfqLine.AddRelatedTable( null, "VMFG", "SERVICE_SITE",
				"SERVICE_ID,SITE_ID","SERVICE_ID,SITE_ID",
				new string[]{ "VENDOR_ID", "EST_BASE_CHARGE",
								"EST_COST_PER_UNIT", "EST_MIN_CHARGE" } );
			serviceSite.NotFoundErrorMessageName = "ServiceSiteNotFound";

			rfqLine.AddChildTable( "RFQ_LINE_BINARY", new string[]{ "RFQ_ID","RFQ_LINE_NO","TYPE" } );

		}

		protected override void OnBeforeLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnBeforeLoad (dataSet, keyValues);
		}

		/// <summary>
		/// Rows loaded before this hook have no SITE_ID set on their lines, so the loop fills each
		/// one from its parent RFQ to let the site-keyed relations resolve.
		/// </summary>
		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad (dataSet, keyValues);

			// restrict the STATUS column value list on the REQUEST_FOR_QUOTE table to A, C, X
			DataColumn statusColumn = (DataColumn) dataSet.Tables["REQUEST_FOR_QUOTE"].Columns["STATUS"];
			statusColumn.DefaultValue = "A";
			// STATUS accepts only A, C or X, and new rows start as A.
			statusColumn.RangeList = "A,C,X";

			// assign rfqline site from parent rfq
			foreach ( DataRow dataRow in dataSet.Tables["RFQ_LINE"].Rows )
			{
				dataRow["SITE_ID"] = dataRow.GetParentRow( "RFQ_LINE" )["SITE_ID"];
			}
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
		}

		protected override void OnBeforeAutoNumberRow(string tableName, DataRow dataRow)
		{
			base.OnBeforeAutoNumberRow (tableName, dataRow);

			// Only REQUEST_FOR_QUOTE rows are numbered here.
			if ( tableName == "REQUEST_FOR_QUOTE" )
			{
				string nextID = "";
				string prefix, suffix;
				int numberLength;
				bool alphaPrefix;
				short precision;
				bool retryNeededForUnique = true;

				Query query = this.NewQuery();

				// The site-specific numbering overload is chosen when the table has a SITE_ID
				// column, whatever its value.
				if ( dataRow.Table.Columns.Contains( "SITE_ID" ) )
				{
					string siteID = dataRow.ToString( "SITE_ID" );
					query.Prepare( "select ID from VMFG.REQUEST_FOR_QUOTE where ID = ? ");
					try
					{
						// The sequence is advanced until the candidate ID is absent from
						// REQUEST_FOR_QUOTE, so numbers already in use are skipped rather than
						// reused.
						while ( retryNeededForUnique )
						{
							nextID = Dbms.GetNextNumberAndAdvance( databaseInstanceName, 
								"VMFG", "REQUEST_FOR_QUOTE", "ID",
								"GENERAL", siteID,
								out prefix, out suffix, out numberLength, out alphaPrefix, out precision );

							query.Parameters[0] = nextID;
							query.Execute();
							retryNeededForUnique = query.Read();
						}
					}
					finally
					{
						query.Dispose();
					}
				}
				else
				{
					query.Prepare( "select ID from VMFG.REQUEST_FOR_QUOTE where ID = ?" );
					try
					{
						while ( retryNeededForUnique )
						{
							nextID = Dbms.GetNextNumberAndAdvance( databaseInstanceName, 
								"VMFG", "REQUEST_FOR_QUOTE", "ID",
								"GENERAL",
								out prefix, out suffix, out numberLength, out alphaPrefix, out precision );

							query.Parameters[0] = nextID;
							query.Execute();
							retryNeededForUnique = query.Read();
						}
					}
					finally
					{
						query.Dispose();
					}
				}

				dataRow["ID"] = nextID;
			}
		}

		/// <summary>
		/// Unchanged rows are left alone, and new or modified rows are finalized according to their
		/// table.
		/// </summary>
		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);

			if ( tableName == "REQUEST_FOR_QUOTE" )
			{
				if ( dataRow.IsNewOrModified )
				{
					FinalizeRfq( dataRow );
				}
			}

			if ( tableName == "RFQ_LINE" )
			{
				if ( dataRow.IsNewOrModified )
				{
					FinalizeRfqLine( dataRow );
				}
			}

			if ( tableName == "RFQ_BINARY" || tableName == "RFQ_LINE_BINARY" )
			{
				if ( dataRow.IsNewOrModified )
				{
					this.utility.FinalizeBinary( dataRow );
				}
			}
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave (dataSet);
		}

		/// <summary>
		/// Only empty fields are filled: REQUEST_DATE becomes today's date and USER_ID becomes the
		/// instance's user ID, while values already set are kept.
		/// </summary>
		private void FinalizeRfq( DataRow dataRow )
		{
			// finalize the request date
			if ( dataRow.IsNull("REQUEST_DATE") )
			{
				dataRow["REQUEST_DATE"] = System.DateTime.Today;
			}

			// finalize the user id
			if ( dataRow.IsNull("USER_ID") )
			{
				Instance instance = Dbms.GetInstanceInfo( databaseInstanceName );
				dataRow["USER_ID"] = instance.UserID;
			}
		}

		/// <summary>
		/// When PART_ID is set, the part is looked up to fill an empty DESCRIPTION and PURCHASE_UM
		/// (from STOCK_UM), and an empty VENDOR_PART_ID takes the part ID, so part "A" with no
		/// vendor part gets "A". SITE_ID is then always overwritten from the parent RFQ, even with
		/// no part.
		/// </summary>
		private void FinalizeRfqLine( DataRow dataRow )
		{
			DataRow rfq = (DataRow) dataRow.GetParentRow( "RFQ_LINE" );

			string partID = dataRow.ToString("PART_ID");
			string vendorPartID = dataRow.ToString("VENDOR_PART_ID");

			Part part = null;
			if ( partID.Length > 0 )
			{
				part = new Part(databaseInstanceName);
				part.Find( partID );

				if ( dataRow.IsNull( "DESCRIPTION" ) )
				{
					dataRow["DESCRIPTION"] = part.Row["DESCRIPTION"];
				}

				if ( dataRow.IsNull( "PURCHASE_UM" ) )
				{
					dataRow["PURCHASE_UM"] = part.Row["STOCK_UM"];
				}

				if ( vendorPartID.Length == 0 )
				{
					dataRow["VENDOR_PART_ID"] = partID;
				}
			}

			dataRow["SITE_ID"] = rfq["SITE_ID"];
		}
	}
}
