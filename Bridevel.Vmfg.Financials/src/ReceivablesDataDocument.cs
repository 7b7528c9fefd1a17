/*
 * Loads, defaults, validates and saves an invoice in VMFG.RECEIVABLE together with its lines, its
 * GL distribution rows and its related lookups, and adapts the table layout to the dataspace
 * version held in ApplGlobal. OnBeforeAll declares the tables and lookups and records whether
 * SITE_ID or ENTITY_ID identifies the ledger owner. OnAfterLoad sets defaults and allowed values,
 * and OnBeforeSave prepares the updaters that the later save hooks share. During the save,
 * OnSaveRow finalizes each changed invoice and its lines and rebuilds its distribution entries in
 * memory through FindOrAdd. OnAfterSave then writes those entries as new unposted RECEIVABLE_DIST
 * rows, so the fields filled by earlier hooks are read by later ones.
 */
using System;
using System.EnterpriseServices;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Math;
using Bridevel.BusinessLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Financials
{
	/// <remarks>
	/// Receivables data document class.
	/// </remarks>
	internal class ReceivablesDataDocument : DataDocument
	{
		internal enum Action
		{
			Nothing,
			Insert,
			Update,
			Delete
		}	
		
		/// <summary>
		/// Loaded in OnBeforeAll. Its DataspaceVersion picks the schema branch in every hook, and
		/// OnBeforeSave stores the invoice's entity in its EntityID.
		/// </summary>
		ApplGlobal applGlobal;
		/// <summary>
		/// Created anew in each OnBeforeSave and loaded per invoice in OnSaveRow with that
		/// invoice's SITE_ID or ENTITY_ID. It supplies the default receivable, revenue, commission
		/// and deferred revenue accounts.
		/// </summary>
		GLInterfaceAccounts glInterface;
		/// <summary>
		/// In-memory set of distribution entries, built by FindOrAdd during OnSaveRow and written
		/// by SaveReceivableDist in OnAfterSave.
		/// </summary>
		_ReceivableDist receivableDist;
		/// <summary>
		/// Deletes the unposted ('U') distribution rows of one invoice before they are rebuilt.
		/// </summary>
		Updater updaterReceivableDist;
		/// <summary>
		/// Inserts one RECEIVABLE_DIST row for each entry of receivableDist.
		/// </summary>
		Updater updaterReceivableDist2;
		/// <summary>
		/// Detaches billing rows from an invoice that is being voided.
		/// </summary>
		Updater updaterCustLineBilling;
		/// <summary>
		/// Clears PREPAY_INVOICE_ID on other invoices that point at an invoice being voided.
		/// </summary>
		Updater updaterReceivable;
		Utility utility = new Utility();
		/// <summary>
		/// Set in OnBeforeAll to "ENTITY_ID" before dataspace 7.1.0 and to "SITE_ID" from 7.1.0 on.
		/// It is spliced into SQL and used as the column read for the ledger owner, so it stays
		/// empty until OnBeforeAll has run.
		/// </summary>
		string siteEntityColName = "";


		public ReceivablesDataDocument()
		{
		}

		/// <summary>
		/// Declares RECEIVABLE keyed by INVOICE_ID with its lookups and child tables. Each lookup
		/// names the error message to use when the referenced row is missing. The branches below
		/// treat the result of CompareDataspaceVersions as -1, 0 or 1 for lower, equal or higher.
		/// </summary>
		protected override void OnBeforeAll()
		{
			base.OnBeforeAll ();


			//
			// VMFG:RECEIVABLE
			//

			applGlobal = new ApplGlobal (DatabaseInstanceName);
			// Added to disposables, the same list this document uses for glInterface and
			// receivableDist.
			disposables.Add (applGlobal);
			applGlobal.Load();

			TableDefinition receivableTable = DeclareTable ("VMFG", "RECEIVABLE", "INVOICE_ID");

			RelatedTableDefinition customerRelatedTable = receivableTable.AddRelatedTable (null, "VMFG", "CUSTOMER", "CUSTOMER_ID", "ID");
			// These customer columns become readable on the invoice row as VMFG:CUSTOMER:<column>,
			// and SetTerms and FinalizeReceivable read them under those names. Any column removed
			// from a list here must therefore also be removed there. On exactly 6.1.3 the list
			// includes ENTITY_ID.
			if ( CompareDataspaceVersions (applGlobal.DataspaceVersion, "6.1.3") == 0 )
			{
				// version 6.1.3 only
				customerRelatedTable.DataColumnNames = DataDocument.CreateStringArray (
					"SALESREP_ID",
					"TERMS_NET_TYPE",
					"TERMS_NET_DAYS",
					"TERMS_NET_DATE",
					"TERMS_DISC_TYPE",
					"TERMS_DISC_DAYS",
					"TERMS_DISC_DATE",
					"TERMS_DISC_PERCENT",
					"TERMS_DESCRIPTION",
					"FREIGHT_TERMS",
					"DEF_TRANS_CURRENCY",
					"CURRENCY_ID",
					"ENTITY_ID",
					"DEF_RECV_ACCT_ID",
					"VAT_BOOK_CODE_I",
					"VAT_BOOK_CODE_M",
					"VAT_EXEMPT",
					"VAT_DISCOUNTED");
			}

			// Versions above 6.1.3 add VAT_ALWAYS_DISC, VAT_CODE and VAT_OVERRIDE_SEQ and a sales
			// rep lookup. From 7.1.0 the customer's ENTITY_ID is left out, because the entity then
			// comes from the site lookup.
			if ( CompareDataspaceVersions (applGlobal.DataspaceVersion, "6.1.3") == 1 )
			{
				// version 7.0.0 and/or 7.1.0
				if ( CompareDataspaceVersions (applGlobal.DataspaceVersion, "7.1.0") >= 0 )
				{
					// 7.1.0 only
					customerRelatedTable.DataColumnNames = DataDocument.CreateStringArray (
						"SALESREP_ID",
						"TERMS_NET_TYPE",
						"TERMS_NET_DAYS",
						"TERMS_NET_DATE",
						"TERMS_DISC_TYPE",
						"TERMS_DISC_DAYS",
						"TERMS_DISC_DATE",
						"TERMS_DISC_PERCENT",
						"TERMS_DESCRIPTION",
						"FREIGHT_TERMS",
						"DEF_TRANS_CURRENCY",
						"CURRENCY_ID",
						"DEF_RECV_ACCT_ID",
						"VAT_BOOK_CODE_I",
						"VAT_BOOK_CODE_M",
						"VAT_EXEMPT",
						"VAT_DISCOUNTED",
						"VAT_ALWAYS_DISC",
						"VAT_CODE",
						"VAT_OVERRIDE_SEQ");
				}
				else
				{
					// 7.0.0 only
					customerRelatedTable.DataColumnNames = DataDocument.CreateStringArray (
						"SALESREP_ID",
						"TERMS_NET_TYPE",
						"TERMS_NET_DAYS",
						"TERMS_NET_DATE",
						"TERMS_DISC_TYPE",
						"TERMS_DISC_DAYS",
						"TERMS_DISC_DATE",
						"TERMS_DISC_PERCENT",
						"TERMS_DESCRIPTION",
						"FREIGHT_TERMS",
						"DEF_TRANS_CURRENCY",
						"CURRENCY_ID",
						"ENTITY_ID",
						"DEF_RECV_ACCT_ID",
						"VAT_BOOK_CODE_I",
						"VAT_BOOK_CODE_M",
						"VAT_EXEMPT",
						"VAT_DISCOUNTED",
						"VAT_ALWAYS_DISC",
						"VAT_CODE",
						"VAT_OVERRIDE_SEQ");
				}

				// Sales rep lookup with explicit parent and key columns, so the invoice's
				// SALESREP_ID is checked against SALES_REP.ID.
				RelatedTableDefinition salesrepRelatedTable = receivableTable.AddRelatedTable (null, "VMFG", "SALES_REP");
				salesrepRelatedTable.NotFoundErrorMessageName = "SalesrepNotFound";
				salesrepRelatedTable.ParentColumnNames = DataObject.CreateStringArray ("SALESREP_ID");
				salesrepRelatedTable.KeyColumnNames = DataObject.CreateStringArray ("ID");
			}

			customerRelatedTable.NotFoundErrorMessageName = "CustomerNotFound";

			// Below 7.1.0 the invoice row carries ENTITY_ID directly. From 7.1.0 it carries
			// SITE_ID instead, and ENTITY_ID becomes an added column that OnAfterLoad fills from
			// the site lookup.
			if ( CompareDataspaceVersions (applGlobal.DataspaceVersion, "7.1.0") == -1 )
			{
				RelatedTableDefinition entityRelatedTable = receivableTable.AddRelatedTable (null, "VMFG", "ENTITY", "ENTITY_ID", "ID");
				entityRelatedTable.NotFoundErrorMessageName = "EntityNotFound";
				siteEntityColName = "ENTITY_ID";
			}
			else
			{
				RelatedTableDefinition siteRelatedTable = receivableTable.AddRelatedTable (null, "VMFG", "SITE", "SITE_ID", "ID", "ENTITY_ID", "SITE_NAME");
				siteRelatedTable.NotFoundErrorMessageName = "SiteNotFound";
				siteEntityColName = "SITE_ID";
				receivableTable.AddColumn("ENTITY_ID", typeof(string));
				// Chained lookup whose parent column is the site lookup's ENTITY_ID value.
				// ACCOUNTING_ENTITY is therefore resolved through the site, not through a column
				// stored on the invoice.
				RelatedTableDefinition entitySiteRelatedTable = receivableTable.AddRelatedTable (null, "VMFG", "ACCOUNTING_ENTITY", "VMFG:SITE:ENTITY_ID", "ID", "ENTITY_NAME");
				entitySiteRelatedTable.NotFoundErrorMessageName = "AccountingEntityNotFound";
			}

			RelatedTableDefinition currencyRelatedTable = receivableTable.AddRelatedTable (null, "VMFG", "CURRENCY", "CURRENCY_ID", "ID");
			currencyRelatedTable.NotFoundErrorMessageName = "CurrencyNotFound";

			// The extra where clause excludes orders with STATUS 'X', the status the save logic
			// treats as void.
			RelatedTableDefinition prepayOrderRelatedTable = receivableTable.AddRelatedTable (null, "VMFG", "CUSTOMER_ORDER");
			prepayOrderRelatedTable.NotFoundErrorMessageName = "PrepayOrderNotFound";
			prepayOrderRelatedTable.AdditionalWhereClause = "STATUS <> 'X'";
			prepayOrderRelatedTable.NotAvailableErrorMessageName = "PrepayOrderInvalid";
			prepayOrderRelatedTable.ParentColumnNames = DataObject.CreateStringArray ("PREPAY_ORDER_ID");
			prepayOrderRelatedTable.KeyColumnNames = DataObject.CreateStringArray ("ID");
			prepayOrderRelatedTable.DataColumnNames = DataObject.CreateStringArray ("STATUS", "CUSTOMER_ID");

			// Self-lookup: PREPAY_INVOICE_ID must name another receivable whose STATUS is not 'X'.
			// FinalizeReceivableDist later reads the invoices that point back at this one to move
			// deferred revenue.
			RelatedTableDefinition prepayInvoiceRelatedTable = receivableTable.AddRelatedTable (null, "VMFG", "RECEIVABLE");
			prepayInvoiceRelatedTable.NotFoundErrorMessageName = "PrepayInvoiceNotFound";
			prepayInvoiceRelatedTable.AdditionalWhereClause = "STATUS <> 'X'";
			prepayInvoiceRelatedTable.NotAvailableErrorMessageName = "PrepayInvoiceInvalid";
			prepayInvoiceRelatedTable.ParentColumnNames = DataObject.CreateStringArray ("PREPAY_INVOICE_ID");
			prepayInvoiceRelatedTable.KeyColumnNames = DataObject.CreateStringArray ("INVOICE_ID");
			prepayInvoiceRelatedTable.DataColumnNames = DataObject.CreateStringArray ("STATUS", "CUSTOMER_ID");

			// The receivable GL account must not be a summary account; rows with SUMMARY_ACCOUNT
			// 'Y' are filtered out.
			RelatedTableDefinition recvGLAcctIDRelatedTable = receivableTable.AddRelatedTable (null, "VMFG", "ACCOUNT");
			recvGLAcctIDRelatedTable.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
												   
			recvGLAcctIDRelatedTable.NotFoundErrorMessageName = "ReceivableGLAcctIDNotFound";
			recvGLAcctIDRelatedTable.NotAvailableErrorMessageName = "ReceivableGLAcctIDInvalid";
			recvGLAcctIDRelatedTable.ParentColumnNames = DataObject.CreateStringArray ("RECV_GL_ACCT_ID");
			recvGLAcctIDRelatedTable.KeyColumnNames = DataObject.CreateStringArray ("ID");
			recvGLAcctIDRelatedTable.DataColumnNames = DataObject.CreateStringArray ("TYPE", "SUMMARY_ACCOUNT");

			// The terms lookup is declared only from 7.0.0 on.
			if ( CompareDataspaceVersions (applGlobal.DataspaceVersion, "7.0.0") >= 0 )
			{
				RelatedTableDefinition termsRelatedTable = receivableTable.AddRelatedTable (null, "VMFG", "TERMS", "TERMS_ID", "ID");
				termsRelatedTable.NotFoundErrorMessageName = "TermsNotFound";
			}

			// Child tables keyed by INVOICE_ID plus the named column. OnSaveRow finishes
			// RECEIVABLE_BINARY rows through Utility.FinalizeBinary.
			receivableTable.AddChildTable("RECEIVABLE_BINARY", "INVOICE_ID", "TYPE");
			receivableTable.AddChildTable("RECEIVABLE_CURR", "INVOICE_ID", "CURRENCY_ID");
			receivableTable.AddChildTable("RECEIVABLE_SCHED", "INVOICE_ID", "PROMISE_DATE");

			//
			// VMFG:RECEIVABLE_LINE
			//
			TableDefinition receivableLineTable = receivableTable.AddChildTable ("RECEIVABLE_LINE", "INVOICE_ID", "LINE_NO");

			// The line lookups pull data from the customer order, the order line and the shipper
			// line. The shipper line key maps the line's PACKLIST_LINE_NO to SHIPPER_LINE.LINE_NO.
			RelatedTableDefinition custOrderRelatedTable = receivableLineTable.AddRelatedTable (null, "VMFG", "CUSTOMER_ORDER");
			custOrderRelatedTable.ParentColumnNames = DataObject.CreateStringArray ("CUST_ORDER_ID");
			custOrderRelatedTable.KeyColumnNames = DataObject.CreateStringArray ("ID");
			custOrderRelatedTable.DataColumnNames = DataObject.CreateStringArray ("CONTACT_HONORIFIC", "CONTACT_LAST_NAME", "CONTACT_FIRST_NAME", "CONTACT_INITIAL", "CONTACT_PHONE", "CONTACT_FAX", "SALESREP_ID", "TERRITORY", "CUSTOMER_PO_REF", "SHIP_TO_ADDR_NO", "SHIPTO_ID", "SALES_TAX_GROUP_ID");
			custOrderRelatedTable.NotFoundErrorMessageName = "CustOrderNotFound";
												  
			RelatedTableDefinition custOrderLineRelatedTable = receivableLineTable.AddRelatedTable (null, "VMFG", "CUST_ORDER_LINE");
			custOrderLineRelatedTable.ParentColumnNames = DataObject.CreateStringArray ("CUST_ORDER_ID", "CUST_ORDER_LINE_NO");
			custOrderLineRelatedTable.KeyColumnNames = DataObject.CreateStringArray ("CUST_ORDER_ID", "LINE_NO");
			custOrderLineRelatedTable.DataColumnNames = DataObject.CreateStringArray ("SHIPTO_ID");
			custOrderLineRelatedTable.NotFoundErrorMessageName = "CustOrderLineNotFound";

			RelatedTableDefinition shipperLineRelatedTable = receivableLineTable.AddRelatedTable (null, "VMFG", "SHIPPER_LINE");
			shipperLineRelatedTable.ParentColumnNames = DataObject.CreateStringArray ("CUST_ORDER_ID", "CUST_ORDER_LINE_NO", "PACKLIST_ID", "PACKLIST_LINE_NO");
			shipperLineRelatedTable.KeyColumnNames = DataObject.CreateStringArray ("CUST_ORDER_ID", "CUST_ORDER_LINE_NO", "PACKLIST_ID", "LINE_NO");
			shipperLineRelatedTable.DataColumnNames = DataObject.CreateStringArray ("USER_SHIPPED_QTY");
			shipperLineRelatedTable.NotFoundErrorMessageName = "ShipperLineNotFound";

			// Two ACCOUNT lookups sit on the same line, given the distinct first arguments "GL"
			// and "VAT". Each excludes summary accounts.
			RelatedTableDefinition glAcctIDRelatedTable = receivableLineTable.AddRelatedTable ("GL", "VMFG", "ACCOUNT");
			glAcctIDRelatedTable.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
			glAcctIDRelatedTable.NotFoundErrorMessageName = "GLAcctIDNotFound";
			glAcctIDRelatedTable.NotAvailableErrorMessageName = "GLAcctIDInvalid";
			glAcctIDRelatedTable.ParentColumnNames = DataObject.CreateStringArray ("GL_ACCOUNT_ID");
			glAcctIDRelatedTable.KeyColumnNames = DataObject.CreateStringArray ("ID");
			glAcctIDRelatedTable.DataColumnNames = DataObject.CreateStringArray ("TYPE", "SUMMARY_ACCOUNT");

			RelatedTableDefinition vatGlAcctIDRelatedTable = receivableLineTable.AddRelatedTable ("VAT", "VMFG", "ACCOUNT");
			vatGlAcctIDRelatedTable.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
			vatGlAcctIDRelatedTable.NotFoundErrorMessageName = "VatGLAcctIDNotFound";
			vatGlAcctIDRelatedTable.NotAvailableErrorMessageName = "VatGLAcctIDInvalid";
			vatGlAcctIDRelatedTable.ParentColumnNames = DataObject.CreateStringArray ("VAT_GL_ACCT_ID");
			vatGlAcctIDRelatedTable.KeyColumnNames = DataObject.CreateStringArray ("ID");
			vatGlAcctIDRelatedTable.DataColumnNames = DataObject.CreateStringArray ("TYPE", "SUMMARY_ACCOUNT");

			RelatedTableDefinition vatCategoryRelatedTable = receivableLineTable.AddRelatedTable (null, "VMFG", "VAT_CATEGORY", "VAT_CATEGORY", "ID");
			vatCategoryRelatedTable.NotFoundErrorMessageName = "VatCategoryNotFound";

			//
			// VMFG:RECEIVABLE_DIST
			//
			receivableTable.AddChildTable("RECEIVABLE_DIST", "INVOICE_ID", "DIST_NO", "ENTRY_NO", "CURRENCY_ID");
			
			//
			// VMFG:RECEIVABLE_SHARE
			//
			if ( CompareDataspaceVersions (applGlobal.DataspaceVersion, "6.1.3") == 1 )
			{
				// Sales share rows are declared only above 6.1.3.
				receivableTable.AddChildTable("RECEIVABLE_SHARE", "INVOICE_ID", "SHARE_SALESREP_ID");
			}
													   
		}

		/// <summary>
		/// Assigns INVOICE_ID to new RECEIVABLE rows. Each pass takes and advances the next number
		/// from the GENERAL generator, then probes VMFG.RECEIVABLE for that value, repeating while
		/// it already exists. If the generator yields 1005 and 1005 exists, the loop takes the next
		/// value and checks again. The generator's out values are not read here.
		/// </summary>
		protected override void OnBeforeAutoNumberRow(string tableName, Bridevel.Data.DataRow dataRow)
		{
			base.OnBeforeAutoNumberRow (tableName, dataRow);

			if ( tableName == "RECEIVABLE" )
			{
				string column = null;
				string generationKey = null;
				int numberRangeSize = 0;
				bool endOfSeed = false;
				short numberOfRetries = 0;
				bool foundKey = true;
				String newInvoiceID = "";

				Bridevel.Data.Query query = NewQuery();
				// set the siteID for GetNextNumberAndAdvance if site function enabled
				if ( dataRow.Table.Columns.Contains("SITE_ID") )
				{
					string siteID = dataRow.ToString("SITE_ID");
					query.Prepare ("select INVOICE_ID from VMFG.RECEIVABLE where INVOICE_ID = ? ");
					try
					{
						while ( foundKey == true )
						{
							// Get next invoice number for site function.
							newInvoiceID = Bridevel.Data.Dbms.GetNextNumberAndAdvance(this.databaseInstanceName, "VMFG", "RECEIVABLE", "INVOICE_ID", "GENERAL", siteID, out generationKey, out column, out numberRangeSize, out endOfSeed, out numberOfRetries);

							query.Parameters[0] = newInvoiceID;
							query.Execute();
							// Read returns true when the probe found a row, meaning the number is
							// taken, and that keeps the loop going.
							foundKey = query.Read();
						}
					}
					finally 
					{
						// Disposed in finally, so a failing generator or query still releases the
						// query.
						query.Dispose();
					}


				}
				else
				{
					query.Prepare ("select INVOICE_ID from VMFG.RECEIVABLE where INVOICE_ID = ?");
					try
					{
						while ( foundKey == true )
						{
							// Get next invoice number (non-site function).
							newInvoiceID = Bridevel.Data.Dbms.GetNextNumberAndAdvance(this.databaseInstanceName, "VMFG", "RECEIVABLE", "INVOICE_ID", "GENERAL", out generationKey, out column, out numberRangeSize, out endOfSeed, out numberOfRetries);

							query.Parameters[0] = newInvoiceID;
							query.Execute();
							foundKey = query.Read();
						}
					}
					finally 
					{
						query.Dispose();
					}

				}
				// Both branches arrive here with the first number not found in RECEIVABLE, and it
				// overwrites any INVOICE_ID the row held.
				dataRow["INVOICE_ID"] = newInvoiceID;
			}
		}
		

		protected override void OnAfterLoad (DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad (dataSet, keyValues);
			
			DataColumn columnObjectType;

			dataSet.Tables [ "RECEIVABLE" ].Columns [ "TOTAL_AMOUNT" ].DefaultValue = 0;
			dataSet.Tables [ "RECEIVABLE" ].Columns [ "PAID_AMOUNT" ].DefaultValue = 0;
			dataSet.Tables [ "RECEIVABLE" ].Columns [ "DISCOUNT_GIVEN" ].DefaultValue = 0;
			dataSet.Tables [ "RECEIVABLE" ].Columns [ "COMM_PAID_AMOUNT" ].DefaultValue = 0;

			columnObjectType = (DataColumn)dataSet.Tables [ "RECEIVABLE" ].Columns [ "TYPE" ];
			columnObjectType.DefaultValue = "I";
			columnObjectType.RangeList = "I,M,U";
			
			columnObjectType = (DataColumn)dataSet.Tables [ "RECEIVABLE" ].Columns [ "STATUS" ];
			columnObjectType.DefaultValue = "A";			              
			columnObjectType.RangeList = "A,X";

			columnObjectType = (DataColumn)dataSet.Tables [ "RECEIVABLE" ].Columns [ "FREIGHT_TERMS" ];
			columnObjectType.DefaultValue = "B";		              	
			columnObjectType.RangeList = "B,P,C";

			((DataColumn)dataSet.Tables [ "RECEIVABLE" ].Columns [ "TERMS_DISC_TYPE" ]).RangeList = "A,M,D,N,E"; 
			((DataColumn)dataSet.Tables [ "RECEIVABLE" ].Columns [ "TERMS_NET_TYPE" ]).RangeList = "A,M,D,N,E,I";

			columnObjectType = (DataColumn)dataSet.Tables [ "RECEIVABLE" ].Columns [ "MARKED_FOR_PURGE" ];
			columnObjectType.DefaultValue = "N";		              	
			columnObjectType.RangeList = "N,Y";

			dataSet.Tables [ "RECEIVABLE" ].Columns [ "BUY_RATE" ].DefaultValue = 1;
			dataSet.Tables [ "RECEIVABLE" ].Columns [ "SELL_RATE" ].DefaultValue = 1;

			columnObjectType = (DataColumn)dataSet.Tables [ "RECEIVABLE" ].Columns [ "USER_EXCH_RATE" ];
			columnObjectType.DefaultValue = "N";		              	
			columnObjectType.RangeList = "N,Y";

			// Commission percent defaults to 0 and is bounded from 0 to 100.
			// FinalizeReceivableDist divides it by 100.
			columnObjectType = (DataColumn)dataSet.Tables [ "RECEIVABLE_LINE" ].Columns [ "COMMISSION_PCT" ];
			columnObjectType.DefaultValue = 0;
			columnObjectType.RangeHigh = "100";
			columnObjectType.RangeLow = "0";
			
			dataSet.Tables [ "RECEIVABLE_LINE" ].Columns [ "AMOUNT" ].DefaultValue = 0;

			// The prepay applied columns exist only from 7.0.0, so their defaults are set only
			// there.
			if ( CompareDataspaceVersions (applGlobal.DataspaceVersion, "7.0.0") >= 0 )
			{
				dataSet.Tables [ "RECEIVABLE_LINE" ].Columns [ "PREPAY_APPLIED_AMT" ].DefaultValue = 0.0;
				dataSet.Tables [ "RECEIVABLE_LINE" ].Columns [ "PREPAY_APPLIED_VAT" ].DefaultValue = 0.0;
			}

			// Setting the ENTITY_ID for all the RECEIVABLE rows to the ENTITY_ID from the related SITE table
			if ( CompareDataspaceVersions (applGlobal.DataspaceVersion, "7.1.0") >= 0 )
			{
				// From 7.1.0 ENTITY_ID is copied from the site lookup, so OnBeforeSave and the
				// finalize steps can read it like a stored column.
				foreach (DataRow row in dataSet.Tables ["RECEIVABLE"].Rows)
				{
					row ["ENTITY_ID"] = row ["VMFG:SITE:ENTITY_ID"];
				}
			}
		}

		/// <summary>
		/// Runs before the rows are saved. It records the entity, fills missing SITE_ID on
		/// distribution rows, and creates glInterface and the updaters that OnSaveRow and
		/// OnAfterSave use. Only the first RECEIVABLE row supplies the entity and the site, so the
		/// data set is expected to hold at least one invoice.
		/// </summary>
		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave (dataSet);
			applGlobal.EntityID = dataSet.Tables ["RECEIVABLE"].Rows [0] ["ENTITY_ID"].ToString ();

			// In the site layout a blank SITE_ID falls back to the entity ID. That value is
			// stamped on every distribution row whose SITE_ID is DBNull, and rows that already
			// hold a site keep it.
			if (siteEntityColName == "SITE_ID")
			{
				string siteID;

				siteID = dataSet.Tables ["RECEIVABLE"].Rows [0] ["SITE_ID"].ToString ();
				if (siteID.Length == 0)
				{
					siteID = applGlobal.EntityID;
				}
				
				foreach (DataRow row in dataSet.Tables ["RECEIVABLE_DIST"].Rows)
				{
					if (row["SITE_ID"] == System.DBNull.Value)
					{
						row["SITE_ID"] = siteID;
					}
				}
			}
		
			glInterface = new GLInterfaceAccounts(DatabaseInstanceName);
			disposables.Add (glInterface);

			//
			// Create Updater objects
			//
			updaterReceivableDist2 = NewUpdater("RECEIVABLE_DIST");
			// The column list ends with SITE_ID or ENTITY_ID, depending on siteEntityColName. The
			// twelve placeholders match the twelve parameters set in SaveReceivableDist.
			updaterReceivableDist2.Prepare (
				"insert into RECEIVABLE_DIST " +
				" (INVOICE_ID, DIST_NO, ENTRY_NO, " +
				"AMOUNT, AMOUNT_TYPE, GL_ACCOUNT_ID, NATIVE_AMOUNT, " +
				"  POSTING_DATE, POSTING_STATUS, " + siteEntityColName + ", CURRENCY_ID, NATIVE) " +
				" values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?) " +
				"");


			// Prepared on every save, before FindOrAdd adds any rows to it.
			receivableDist = new _ReceivableDist(DatabaseInstanceName);
			disposables.Add (receivableDist);
			receivableDist.Prepare ();

			updaterReceivableDist = NewUpdater("RECEIVABLE_DIST");
			// Only unposted ('U') rows are deleted. Posted ('P') rows stay in the table, and
			// FinalizeReceivableDist reverses them in memory.
			updaterReceivableDist.Prepare (
				"delete from " +
				" RECEIVABLE_DIST " +
				" where INVOICE_ID = ? and POSTING_STATUS = 'U' " +
				"");

			updaterCustLineBilling = NewUpdater("CUST_LINE_BILLING");
			// Frees the CUST_LINE_BILLING rows tied to the invoice and resets their triggered flag
			// and date.
			updaterCustLineBilling.Prepare (
				"update CUST_LINE_BILLING set INVOICE_ID = NULL, TRIGGERED_FLAG = 'N', TRIGGERED_DATE" +
				"\t= null where INVOICE_ID = ?" +	
				"");

			updaterReceivable = NewUpdater("RECEIVABLE");
			updaterReceivable.Prepare (
				"update RECEIVABLE set PREPAY_INVOICE_ID = NULL where PREPAY_INVOICE_ID = ?" +	
				"");
		}
		

		/// <summary>
		/// Unchanged rows are skipped. For an invoice, the GL interface is loaded for its site or
		/// entity first, because FinalizeReceivable and the line and distribution steps read
		/// default accounts from it. Lines are finalized before FinalizeReceivableDist so that the
		/// accounts they default are in place when the entries are built.
		/// </summary>
		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);

			if (!dataRow.IsNewOrModified)
			{
				return;
			}
			
			if (tableName == "RECEIVABLE")
			{
				glInterface.Load(dataRow.ToString (siteEntityColName));
				FinalizeReceivable (dataRow);
				foreach (DataRow lineRow in dataRow.GetChildRows("RECEIVABLE_LINE"))
				{
					if (lineRow.IsNewOrModified)
					{
						FinalizeReceivableLine (lineRow);
					}
				}
				FinalizeReceivableDist (dataRow);
			}

			// Line rows are also finalized when saved on their own. FinalizeReceivableLine fills
			// only empty VAT and GL fields, apart from clearing VAT_CODE when new VAT is disabled.
			if (tableName == "RECEIVABLE_LINE")
			{
				FinalizeReceivableLine (dataRow);
			}
			
			if (tableName == "RECEIVABLE_BINARY")
			{
				utility.FinalizeBinary (dataRow);
			}
		}

		/// <summary>
		/// Distribution entries are inserted only after every row has been saved.
		/// </summary>
		protected override void OnAfterSave (DataSet dataSet)
		{
			base.OnAfterSave (dataSet);
			SaveReceivableDist(dataSet);
		}

		/// <summary>
		/// Matches each in-memory entry to its invoice by INVOICE_ID and inserts it with
		/// POSTING_STATUS 'U' and NATIVE 'Y'. The same AMOUNT is written as both AMOUNT and
		/// NATIVE_AMOUNT, and POSTING_DATE and CURRENCY_ID come from the invoice rather than the
		/// entry. Every entry is inserted, including ones whose amount netted to zero in FindOrAdd.
		/// dataSet.Tables[0] is read as the RECEIVABLE table.
		/// </summary>
		private void SaveReceivableDist(DataSet dataSet)
		{
			foreach (DataRow dataRowReceivable in dataSet.Tables[ 0 ].Select(null, "INVOICE_ID ASC"))
			{
				foreach (DataRow dataRowReceivableDist in receivableDist.Tables[0].Select(null, "DIST_NO, ENTRY_NO ASC"))
				{
					if (!dataRowReceivableDist.ToString("INVOICE_ID").Equals(dataRowReceivable.ToString("INVOICE_ID")))
						continue;
					updaterReceivableDist2.Parameters[0] = dataRowReceivable["INVOICE_ID"];
					updaterReceivableDist2.Parameters[1] = dataRowReceivableDist["DIST_NO"];
					updaterReceivableDist2.Parameters[2] = dataRowReceivableDist["ENTRY_NO"];
					updaterReceivableDist2.Parameters[3] = dataRowReceivableDist["AMOUNT"];
					updaterReceivableDist2.Parameters[4] = dataRowReceivableDist["TYPE"];
					updaterReceivableDist2.Parameters[5] = dataRowReceivableDist["GL_ACCT_ID"];
					updaterReceivableDist2.Parameters[6] = dataRowReceivableDist["AMOUNT"];
					updaterReceivableDist2.Parameters[7] = dataRowReceivable["POSTING_DATE"];
					updaterReceivableDist2.Parameters[8] = "U";
					// The entry's ENTITY_ID holds the site or entity value passed to FindOrAdd,
					// and it fills whichever column siteEntityColName named.
					updaterReceivableDist2.Parameters[9] = dataRowReceivableDist["ENTITY_ID"];
					updaterReceivableDist2.Parameters[10] = dataRowReceivable["CURRENCY_ID"];
					updaterReceivableDist2.Parameters[11] = "Y";
					updaterReceivableDist2.Execute();
				}
			}
		}

		/// <summary>
		/// Fills each empty terms, freight and currency field from the customer lookup and leaves
		/// values already on the invoice alone. Currency tries DEF_TRANS_CURRENCY first, then the
		/// customer's CURRENCY_ID. If both are empty, CURRENCY_ID stays null and, below 7.1.0,
		/// FinalizeReceivable falls back to the system currency.
		/// </summary>
		private void SetTerms(DataRow dataRow)
		{
			if (dataRow.IsNull("TERMS_NET_TYPE"))
			{
				dataRow["TERMS_NET_TYPE"] = dataRow["VMFG:CUSTOMER:TERMS_NET_TYPE"];
			}
			if (dataRow.IsNull("TERMS_NET_DAYS"))
			{
				dataRow["TERMS_NET_DAYS"] = dataRow["VMFG:CUSTOMER:TERMS_NET_DAYS"];
			}
			if (dataRow.IsNull("TERMS_NET_DATE"))
			{
				dataRow["TERMS_NET_DATE"] = dataRow["VMFG:CUSTOMER:TERMS_NET_DATE"];
			}
			if (dataRow.IsNull("TERMS_DISC_TYPE"))
			{
				dataRow["TERMS_DISC_TYPE"] = dataRow["VMFG:CUSTOMER:TERMS_DISC_TYPE"];
			}
			if (dataRow.IsNull("TERMS_DISC_DAYS"))
			{
				dataRow["TERMS_DISC_DAYS"] = dataRow["VMFG:CUSTOMER:TERMS_DISC_DAYS"];
			}
			if (dataRow.IsNull("TERMS_DISC_DATE"))
			{
				dataRow["TERMS_DISC_DATE"] = dataRow["VMFG:CUSTOMER:TERMS_DISC_DATE"];
			}
			if (dataRow.IsNull("TERMS_DISC_PERCENT"))
			{
				dataRow["TERMS_DISC_PERCENT"] = dataRow["VMFG:CUSTOMER:TERMS_DISC_PERCENT"];
			}
			if (dataRow.IsNull("TERMS_DESCRIPTION"))
			{
				dataRow["TERMS_DESCRIPTION"] = dataRow["VMFG:CUSTOMER:TERMS_DESCRIPTION"];
			}
			if (dataRow.IsNull("FREIGHT_TERMS"))
			{
				dataRow["FREIGHT_TERMS"] = dataRow["VMFG:CUSTOMER:FREIGHT_TERMS"];
			}
			if (dataRow.IsNull("CURRENCY_ID"))
			{
				dataRow["CURRENCY_ID"] = dataRow["VMFG:CUSTOMER:DEF_TRANS_CURRENCY"];
			}
			if (dataRow.IsNull("CURRENCY_ID"))
			{
				dataRow["CURRENCY_ID"] = dataRow["VMFG:CUSTOMER:CURRENCY_ID"];
			}

			// The customer's ENTITY_ID is used only below 7.1.0; from 7.1.0 the entity comes from
			// the site.
			if (CompareDataspaceVersions (applGlobal.DataspaceVersion, "7.1.0") == -1)
			{
				if (dataRow.IsNull("ENTITY_ID"))
				{
					dataRow["ENTITY_ID"] = dataRow["VMFG:CUSTOMER:ENTITY_ID"];
				}
			}
		}
		
		/// <summary>
		/// Validates and defaults one invoice row. Amounts are checked against the lines first,
		/// then terms and dates are defaulted, so a posting date exists before the open-period
		/// check. A voided invoice with a VOID_DATE posts on that date. New invoices stop after the
		/// period check, while existing ones are also tested against the posted and printed locks.
		/// </summary>
		private void FinalizeReceivable(DataRow dataRow)
		{
			ValidateReceivableAmounts (dataRow);

			SetTerms (dataRow);

			// Validate Posting date, etc.
			Query query = NewQuery();
			DataSet accountPeriodDataSet = new DataSet ();

			try
			{
				string sql;

				if (dataRow.IsNull("USER_ID"))
				{
					Instance instanceInfo = Dbms.GetInstanceInfo(databaseInstanceName);
					dataRow["USER_ID"] = instanceInfo.UserID;
				}
				if (dataRow.IsNull("INVOICE_DATE"))
				{
					dataRow["INVOICE_DATE"] = DateTime.Today;
				}
				if (dataRow.IsNull("POSTING_DATE"))
				{
					dataRow["POSTING_DATE"] = dataRow["INVOICE_DATE"];
				}
				if (dataRow.ToString("STATUS") == "X" && dataRow.IsNotNull("VOID_DATE"))
				{
					dataRow["POSTING_DATE"] = dataRow["VOID_DATE"];
				}

				// Below 7.1.0, a missing entity and currency fall back to the manufacturing entity
				// and the system currency from ApplGlobal.
				if (CompareDataspaceVersions (applGlobal.DataspaceVersion, "7.1.0") == -1)
				{
					if (dataRow.IsNull("ENTITY_ID"))
					{
						dataRow["ENTITY_ID"] = applGlobal.MfgEntityID;
					}
					if (dataRow.IsNull("CURRENCY_ID"))
					{
						dataRow["CURRENCY_ID"] = applGlobal.SystemCurrencyID;
					}
				}
				// The receivable account is taken from the invoice, else from the customer's
				// default, else from the GL interface's receivables account.
				if (dataRow.IsNull("RECV_GL_ACCT_ID"))
				{
					dataRow["RECV_GL_ACCT_ID"] = dataRow["VMFG:CUSTOMER:DEF_RECV_ACCT_ID"];
				}
				if (dataRow.IsNull("RECV_GL_ACCT_ID"))
				{
					dataRow["RECV_GL_ACCT_ID"] = glInterface.ReceivablesAcctID;
				}

				sql = string.Empty;
				// The posting date must fall inside an active (STATUS 'A') accounting period,
				// filtered by site from 7.1.0. Otherwise ReceivablesInvalidPostingDate is raised
				// with the date.
				if (CompareDataspaceVersions (applGlobal.DataspaceVersion, "7.1.0") >= 0)
				{
					sql = "select STATUS from VMFG.ACCOUNT_PERIOD " + 
						" where BEGIN_DATE <= ? and END_DATE >= ? and STATUS = 'A' and SITE_ID = ? ";
				}
				else
				{
					sql = "select STATUS from VMFG.ACCOUNT_PERIOD " + 
						" where BEGIN_DATE <= ? and END_DATE >= ? and STATUS = 'A' ";
				}
				query.Prepare (sql);
				query.Parameters[0] = dataRow["POSTING_DATE"];
				query.Parameters[1] = dataRow["POSTING_DATE"];
				if (CompareDataspaceVersions (applGlobal.DataspaceVersion, "7.1.0") >= 0)
				{
					query.Parameters[2] = dataRow["SITE_ID"];
				}
				query.FillDataSet(accountPeriodDataSet, "ACCOUNT_PERIOD");
				if (accountPeriodDataSet.Tables["ACCOUNT_PERIOD"].Rows.Count == 0)
				{
					throw new UserException (this, "ReceivablesInvalidPostingDate", new object[] { dataRow.ToDateTime("POSTING_DATE").ToShortDateString() });
				}

				// Validate element data
				if (dataRow.IsNew)
				{
					return;
				}
				
				bool postingStatus = false;
				bool modifiedAccounting = false;
				bool printedStatus = false;
				string batchID = "";
				string invoiceID = dataRow.ToString ("INVOICE_ID");

				// The posting state and batch come from the first returned distribution row only.
				// POSTING_STATUS 'P' on that row marks the invoice as posted.
				query.Prepare ("select BATCH_ID, POSTING_STATUS from VMFG.RECEIVABLE_DIST " + 
					" where INVOICE_ID = ? ");
				query.Parameters[0] = invoiceID;
				query.FillDataSet(accountPeriodDataSet, "RECEIVABLE_DIST");
				if (accountPeriodDataSet.Tables["RECEIVABLE_DIST"].Rows.Count != 0)
				{
					DataRow accountPeriodRow = (DataRow)accountPeriodDataSet.Tables["RECEIVABLE_DIST"].Rows[0];
					postingStatus = (accountPeriodRow.ToString("POSTING_STATUS") == "P");
					batchID = accountPeriodRow.ToString("BATCH_ID");
				}

				// A change to any of these fields counts as an accounting change. Such a change is
				// rejected once the invoice is posted or printed.
				if (dataRow.IsChangedValue("RECV_GL_ACCT_ID") ||
					dataRow.IsChangedValue("INVOICE_DATE") ||
					dataRow.IsChangedValue("TYPE") ||
					dataRow.IsChangedValue("CURRENCY_ID") ||
					dataRow.IsChangedValue("PREPAY_ORDER_ID") ||
					dataRow.IsChangedValue("PREPAY_INVOICE_ID") ||
					dataRow.IsChangedValue("ENTITY_ID") ||
					dataRow.IsChangedValue("TOTAL_AMOUNT"))
				{
					modifiedAccounting = true;
				}

				// While the data set's SYNCHRONIZING property is true, the printed lock is
				// ignored. Otherwise a non-null PRINTED_DATE marks the invoice as printed.
				object syncProp = dataRow.Table.DataSet.ExtendedProperties ["SYNCHRONIZING"];
				if (syncProp != null && (bool)syncProp)
				{
					printedStatus = false;
				}
				else if (dataRow.IsNotNull("PRINTED_DATE"))
				{
					printedStatus = true;
				}

				// Voiding releases the billing rows and the prepay references through the updaters
				// prepared in OnBeforeSave. These run before the lock checks below.
				if (dataRow.ToString("STATUS") == "X")
				{
					updaterCustLineBilling.Parameters[0] = dataRow["INVOICE_ID"];
					updaterCustLineBilling.Execute ();

					updaterReceivable.Parameters[0] = dataRow["INVOICE_ID"];
					updaterReceivable.Execute ();
				}

				// Posted takes precedence over printed, and the posted message carries the batch
				// ID.
				if (postingStatus && modifiedAccounting)
				{
					throw new UserException (this, "ReceivableAlreadyPosted", new object[] { batchID });
				}
				else if (printedStatus && modifiedAccounting)
				{
					throw new UserException (this, "ReceivableAlreadyPrinted");
				}

				// Return if void
				if (dataRow.ToString("STATUS") == "X" && dataRow.IsNotNull("VOID_DATE"))
				{
					// A void with a date stops here, so its POSTING_DATE, set from VOID_DATE
					// above, is not checked against the locks.
					return;
				}

				// For a row that has not returned above, moving the posting date is rejected once
				// the invoice is posted or printed.
				if (postingStatus && dataRow.IsChangedValue("POSTING_DATE"))
				{
					throw new UserException (this, "ReceivableAlreadyPosted", new object[] { batchID });
				}
				else if (printedStatus && dataRow.IsChangedValue("POSTING_DATE"))
				{
					throw new UserException (this, "ReceivableAlreadyPrinted");
				}
			}
			finally
			{
				accountPeriodDataSet.Dispose ();
				query.Dispose ();
			}
		}

		/// <summary>
		/// Sums AMOUNT plus VAT_AMOUNT over the non-deleted lines and requires exact equality with
		/// TOTAL_AMOUNT. Lines of 100 + 20 VAT and 50 + 0 give 170: a total of 170 passes, while
		/// 169.99 raises ReceivablesTotalMismatch with both numbers. An invoice with no lines
		/// passes only with a total of 0.
		/// </summary>
		private void ValidateReceivableAmounts(DataRow dataRow)
		{
			decimal total = dataRow.ToDecimal ("TOTAL_AMOUNT");
			decimal newTotal = new decimal (0.0);
			foreach (DataRow child in dataRow.GetChildRows ("RECEIVABLE_LINE"))
			{
				if (!child.IsDeleted)
				{
					newTotal += child.ToDecimal ("AMOUNT") + child.ToDecimal ("VAT_AMOUNT");
				}
			}
			if (total != newTotal)
			{
				throw new UserException (this, "ReceivablesTotalMismatch", new object[] { total, newTotal });
			}
		}
		
		/// <summary>
		/// Defaults the VAT and revenue fields on one line. With new VAT disabled, VAT_CODE is
		/// cleared. Otherwise the code must exist in VMFG.VAT and supplies VAT_PERCENT and
		/// VAT_GL_ACCT_ID where the line has none. An empty GL_ACCOUNT_ID takes the GL interface's
		/// revenue account, so glInterface must already be loaded for the invoice.
		/// </summary>
		private void FinalizeReceivableLine(DataRow dataRow)
		{
			Query query = NewQuery();
			DataSet vatCodeDataSet = new DataSet();

			try
			{
				DataRow receivableRow = (DataRow)dataRow.GetParentRow("RECEIVABLE_LINE");

				if (!applGlobal.NewVatEnabled)
				{
					dataRow["VAT_CODE"] = DBNull.Value;
				}

				if (!dataRow.IsNull("VAT_CODE"))
				{
					query.Prepare ("select TAX_PERCENT, TAX_GL_ACCT_ID " + 
						" from VMFG.VAT " + 
						" where CODE = ? ");
					query.Parameters[0] = dataRow["VAT_CODE"];
					query.FillDataSet(vatCodeDataSet, "VAT_CODE");
					if (vatCodeDataSet.Tables["VAT_CODE"].Rows.Count == 0)
					{
						throw new UserException (this, "VatCodeNotFound", new object[] { dataRow.ToString("VAT_CODE") });
					}

					DataRow vatCodeRow = (DataRow)vatCodeDataSet.Tables["VAT_CODE"].Rows[0];
					if (dataRow.IsNull("VAT_PERCENT"))
					{
						dataRow["VAT_PERCENT"] = vatCodeRow["TAX_PERCENT"];
					}
					if (dataRow.IsNull("VAT_GL_ACCT_ID"))
					{
						dataRow["VAT_GL_ACCT_ID"] = vatCodeRow["TAX_GL_ACCT_ID"];
					}
				}

				if (dataRow.IsNull("GL_ACCOUNT_ID"))
				{
					dataRow["GL_ACCOUNT_ID"] = glInterface.RecvRevenueAcctID;
				}
			}
			finally
			{
				vatCodeDataSet.Dispose ();
				query.Dispose ();
			}
		}

		/// <summary>
		/// Rebuilds the invoice's distribution entries in receivableDist. Unposted rows are deleted
		/// and new entries are built from the lines. Every posted row is then added back, negated,
		/// into the same bucket, so only the difference from what was already posted remains to be
		/// inserted. A posted CR 100 plus a new line of 100 on that account nets to 0; if the line
		/// became 120, it nets to 20.
		/// </summary>
		private void FinalizeReceivableDist(DataRow dataRow)
		{
			Query query = NewQuery();
			DataSet dataSet = new DataSet();
			DataSet temp = new DataSet();

			try
			{
				String currencyID = dataRow.ToString("CURRENCY_ID");
				String entityID = dataRow.ToString(siteEntityColName);
				String invoiceID = dataRow.ToString("INVOICE_ID");
				String status = dataRow.ToString("STATUS");
				decimal totalAmount = dataRow.ToDecimal ("TOTAL_AMOUNT");
				string sql;

				// Delete any already found.
				updaterReceivableDist.Parameters[0] = dataRow["INVOICE_ID"];
				updaterReceivableDist.Execute ();

				int distNo = 1;
				// A new invoice uses DIST_NO 1. A modified one takes one past the highest DIST_NO
				// stored for it, so the rebuilt entries form a distribution after the existing
				// ones.
				if (dataRow.IsModified)
				{
					query.Prepare ("select MAX(DIST_NO) AS DIST_NO " + 
						" from VMFG.RECEIVABLE_DIST" + 
						" where INVOICE_ID = ?");
					query.Parameters[0] = dataRow["INVOICE_ID"];
					query.FillDataSet(dataSet, "RECEIVABLE_DIST");
					if (dataSet.Tables["RECEIVABLE_DIST"].Rows.Count != 0)
					{
						distNo = ((DataRow)dataSet.Tables["RECEIVABLE_DIST"].Rows[0]).ToInt32("DIST_NO");
						distNo++;
					}
					else
					{
						distNo = 1;
					}
				}
				
				foreach (DataRow lineRow in dataRow.GetChildRows("RECEIVABLE_LINE"))
				{
					if (status != "X")
					{
						// For amount 100, VAT 20 and 5% commission, this line yields: CR revenue
						// 100, CR VAT 20, CR commission payable 5, DR commission expense 5, and DR
						// receivable 120. Voided invoices skip this, leaving only the reversal of
						// posted rows.
						decimal amount = lineRow.ToDecimal("AMOUNT");
						decimal amountVat = lineRow.ToDecimal("VAT_AMOUNT");
						decimal commPercent = lineRow.ToDecimal("COMMISSION_PCT");
						
						// Add Credit dist
						String accountID = lineRow.ToString("GL_ACCOUNT_ID");
						String vatAccount = lineRow.ToString("VAT_GL_ACCT_ID");
						FindOrAdd(receivableDist, accountID, invoiceID, currencyID, entityID, "CR", amount, distNo);

						if (amountVat != Decimal.Zero)
						{
							FindOrAdd(receivableDist, vatAccount, invoiceID, currencyID, entityID, "CR", amountVat, distNo);
						}

						// The commission is computed unrounded and, when non-zero, passed to
						// DecimalRound with 2. For example, 123.45 at 2.5% gives 3.08625 before
						// rounding.
						decimal commAmount = amount * (commPercent / 100);
						if (commAmount != Decimal.Zero)
						{
							commAmount = MathExtensions.DecimalRound(commAmount, 2);

							FindOrAdd(receivableDist, glInterface.SalesCommPayableAcctID, invoiceID, currencyID, entityID, "CR", commAmount, distNo);
							FindOrAdd(receivableDist, glInterface.SalesCommExpenseAcctID, invoiceID, currencyID, entityID, "DR", commAmount, distNo);
						}

						// Add Debit dist
						FindOrAdd(receivableDist, dataRow.ToString("RECV_GL_ACCT_ID"), invoiceID, currencyID, entityID, "DR", amount + amountVat, distNo);
					}
				}

				// Posted rows are read with their own type, account, site or entity and currency.
				// Their amount is negated, and they are merged under the current distNo.
				sql = "select AMOUNT, AMOUNT_TYPE, GL_ACCOUNT_ID, " + siteEntityColName + ", NATIVE_AMOUNT, CURRENCY_ID" + 
					" from VMFG.RECEIVABLE_DIST" + 
					" where INVOICE_ID = ? and POSTING_STATUS = 'P' " + 
					" order by INVOICE_ID, DIST_NO, ENTRY_NO ";
				query.Prepare (sql);
				query.Parameters[0] = invoiceID;
				query.Execute ();
				while (query.Read())
				{
					decimal amount = DataRow.ConvertToDecimal(query["AMOUNT"]);
					amount *= -1;
					String type = DataRow.ConvertToString(query["AMOUNT_TYPE"]);
					String accountID = DataRow.ConvertToString(query["GL_ACCOUNT_ID"]);
					String eID = DataRow.ConvertToString(query[siteEntityColName]);
					String cID = DataRow.ConvertToString(query["CURRENCY_ID"]);
					FindOrAdd(receivableDist, accountID, invoiceID, cID, eID, type, amount, distNo);
				}

				// Invoices whose PREPAY_INVOICE_ID points at this one are summed per invoice,
				// currency and line GL account.
				if (!dataRow.IsNull("INVOICE_ID"))
				{
					query.Prepare (
						"select R.INVOICE_ID AS INVOICE_ID, " + 
						"CURRENCY_ID, GL_ACCOUNT_ID," + 
						"SUM(RL.AMOUNT)AS AMOUNT " + 
						" from VMFG.RECEIVABLE AS R, VMFG.RECEIVABLE_LINE AS RL  " + 
						" where R.PREPAY_INVOICE_ID = ? " + 
						" and R.INVOICE_ID = RL.INVOICE_ID " + 
						" group by R.INVOICE_ID, CURRENCY_ID, GL_ACCOUNT_ID ");
					query.Parameters[0] = invoiceID;
					query.FillDataSet(dataSet, "RECEIVABLE");
					foreach (DataRow prepayRow in dataSet.Tables["RECEIVABLE"].Rows)
					{
						String iID = prepayRow.ToString("INVOICE_ID");
						String cID = prepayRow.ToString("CURRENCY_ID");
						String accountID = prepayRow.ToString("GL_ACCOUNT_ID");
						decimal amount = prepayRow.ToDecimal("AMOUNT");
						
						// Compares each such sum with the CR distribution total already stored for
						// that invoice and account. A difference is credited to the account on
						// this invoice, and the same amount, negated, is credited to deferred
						// revenue. Prepay lines summing 500 against 300 already credited give +200
						// CR to the account and -200 CR to deferred revenue.
						query.Prepare ("select SUM(AMOUNT) AS AMOUNT from RECEIVABLE_DIST " + 
							" where INVOICE_ID = ? and GL_ACCOUNT_ID = ? and AMOUNT_TYPE = 'CR' ");
						query.Parameters[0] = iID;
						query.Parameters[1] = accountID;
						query.FillDataSet(temp, "RECEIVABLE2");
						foreach (DataRow amtaddRow in temp.Tables["RECEIVABLE2"].Rows)
						{
							decimal amount2 = amtaddRow.ToDecimal("AMOUNT");
							if (amount != amount2)
							{
								amount -= amount2;

								FindOrAdd(receivableDist, accountID, invoiceID, cID, entityID, "CR", amount, distNo);
								amount *= -1;
								FindOrAdd(receivableDist, glInterface.DeferredRevenueAcctID, invoiceID, cID, entityID, "CR", amount, distNo);
							}
						}
					}
				}
			}
			finally
			{
				dataSet.Dispose ();
				temp.Dispose ();
				query.Dispose ();
			}
		}
		
		/// <summary>
		/// Merges one amount into receivableDist. If an entry has the same invoice, account, type,
		/// currency and entity, the amount is added to the first such match in ENTRY_NO order.
		/// Otherwise a new input row is created with distNo. Amounts may be negative and may net to
		/// zero. distNo is used only for a new row, so an existing entry keeps its original
		/// DIST_NO.
		/// </summary>
		private void FindOrAdd(_ReceivableDist receivableDist, String accountID, String invoiceID, String currencyID, String entityID, String type, decimal amount, int distNo)
		{
			bool found = false;
			foreach (DataRow distRow in receivableDist.Tables[0].Select(null, "ENTRY_NO ASC"))
			{
				String tglAcctID = distRow.ToString("GL_ACCT_ID");
				String tType = distRow.ToString("TYPE");
				String tCurrencyID = distRow.ToString("CURRENCY_ID");
				String tEntityID = distRow.ToString("ENTITY_ID");
				if (distRow.ToString("INVOICE_ID").Equals(invoiceID) && 
					tglAcctID.Equals(accountID) && 
					tType.Equals(type) && 
					tCurrencyID.Equals(currencyID) && 
					tEntityID.Equals(entityID))
				{
					decimal tAmount = distRow.ToDecimal("AMOUNT");
					tAmount += amount;
					distRow["AMOUNT"] = tAmount;
					found = true;
					break;
				}
			}
			
			if (!found)
			{
				DataRow distInputRow = receivableDist.NewInputRow(invoiceID, distNo);
				distInputRow["GL_ACCT_ID"] = accountID;
				distInputRow["ENTITY_ID"] = entityID;
				distInputRow["CURRENCY_ID"] = currencyID;
				distInputRow["TYPE"] = type;
				distInputRow["AMOUNT"] = amount;
			}
		}
	}
}
