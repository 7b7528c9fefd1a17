using System;
using System.Data.Common;
using Bridevel.Data;
using Bridevel.Math;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

// Turn off warnings about non-CLS-compliant members
#pragma warning disable 3021

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// This class contains methods that read and write information
	/// in the VMFG._CURRENCY table, which has the following columns:
	/// <list type="bullet">
	/// <item><description><c>ENTRY_NO</c>: Entry #</description></item>
	/// <item><description><c>DOCUMENT_TYPE</c>: Document type</description></item>
	/// <item><description><c>DOCUMENT_ID</c>: Document ID</description></item>
	/// <item><description><c>DOCUMENT_CURR_ID</c>: Document currency</description></item>
	/// <item><description><c>SYSTEM_CURR_ID</c>: Reporting currency</description></item>
	/// <item><description><c>EURO_CURR_ID</c>: Euro currency ID</description></item>
	/// <item><description><c>TRANSACTION_DATE</c>: Transaction date</description></item>
	/// <item><description><c>DOCUMENT_DATE</c>: Start date</description></item>
	/// <item><description><c>EURO_RATE</c>: Sell rate</description></item>
	/// <item><description><c>DOC_EURO_RATE</c>: Doc euro rate</description></item>
	/// <item><description><c>DOCUMENT_RATE</c>: Document sell rate</description></item>
	/// <item><description><c>EURO_AMOUNT</c>: Amount</description></item>
	/// <item><description><c>DOCUMENT_AMOUNT</c>: Document amount</description></item>
	/// <item><description><c>DOCUMENT_MATL_AMOUNT</c>: Document matl amount</description></item>
	/// <item><description><c>DOCUMENT_LABOR_AMOUNT</c>: Document labor amount</description></item>
	/// <item><description><c>DOCUMENT_SERVICE_AMOUNT</c>: Service amount</description></item>
	/// <item><description><c>DOCUMENT_BURDEN_AMOUNT</c>: Burden amount</description></item>
	/// <item><description><c>ENTITY_ID</c>: Accounting entity</description></item>
	/// </list>
	/// </summary>
	internal class _CurrencyProfileDataTransaction : DataTransaction
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="_CurrencyProfileDataTransaction" /> class.
		/// </summary>
		public _CurrencyProfileDataTransaction()
		{
			// Establish the DataTransaction's scope.
			TableDefinition currencyTable = this.DeclareTransaction("VMFG", "_CURRENCY",
				new string[]{"ENTRY_NO"});
			// ENTRY_NO is declared as the key but not enforced as unique, so several rows may
			// share an entry number; SaveCurrency processes them in ENTRY_NO order.
			currencyTable.UsePrimaryKey = false; // Not a true unique key
			currencyTable.AddColumn("ENTRY_NO", typeof(int));
			currencyTable.AddColumn("DOCUMENT_TYPE", typeof(string));
			currencyTable.AddColumn("DOCUMENT_ID", typeof(string));
			currencyTable.AddColumn("DOCUMENT_CURR_ID", typeof(string));
			currencyTable.AddColumn("SYSTEM_CURR_ID", typeof(string));
			currencyTable.AddColumn("EURO_CURR_ID", typeof(string));
			currencyTable.AddColumn("TRANSACTION_DATE", typeof(DateTime));
			currencyTable.AddColumn("DOCUMENT_DATE", typeof(DateTime));
			currencyTable.AddColumn("EURO_RATE", typeof(decimal));
			currencyTable.AddColumn("DOC_EURO_RATE", typeof(decimal));
			currencyTable.AddColumn("DOCUMENT_RATE", typeof(decimal));
			currencyTable.AddColumn("EURO_AMOUNT", typeof(decimal));
			currencyTable.AddColumn("DOCUMENT_AMOUNT", typeof(decimal));
			currencyTable.AddColumn("DOCUMENT_MATL_AMOUNT", typeof(decimal));
			currencyTable.AddColumn("DOCUMENT_LABOR_AMOUNT", typeof(decimal));
			currencyTable.AddColumn("DOCUMENT_SERVICE_AMOUNT", typeof(decimal));
			currencyTable.AddColumn("DOCUMENT_BURDEN_AMOUNT", typeof(decimal));
			currencyTable.AddColumn("ENTITY_ID", typeof(string));
		}
		#endregion

		#region DataTransaction Implementation

		/// <summary>
		/// Override this method to do something before the DataTransaction 
		/// is saved to the database.
		/// </summary>
		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);

			// Global settings are loaded here because SaveCurrency reads the dataspace version,
			// system and euro currency IDs and the exchange-rate-date flag from them after the
			// save.
			applGlobal = new ApplGlobal(base.DatabaseInstanceName);
			applGlobal.Find();

			instance = Dbms.GetInstanceInfo(databaseInstanceName);
		}

		/// <summary>
		/// Override this method to do something with every DataRow 
		/// that will be saved to the DataTransaction.
		/// </summary>
		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);
		}

		/// <summary>
		/// Override this method to do something after the DataTransaction 
		/// is saved to the database.
		/// </summary>
		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

			// Currency detail rows are written after the base save, inside the same transaction,
			// and each document's existing detail is deleted and rebuilt from scratch.
			SaveCurrency(dataSet);

			// AcceptChanges runs only after SaveCurrency, because SaveCurrency writes
			// SYSTEM_CURR_ID, DOCUMENT_RATE and related columns back into the rows.
			dataSet.AcceptChanges();

			// applGlobal is disposed only on this path; if SaveCurrency throws, this line is never
			// reached.
			if(applGlobal != null)
			{
				applGlobal.Dispose();
			}
		}
		#endregion

		#region Member Variables
		private Instance instance;
		ApplGlobal applGlobal;
		private DumpRow dr = new DumpRow();
		#endregion

		/// <summary>
		/// Save currency table
		/// </summary>
		private void SaveCurrency(DataSet currencyDataSet)
		{
			// Reset variables
			string tableName = "";
			string whereClause = "";
			string keyColumn = "";
			bool foundEuro = false;
			bool foundExchangeRate = false;
			bool foundCurrency = false;
			bool decimalAmts = false;
			bool useDocSellRates = true;
			DataRow exRow = null;
			DataTable currTable = new DataTable("CURRENCY_DETAIL");
			// Create the DataTable
			currTable.Columns.Add(new DataColumn("ENTRY_NO", typeof(int)));
			currTable.Columns.Add(new DataColumn("CURRENCY_ID", typeof(string)));
			currTable.Columns.Add(new DataColumn("EURO_PARTICIPANT", typeof(string)));
			currTable.Columns.Add(new DataColumn("TRACKING_CURRENCY", typeof(string)));
			currTable.Columns.Add(new DataColumn("SELL_RATE", typeof(decimal)));
			currTable.Columns.Add(new DataColumn("BUY_RATE", typeof(decimal)));
			currTable.Columns.Add(new DataColumn("AMOUNT", typeof(decimal)));
			currTable.Columns.Add(new DataColumn("MATERIAL_AMOUNT", typeof(decimal)));
			currTable.Columns.Add(new DataColumn("LABOR_AMOUNT", typeof(decimal)));
			currTable.Columns.Add(new DataColumn("BURDEN_AMOUNT", typeof(decimal)));
			currTable.Columns.Add(new DataColumn("SERVICE_AMOUNT", typeof(decimal)));
			currTable.Columns.Add(new DataColumn("EXCHANGE_RATE", typeof(decimal)));
			currTable.Columns.Add(new DataColumn("CURR_DIGITS", typeof(int)));

			//
			// Setup up the Exchange Rate Logic
			//
			bool exchangeRateLogic = false;
			string parmEntityID = string.Empty;

			// From dataspace 7.1.0 on, the exchange-rate-date setting belongs to the accounting
			// entity of the first row, not to the global settings. Only the first row's ENTITY_ID
			// is used for every row in the set.
			if(CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			{
				// Rows[0] throws when the set is empty, so at least one currency row must be
				// present before saving.
				DataRow dataRow = (DataRow) currencyDataSet.Tables[0].Rows[0];
				if(dataRow != null)
				{
					parmEntityID = dataRow.ToString("ENTITY_ID");
				}

				if(parmEntityID != string.Empty)
				{
					Query parmQuery = this.NewQuery();
					try
					{
						parmQuery.Prepare("select XCHG_RATE_DATE from VMFG.ACCOUNTING_ENTITY where ID = ? ");
						parmQuery.Parameters[0] = parmEntityID;
						parmQuery.Execute();
						if(parmQuery.Read() == true)
							exchangeRateLogic = parmQuery["XCHG_RATE_DATE"].ToString() == "T";
					}
					finally
					{
						parmQuery.Close();
					}
				}
			}
			else
				exchangeRateLogic = (applGlobal.exchangeRateDate.Equals("T") == true);

			DataSet ds = new DataSet();
			Query q1 = this.NewQuery();

			// The 7.1.0 query limits currencies to those linked to the entity. Its parameters are
			// entity, document currency and system currency; the older query takes only the last
			// two.
			if(CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			{
				q1.Prepare(
					" select C.ID, CE.TRACKING_CURRENCY, C.I_CURR_DIGITS " +
					" from VMFG.CURRENCY C " +
					"inner join VMFG.CURRENCY_ENTITY CE on C.ID = CE.CURRENCY_ID and CE.ENTITY_ID = ? " +
					"where CE.TRACKING_CURRENCY = 'Y' or ID = ? or ID = ? order by ID");
			}
			else
				q1.Prepare(
					"select ID, TRACKING_CURRENCY, I_CURR_DIGITS" + " from VMFG.CURRENCY" + 
					" where TRACKING_CURRENCY = 'Y' or ID = ? or ID = ?" + " order by ID");


			Query q2 = this.NewQuery();

			// Rows are ordered newest first, so Rows[0] is the latest rate effective on or before
			// exDate.
			q2.Prepare("select SELL_RATE, BUY_RATE, EFFECTIVE_DATE"
				+ " from VMFG.CURRENCY_EXCHANGE"
				+ " where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? order by EFFECTIVE_DATE desc");

			// currTable is created once, outside this loop, and is cleared for each entry so that
			// currencies and rates are resolved for that entry alone.
			foreach(DataRow currdr in currencyDataSet.Tables[0].Select(null, "ENTRY_NO ASC"))
			{
				currTable.Clear();
				foundEuro = false;
				decimalAmts = false;
				useDocSellRates = true;
				// Get current row
				string docCurrencyID = currdr.ToString("DOCUMENT_CURR_ID");
				string type = currdr.ToString("DOCUMENT_TYPE");
				string id = currdr.ToString("DOCUMENT_ID");
				currdr.ToInt32("ENTRY_NO");
				// Any other DOCUMENT_TYPE leaves tableName and whereClause as they were for the
				// previous row, or empty on the first row.
				switch(type)
				{
					case "CUSTOMER_ORDER":
						tableName = "CUST_ORDER_CURR";
						whereClause = " where CUST_ORDER_ID = ?";
						keyColumn = "CUST_ORDER_ID";
						break;
					case "LABOR_TICKET":
						tableName = "LABOR_TICKET_CURR";
						whereClause = " where TRANSACTION_ID = ?";
						keyColumn = "TRANSACTION_ID";
						// decimalAmts and useDocSellRates are reset at the start of each entry, so
						// the labor-ticket form applies only to this entry.
						decimalAmts = true;
						useDocSellRates = false;
						if(currdr.IsNull("DOCUMENT_CURR_ID")) // Average-cost labor tickets have no currency data
						{
							applGlobal.EntityID = parmEntityID;
							// Without a currency, a labor ticket is treated as being in the system
							// currency, and this value is written back into the row.
							currdr["DOCUMENT_CURR_ID"] = applGlobal.SystemCurrencyID;
							docCurrencyID = applGlobal.SystemCurrencyID;
						}
						break;
				}

				// Delete existing data
				Updater parmDelete = this.NewUpdater(tableName);
				// The delete runs before rates are resolved; an entry whose currencies are not found
				// fails the save below, which rolls the delete back.
				string deleteCommand = "delete from " + tableName + whereClause;
				parmDelete.Prepare(deleteCommand);
				parmDelete.Parameters[0] = id;
				parmDelete.Execute();
				parmDelete.Close();

				DateTime exDate;
				// exchangeRateLogic chooses the rate date: the document's DOCUMENT_DATE when on,
				// otherwise today's date.
				if(exchangeRateLogic == true)
					exDate = currdr.ToDateTime("DOCUMENT_DATE");
				else
					exDate = DateTime.Today;
				if(CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
				{
					q1.Parameters[0] = parmEntityID;
					q1.Parameters[1] = docCurrencyID;
					q1.Parameters[2] = applGlobal.SystemCurrencyID;
				}
				else
				{
					q1.Parameters[0] = docCurrencyID;
					q1.Parameters[1] = applGlobal.SystemCurrencyID;
				}
				// FillDataSet into the same named table on each row; Select sorts by ID so
				// loopItem walks the currencies in order.
				if(ds.Tables.Contains("CURRENCIES"))
				{
					ds.Tables["CURRENCIES"].Clear();
				}
				q1.FillDataSet(ds, "CURRENCIES");
				// Get number of rows for loop
				int nbrRows = ds.Tables["CURRENCIES"].Rows.Count;
				// Check for zero rows
				if(nbrRows == 0) // e.g. the entity has no linked currencies
				{
					// Fails the save, so the delete above is rolled back with it.
					throw new UserException(this, "CurrencyNotFound", new object[] {docCurrencyID});
				}
				int loopItem = 0;

				//RowCount data arrays
				System.Data.DataRow[] dataRows= ds.Tables["CURRENCIES"].Select("", "ID"); 
				// Initialize header
				currdr["SYSTEM_CURR_ID"] = applGlobal.SystemCurrencyID;
				currdr["EURO_CURR_ID"] = applGlobal.euroCurrencyID;
				currdr["TRANSACTION_DATE"] = exDate;
				// -1 means the document currency is not a euro participant; the loop below
				// replaces it when it finds a participating document currency.
				currdr["DOC_EURO_RATE"] = -1;
				foundCurrency = false;
				// Initialize variables
				DataRow dr = (DataRow) dataRows[loopItem];
				decimal docEuroRate, euroRate, docRate;
				decimal amount = 0;
				decimal matlAmount = 0;
				decimal laborAmount = 0;
				decimal serviceAmount = 0;
				decimal burdenAmount = 0;
				decimal usdAmount = 0;
				decimal usdMatlAmount = 0;
				decimal usdLaborAmount = 0;
				decimal usdServiceAmount = 0;
				decimal usdBurdenAmount = 0;
				decimal euroAmount = 0;
				decimal euroMatlAmount = 0;
				decimal euroLaborAmount = 0;
				decimal euroServiceAmount = 0;
				decimal euroBurdenAmount = 0;

				// Loop through rows
				while(true)
				{
					// Insert currency for current row and fetch conversion rates
					int currID = -1;
					// The table is cleared so only the current currency's rates are left before
					// Rows[0] is read.
					if(ds.Tables.Contains("EXCHANGE_RATES"))
					{
						ds.Tables["EXCHANGE_RATES"].Clear();
					}
					string currCurrencyID = dr.ToString("ID");
					// Fetch the currency exchange rates
					q2.Parameters[0] = currCurrencyID;
					q2.Parameters[1] = exDate;
					q2.FillDataSet(ds, "EXCHANGE_RATES");
					if(ds.Tables["EXCHANGE_RATES"].Rows.Count != 0)
					{
						foundExchangeRate = true;
						exRow = (DataRow) ds.Tables["EXCHANGE_RATES"].Rows[0];
					}
					else
					{
						foundExchangeRate = false;
					}
					foundCurrency = false;
					// Check if currency already exists
					foreach(DataRow rate in currTable.Rows)
					{
						// currID ends up as the index of the matching row, or of the new row when
						// no match is found, since that row is appended last.
						currID++;
						if(rate.ToString("CURRENCY_ID") == currCurrencyID)
						{
							// Check to see if rates need updating
							foundCurrency = true;
							break;
						}
					}
					// If existing row not found, insert new row
					if(foundCurrency == false)
					{
						var dt = currTable.NewRow(); currID++;
						dt["CURRENCY_ID"] = currCurrencyID;
						dt["AMOUNT"] = 0;
						dt["CURR_DIGITS"] = dr["I_CURR_DIGITS"];
						dt["TRACKING_CURRENCY"] = dr["TRACKING_CURRENCY"];
						dt["EXCHANGE_RATE"] = 0;
						dt["EURO_PARTICIPANT"] = "N";
						currTable.Rows.Add(dt);
					}
					// If row already exists and no costs were in the row, update costs from
					// previously existing row values
					if(foundCurrency == true)
					{
						// If the currency was already present, its stored rates take priority over
						// a fresh lookup. A missing rate is derived from the other: sell 0.8 gives
						// buy 1.25.
						DataRow existingRow = (DataRow) currTable.Rows[currID];
						decimal currSellRate = existingRow.ToDecimal("SELL_RATE");
						decimal currBuyRate = existingRow.ToDecimal("BUY_RATE");
						if(currSellRate == 0 && currBuyRate == 0)
						{
							// Existing record has no rates, default both rates to 1
							currTable.Rows[currID]["BUY_RATE"] = 1;
							currTable.Rows[currID]["SELL_RATE"] = 1;
						}
						if(currSellRate != 0)
						{
							currBuyRate = 1 / currSellRate;
							currTable.Rows[currID]["BUY_RATE"] = currBuyRate;
							currTable.Rows[currID]["SELL_RATE"] = currSellRate;
						}
						else if(currBuyRate != 0)
						{
							currSellRate = 1 / currBuyRate;
							currTable.Rows[currID]["BUY_RATE"] = currBuyRate;
							currTable.Rows[currID]["SELL_RATE"] = currSellRate;
						}
					}
					else if(foundExchangeRate)
					{
						// No existing row with rate values, use the latest exchange rate
						currTable.Rows[currID]["BUY_RATE"] = exRow["BUY_RATE"];
						currTable.Rows[currID]["SELL_RATE"] = exRow["SELL_RATE"];
					}
					else
					{
						// No rates found anywhere, set both rates to 1 as default
						currTable.Rows[currID]["BUY_RATE"] = 1;
						currTable.Rows[currID]["SELL_RATE"] = 1;
					}
					// Check if currency is a Euro participant
					if(Convert.ToDecimal(currTable.Rows[currID]["SELL_RATE"].ToString()) == -1) // Euro participant
					{
						// Get fraction rate from buy rate
						currTable.Rows[currID]["EXCHANGE_RATE"] = currTable.Rows[currID]["BUY_RATE"];
						// Set sell and buy rates to zero
						currTable.Rows[currID]["SELL_RATE"] = 0;
						currTable.Rows[currID]["BUY_RATE"] = 0;
						currTable.Rows[currID]["EURO_PARTICIPANT"] = "Y";
						foundEuro = true;
					}
					else
					{
						currTable.Rows[currID]["EXCHANGE_RATE"] = 0;
					}
					// Check if currency is the document currency
					if(docCurrencyID.Equals(currCurrencyID))
					{
						// Update the document rate
						currdr["DOCUMENT_RATE"] = currTable.Rows[currID]["SELL_RATE"];
						// Update the doc euro rate
						if(currTable.Rows[currID]["EURO_PARTICIPANT"].ToString() == "Y")
						{
							currdr["DOC_EURO_RATE"] = currTable.Rows[currID]["EXCHANGE_RATE"];
						}
						else
						{
							currdr["DOC_EURO_RATE"] = -1;
						}
					}
					// Check if currency is the Euro currency
					if(currCurrencyID.Equals(applGlobal.euroCurrencyID))
					{
						// Set euroRate, this is the tracking sell rate for Euro.
						currdr["EURO_RATE"] = currTable.Rows[currID]["SELL_RATE"];
						// Once the euro currency itself has been processed, there is no need for
						// the extra euro pass.
						foundEuro = false;
					}
					// Check for end of loop
					loopItem++;
					if(loopItem >= nbrRows)
					{
						// If a participant was found but the euro currency was not among the
						// queried currencies, the euro row is loaded and run through the loop once
						// so that EURO_RATE gets set.
						if(foundEuro == false)
						{
							break;
						}
						// One in all, all in one or Euro exists but not the right one
						Query euroQuery = this.NewQuery();
						euroQuery.Prepare("select ID, TRACKING_CURRENCY, I_CURR_DIGITS from VMFG.CURRENCY where ID = ? ");
						euroQuery.Parameters[0] = applGlobal.euroCurrencyID;
						euroQuery.FillDataSet(ds, "EURO");
						if(ds.Tables["EURO"].Rows.Count == 0)
						{
							// This will happen on System Init or Kill/All.
							break;
						}
						// Euro currency found, load EUR data into the loop.
						dr = (DataRow) ds.Tables["EURO"].Rows[0];
						loopItem = 0;
						nbrRows = 1;
						continue;
					}
					dr = (DataRow)dataRows[loopItem];
				} // Repeat loop for each row in the currency cursor

				// Check for existance of Euro interfaces
				foreach(DataRow checkRow in currTable.Rows)
				{
					string currParticipant = checkRow["EURO_PARTICIPANT"].ToString();
					if(currParticipant != "Y")
					{
						continue;
					}
					currParticipant = checkRow["EXCHANGE_RATE"].ToString();
					// Compute interface currency rates and amounts
					decimal interfaceRate = Convert.ToDecimal(currParticipant);
					decimal transactionEuroRate = currdr.ToDecimal("EURO_RATE");
					currParticipant = checkRow["SELL_RATE"].ToString();
					// This is SELL_RATE, which was zeroed for participants above, so BuyRate is 0
					// here.
					decimal BuyRate = Convert.ToDecimal(currParticipant);
					// Create the interface rates
					if(interfaceRate > 0 && transactionEuroRate > 0)
					{
						// A participant's rate against the system currency is the euro rate
						// divided by its fixed factor. For example, euro rate 1.2 and factor 2
						// give sell 0.6 and buy about 1.667.
						checkRow["SELL_RATE"] = transactionEuroRate / interfaceRate;
						checkRow["BUY_RATE"] = 1 / checkRow.ToDecimal("SELL_RATE");
					}
					currParticipant = checkRow["CURRENCY_ID"].ToString();
					if(currParticipant.Equals(currdr.ToString("DOCUMENT_CURR_ID")))
					{
						// Transaction closed with Euro participant
						currdr["DOCUMENT_RATE"] = BuyRate;
					}
					else if(transactionEuroRate > 0 && currParticipant.Equals(currdr.ToString("EURO_CURR_ID")))
					{
						// Euro not needed to close transaction, but still track
						checkRow["SELL_RATE"] = transactionEuroRate;
						checkRow["BUY_RATE"] = 1 / BuyRate;
					}
				} // Get next Interface Row

				// Convert numbers to decimal for division routines that follow
				amount = currdr.ToDecimal("DOCUMENT_AMOUNT");
				matlAmount = currdr.ToDecimal("DOCUMENT_MATL_AMOUNT");
				laborAmount = currdr.ToDecimal("DOCUMENT_LABOR_AMOUNT");
				serviceAmount = currdr.ToDecimal("DOCUMENT_SERVICE_AMOUNT");
				burdenAmount = currdr.ToDecimal("DOCUMENT_BURDEN_AMOUNT");
				// Get or calculate amounts
				usdAmount = 0.0m;
				usdMatlAmount = 0.0m;
				usdLaborAmount = 0.0m;
				usdServiceAmount = 0.0m;
				usdBurdenAmount = 0.0m;
				euroAmount = 0.0m;
				euroMatlAmount = 0.0m;
				euroLaborAmount = 0.0m;
				euroServiceAmount = 0.0m;
				euroBurdenAmount = 0.0m;
				// Retrieve new rate values from data row
				docEuroRate = currdr.ToDecimal("DOC_EURO_RATE");
				euroRate = currdr.ToDecimal("EURO_RATE");
				docRate = currdr.ToDecimal("DOCUMENT_RATE");
				// Path without a euro participant: document × DOCUMENT_RATE gives system amounts,
				// and dividing by EURO_RATE gives euro amounts. For example, 100 × 1.5 = 150, and
				// 150 / 1.2 = 125.
				if(docEuroRate == -1)
				{
					// Calculate USD amounts
					usdAmount = amount * docRate;
					usdMatlAmount = matlAmount * docRate;
					usdLaborAmount = laborAmount * docRate;
					usdServiceAmount = serviceAmount * docRate;
					usdBurdenAmount = burdenAmount * docRate;
					if(euroRate != 0)
					{
						// Calculate EUR amounts
						euroAmount = usdAmount / euroRate;
						euroMatlAmount = usdMatlAmount / euroRate;
						euroLaborAmount = usdLaborAmount / euroRate;
						euroServiceAmount = usdServiceAmount / euroRate;
						euroBurdenAmount = usdBurdenAmount / euroRate;
					}
				}
				else
				{
					// Calculate EUR amounts
					euroAmount = amount / docEuroRate;
					euroMatlAmount = matlAmount / docEuroRate;
					euroLaborAmount = laborAmount / docEuroRate;
					euroServiceAmount = serviceAmount / docEuroRate;
					euroBurdenAmount = burdenAmount / docEuroRate;
					// Calculate USD amounts
					usdAmount = euroAmount / euroRate;
					usdMatlAmount = euroMatlAmount / euroRate;
					usdLaborAmount = euroLaborAmount / euroRate;
					usdServiceAmount = euroServiceAmount / euroRate;
					usdBurdenAmount = euroBurdenAmount / euroRate;
				}
				// Determine amount for each currency, adjusting for Euro participants.
				foreach(DataRow outRow in currTable.Rows)
				{
					// Get current row properties
					string currRows = outRow["CURR_DIGITS"].ToString();
					string participant = outRow["EURO_PARTICIPANT"].ToString();
					string rowCurrencyID = outRow["CURRENCY_ID"].ToString();
					int nbrdigits = Convert.ToInt32(currRows);
					currRows = outRow["CURRENCY_ID"].ToString();
					// The system currency is matched first, so when the document and system
					// currencies are the same, the converted amount is used rather than the raw
					// document amount.
					if(currRows.Equals(currdr.ToString("SYSTEM_CURR_ID")))
					{
						// SYSTEM
						amount = MathExtensions.DecimalRound(usdAmount, nbrdigits);
						matlAmount = MathExtensions.DecimalRound(usdMatlAmount, nbrdigits);
						laborAmount = MathExtensions.DecimalRound(usdLaborAmount, nbrdigits);
						serviceAmount = MathExtensions.DecimalRound(usdServiceAmount, nbrdigits);
						burdenAmount = MathExtensions.DecimalRound(usdBurdenAmount, nbrdigits);
					}
					else if(currRows.Equals(currdr.ToString("DOCUMENT_CURR_ID")))
					{
						// DOCUMENT
						amount = MathExtensions.DecimalRound(currdr.ToDecimal("DOCUMENT_AMOUNT"), nbrdigits);
						matlAmount = MathExtensions.DecimalRound(currdr.ToDecimal("DOCUMENT_MATL_AMOUNT"), nbrdigits);
						laborAmount = MathExtensions.DecimalRound(currdr.ToDecimal("DOCUMENT_LABOR_AMOUNT"), nbrdigits);
						serviceAmount = MathExtensions.DecimalRound(currdr.ToDecimal("DOCUMENT_SERVICE_AMOUNT"), nbrdigits);
						burdenAmount = MathExtensions.DecimalRound(currdr.ToDecimal("DOCUMENT_BURDEN_AMOUNT"), nbrdigits);
					}
					else if(participant == "Y")
					{
						// EURO
						currRows = outRow["EXCHANGE_RATE"].ToString();
						decimal exchangeRate = Convert.ToDecimal(currRows);
						if(exchangeRate == 0)
						{
							exchangeRate = 1; // Just in case it wasn't set.
						}
						// Participant amounts are derived from euro amounts through the fixed
						// factor, then rounded to that currency's I_CURR_DIGITS.
						amount = MathExtensions.DecimalRound(euroAmount * exchangeRate, nbrdigits);
						matlAmount = MathExtensions.DecimalRound(euroMatlAmount * exchangeRate, nbrdigits);
						laborAmount = MathExtensions.DecimalRound(euroLaborAmount * exchangeRate, nbrdigits);
						serviceAmount = MathExtensions.DecimalRound(euroServiceAmount * exchangeRate, nbrdigits);
						burdenAmount = MathExtensions.DecimalRound(euroBurdenAmount * exchangeRate, nbrdigits);
					}
					else if(rowCurrencyID.Equals(currdr.ToString("DOCUMENT_CURR_ID")))
					{
						amount = MathExtensions.DecimalRound(euroAmount, nbrdigits);
						matlAmount = MathExtensions.DecimalRound(euroMatlAmount, nbrdigits);
						laborAmount = MathExtensions.DecimalRound(euroLaborAmount, nbrdigits);
						serviceAmount = MathExtensions.DecimalRound(euroServiceAmount, nbrdigits);
						burdenAmount = MathExtensions.DecimalRound(euroBurdenAmount, nbrdigits);
					}
					else
					{
						currRows = outRow["SELL_RATE"].ToString();
						decimal sellRate = Convert.ToDecimal(currRows);
						if(sellRate == 0)
						{
							sellRate = 1; // Just in case it wasn't set.
						}
						// Other tracked currencies are converted from the system amount by
						// dividing by their sell rate. For example, 150 / 0.75 = 200.
						amount = MathExtensions.DecimalRound(usdAmount / sellRate, nbrdigits);
						matlAmount = MathExtensions.DecimalRound(usdMatlAmount / sellRate, nbrdigits);
						laborAmount = MathExtensions.DecimalRound(usdLaborAmount / sellRate, nbrdigits);
						serviceAmount = MathExtensions.DecimalRound(usdServiceAmount / sellRate, nbrdigits);
						burdenAmount = MathExtensions.DecimalRound(usdBurdenAmount / sellRate, nbrdigits);
					}
					if(outRow.ToDecimal("AMOUNT") != amount)
						outRow["AMOUNT"] = amount;
					outRow["MATERIAL_AMOUNT"] = matlAmount;
					outRow["LABOR_AMOUNT"] = laborAmount;
					outRow["SERVICE_AMOUNT"] = serviceAmount;
					outRow["BURDEN_AMOUNT"] = burdenAmount;
				}

				// Insert currency rows into database
				Updater appRows = this.NewUpdater(tableName);
				// Labor tickets store four cost columns, while customer orders store a single
				// AMOUNT column.
				string amtColumns = (decimalAmts == true)
					? "ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_SERVICE_COST, ACT_BURDEN_COST"
					: "AMOUNT";
				string insertCommand = "insert into " + tableName
					+ " ( " + keyColumn + ",CURRENCY_ID,SELL_RATE,BUY_RATE," + amtColumns + ")";
				appRows.Prepare(insertCommand);
				// Loop through currency table
				foreach(System.Data.DataRow dra in currTable.Rows)
				{
					// When system sell rates are not used (labor tickets), the system-currency row
					// is not inserted.
					if((useDocSellRates == true) || (dra["CURRENCY_ID"].ToString() != applGlobal.SystemCurrencyID))
					{
						appRows.Parameters[0] = id;
						appRows.Parameters[1] = dra["CURRENCY_ID"];
						if(dra["EURO_PARTICIPANT"].ToString().Equals("Y"))
						{
							// For participants the row stores -1 as the sell rate and the fixed
							// factor as the buy rate, matching the marker format read from
							// CURRENCY_EXCHANGE.
							appRows.Parameters[2] = -1;
							appRows.Parameters[3] = dra["EXCHANGE_RATE"];
						}
						else
						{
							appRows.Parameters[2] = dra["SELL_RATE"];
							appRows.Parameters[3] = dra["BUY_RATE"];
						}
						if(decimalAmts == true)
						{
							appRows.Parameters[4] = dra["MATERIAL_AMOUNT"];
							appRows.Parameters[5] = dra["LABOR_AMOUNT"];
							appRows.Parameters[6] = dra["SERVICE_AMOUNT"];
							appRows.Parameters[7] = dra["BURDEN_AMOUNT"];
						}
						else
						{
							appRows.Parameters[4] = dra["AMOUNT"];
						}
						appRows.Execute();
					}
				} // Get next currency row
			} // End of foreach loop
		}
	}
}
