/*
 * Recosts purchase receipt inventory transactions after entries are saved. Each entry's material
 * cost is converted into the system or functional currency and part purchase burden is added. The
 * resulting change is then pushed down to the issues fed from that receipt, and on through
 * transfers and issue/return pairs. OnBeforeSave loads the costing settings into fields from the
 * first entry's entity and receiver, and OnAfterSave runs SaveInventoryTransCosts, so the fields
 * must be loaded before the cost pass. Cost changes travel as deltas through INV_TRANS_DIST rows,
 * and each update to a transaction's totals is followed by a rewrite of its INV_TRANS_CURR rows by
 * UpdateInvTransCurr.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
using Bridevel.Math;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// Keeps settings in instance fields between OnBeforeSave and OnAfterSave. One instance
	/// therefore carries the entity, receiver and currency settings of the batch it last loaded.
	/// </summary>
	internal class CostInventoryTransDataTransaction : DataTransaction
	{
		/// <summary>
		/// Set from XCHG_RATE_DEF_RCPT = 'Y'. When true, receipts in another currency take rates
		/// from payables and exchange tables instead of only the stored INV_TRANS_CURR rate. The
		/// slice pass also runs even when the receipt's total is unchanged.
		/// </summary>
		private bool useInvoiceDate = false;
		/// <summary>
		/// Set from FIFO_BY_LOCATION = 'Y'; UpdateTransferCosts changes nothing unless it is true.
		/// </summary>
		private bool fifoByLocation = false;
		/// <summary>
		/// Currency record loaded for sysCurrencyID; it is read only to obtain I_CURR_DIGITS for
		/// sysCurrDigits.
		/// </summary>
		private Currency sysCurrency;
		/// <summary>
		/// System currency from APPLICATION_GLOBAL, or the entity's functional currency when an
		/// entity is given. An entry whose purchase order currency equals it keeps its material
		/// cost unconverted.
		/// </summary>
		private String sysCurrencyID = String.Empty;
		/// <summary>
		/// Costing method code; when it is "S", burden is left off the distribution slices repriced
		/// in SaveInventoryTransCosts.
		/// </summary>
		private String costingMethod = String.Empty;
		/// <summary>
		/// Taken from the first entry only. When non-empty, settings come from ACCOUNTING_ENTITY
		/// and exchange-rate lookups are limited to that entity's CURRENCY_EXCHANGE rows.
		/// </summary>
		private String entityID = String.Empty;
		/// <summary>
		/// Taken from the first entry only; when non-empty, its receiver's site is used for the
		/// PART_SITE burden lookup.
		/// </summary>
		private String receiverID = String.Empty;
		/// <summary>
		/// Set only when the receiver lookup returns a row; while empty, burden rates are read from
		/// PART instead of PART_SITE.
		/// </summary>
		private String siteID = String.Empty;
		/// <summary>
		/// Decimal places for every DecimalRound of converted amounts. It stays 2 unless
		/// I_CURR_DIGITS is read; for example, 12.3456 rounds to 12.35 at 2 digits.
		/// </summary>
		private Int32 sysCurrDigits = 2;

		/// <summary>
		/// Declares the input table keyed on ENTRY_NO. Each row asks for one inventory transaction
		/// (TRANSACTION_ID) to be recosted from its QTY, purchase-currency ACT_MATERIAL_COST,
		/// FIXED_CHARGE, INVOICE_DATE, MULTI_INVOICES flag and SYS_EXCHANGE_RATE. ENTITY_ID and
		/// RECEIVER_ID are read from the first row only.
		/// </summary>
		public CostInventoryTransDataTransaction() : base()
		{
			Bridevel.DataLogic.TableDefinition tableDef = base.DeclareTransaction("VMFG", "COST_INVENTORY_TRANS", new string[] { "ENTRY_NO" });

			tableDef.AddColumn("ENTRY_NO", typeof(Int32));
			tableDef.AddColumn("TRANSACTION_ID", typeof(Int32));
			tableDef.AddColumn("QTY", typeof(decimal));
			tableDef.AddColumn("FIXED_CHARGE", typeof(decimal));
			tableDef.AddColumn("ACT_MATERIAL_COST", typeof(decimal));
			tableDef.AddColumn("INVOICE_DATE", typeof(DateTime));
			tableDef.AddColumn("ENTITY_ID", typeof(String));
			tableDef.AddColumn("RECEIVER_ID", typeof(String));
			tableDef.AddColumn("MULTI_INVOICES", typeof(Boolean));
			tableDef.AddColumn("SYS_EXCHANGE_RATE", typeof(decimal));
		}

		protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
			// Settings are loaded from the incoming rows before the save, so the fields are ready
			// for OnAfterSave. An empty data set leaves the earlier or default values in place.
			this.LoadAppGlobalData(dataSet);
		}

		protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);
		}

		protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

			// Recosting happens after the base save handling. AcceptChanges then marks every row
			// in the input set as unchanged.
			this.SaveInventoryTransCosts(dataSet);

			((System.Data.DataSet)dataSet).AcceptChanges();
		}


		/// <summary>
		/// Processes the input rows and, for each one that matches a type 'I' purchase order
		/// transaction, finds the material cost in system currency and rebuilds material and
		/// burden. When the total differs, or invoice-date rates are on, it writes the receipt, its
		/// currency rows and each slice it fed. Rows with no matching transaction are skipped. It
		/// relies on the settings fields filled by LoadAppGlobalData; if it is called without them,
		/// the defaults apply.
		/// </summary>
		public void SaveInventoryTransCosts(Bridevel.Data.DataSet invTransCostsDataSet)
		{
			// sysCurrDigits keeps the value read in LoadAppGlobalData; this method does not read
			// sysCurrency again.
			sysCurrency = new Currency(this.DatabaseInstanceName);
			// One scratch data set serves the lookups in the loop, each query filling a table
			// named for it.
			Bridevel.Data.DataSet dataSet = new Bridevel.Data.DataSet();
			Bridevel.Data.Query getCurrentInvTransQuery = this.NewQuery();
			Bridevel.Data.Query getOutTransDistQuery = this.NewQuery();
			Bridevel.Data.Query getConvRateThroughPayableBlanketQuery = this.NewQuery();
			Bridevel.Data.Query getConvRateThroughPayableQuery = this.NewQuery();
			Bridevel.Data.Query getConvRateThroughInvTransCurrQuery = this.NewQuery();
			Bridevel.Data.Query getInvoiceInfo = this.NewQuery();

			String entSQLCond = String.Empty;

			Bridevel.Data.Updater updateInvTransCost = this.NewUpdater("INVENTORY_TRANS");
			Bridevel.Data.Updater updateReturnedInvTransCost = this.NewUpdater("INVENTORY_TRANS");
			Bridevel.Data.Updater updateInvTransDistCost = this.NewUpdater("INV_TRANS_DIST");

			// Only TYPE 'I' transactions joined to a purchase order qualify. The order's
			// CURRENCY_ID is taken as the currency of the entry's ACT_MATERIAL_COST, and the four
			// stored costs are compared later with the rebuilt ones.
			getCurrentInvTransQuery.Prepare("select QTY, PART_ID, ACT_MATERIAL_COST, ACT_LABOR_COST, "
				+ "ACT_BURDEN_COST, ACT_SERVICE_COST, CURRENCY_ID "
				+ "from VMFG.INVENTORY_TRANS IT, VMFG.PURCHASE_ORDER PO "
				+ "where IT.PURC_ORDER_ID = PO.ID and IT.TYPE = 'I'  and TRANSACTION_ID = ?");

			// Lists the invoice lines, from payables not in PAY_STATUS 'X', matched to the
			// transaction's receiver lines, with the invoice currency and rates plus the order's
			// sell rate and currency. It is used only for entries flagged MULTI_INVOICES when
			// invoice-date rates are on.
			getInvoiceInfo.Prepare("select P.CURRENCY_ID, PL.QTY, PL.AMOUNT, P.SELL_RATE, P.BUY_RATE, PO.SELL_RATE as PURC_SELL_RATE, " +
				"RL.LANDED_UNIT_PRICE, PO.CURRENCY_ID as PURC_CURRENCY from VMFG.PAYABLE P, VMFG.PAYABLE_LINE PL, " +
				"VMFG.RECEIVER_LINE RL, VMFG.PURCHASE_ORDER PO " +
				"where RL.TRANSACTION_ID = ? and RL.RECEIVER_ID = PL.RECEIVER_ID and RL.LINE_NO = PL.RECEIVER_LINE_NO and " +
				"PL.VOUCHER_ID = P.VOUCHER_ID and RL.PURC_ORDER_ID = PO.ID and P.PAY_STATUS != 'X'");

			// The UNION tail covers zero-total payables. It takes CURRENCY_EXCHANGE rows dated
			// from the latest effective date on or before the invoice date up to the invoice date.
			// With an entity, both the rates and the max-date subquery are limited to it, which
			// adds two parameters.
			if (entityID.Length > 0)
			{
				entSQLCond = " UNION select it.CURRENCY_ID, ce.sell_rate, ce.buy_rate from VMFG.PAYABLE p, VMFG.PAYABLE_LINE pl, " +
					"VMFG.RECEIVER_LINE rl, VMFG.CURRENCY_EXCHANGE ce, VMFG.INV_TRANS_CURR it where rl.TRANSACTION_ID = ? " +
					"and rl.TRANSACTION_ID = it.TRANSACTION_ID and rl.RECEIVER_ID = pl.RECEIVER_ID and pl.VOUCHER_ID = p.VOUCHER_ID " +
					"and p.PAY_STATUS != 'X' and it.CURRENCY_ID = ce.CURRENCY_ID and ce.ENTITY_ID = ? and it.CURRENCY_ID = ? " +
					" and p.TOTAL_AMOUNT = 0 and ce.EFFECTIVE_DATE between (select max(effective_date) from VMFG.CURRENCY_EXCHANGE y where " +
					"y.ENTITY_ID = ? and ce.CURRENCY_ID = y.CURRENCY_ID and y.EFFECTIVE_DATE <= ? ) and ?";
			}
			else
			{
				entSQLCond = " UNION select it.CURRENCY_ID, ce.sell_rate, ce.buy_rate from VMFG.PAYABLE p, VMFG.PAYABLE_LINE pl, " +
					"VMFG.RECEIVER_LINE rl, VMFG.CURRENCY_EXCHANGE ce, VMFG.INV_TRANS_CURR it where rl.TRANSACTION_ID = ? " +
					"and rl.TRANSACTION_ID = it.TRANSACTION_ID and rl.RECEIVER_ID = pl.RECEIVER_ID and pl.VOUCHER_ID = p.VOUCHER_ID " +
					"and p.PAY_STATUS != 'X' and it.CURRENCY_ID = ce.CURRENCY_ID and it.CURRENCY_ID = ? and p.TOTAL_AMOUNT = 0 " +
					"and ce.EFFECTIVE_DATE between (select max(effective_date) from VMFG.CURRENCY_EXCHANGE y where " +
					"ce.CURRENCY_ID = y.CURRENCY_ID and y.EFFECTIVE_DATE <= ? ) and ?";

			}

			// PAYABLE_CURR rates apply to nonzero-total payables and the exchange tail to
			// zero-total ones. The parameter slots follow the ? order across both halves: eight
			// with an entity, six without.
			getConvRateThroughPayableBlanketQuery.Prepare("select pc.CURRENCY_ID, pc.SELL_RATE, pc.BUY_RATE from VMFG.PAYABLE_CURR pc, " +
				"VMFG.PAYABLE p, VMFG.PAYABLE_LINE pl, VMFG.RECEIVER_LINE rl where rl.TRANSACTION_ID = ? and rl.RECEIVER_ID = pl.RECEIVER_ID and " +
				"pl.VOUCHER_ID = p.VOUCHER_ID and p.PAY_STATUS != 'X' and p.VOUCHER_ID = pc.VOUCHER_ID and pc.CURRENCY_ID = ? " +
				"and p.TOTAL_AMOUNT != 0" + entSQLCond);

			// Fallback rate from the payable's own currency fields, matched on the purchase order
			// currency.
			getConvRateThroughPayableQuery.Prepare("select p.CURRENCY_ID, p.SELL_RATE, p.BUY_RATE from VMFG.PAYABLE p, VMFG.PAYABLE_LINE pl, " +
				"VMFG.RECEIVER_LINE rl where rl.TRANSACTION_ID = ? and rl.RECEIVER_ID = pl.RECEIVER_ID and " +
				"pl.VOUCHER_ID = p.VOUCHER_ID and p.PAY_STATUS != 'X' and p.CURRENCY_ID = ?");

			// Last fallback: the rate already stored on the transaction's INV_TRANS_CURR row for
			// the order currency.
			getConvRateThroughInvTransCurrQuery.Prepare("select SELL_RATE, BUY_RATE from " +
				"VMFG.INV_TRANS_CURR where TRANSACTION_ID = ? and CURRENCY_ID = ?");

			// Returns one row per distribution slice fed by the receipt (D.IN_TRANS_ID). Each row
			// carries the consuming transaction's totals, the slice's own costs, the work order
			// requirement keys, the transfer link and the customer order line. UpdateReturnCosts
			// later reads those keys from the same row.
			getOutTransDistQuery.Prepare("select " +
				"T.TRANSACTION_ID AS TRANSACTION_ID, " +
				"T.QTY, " +
				"D.DIST_QTY, " +
				"T.ACT_MATERIAL_COST AS OLD_ACT_MATERIAL_COST, " +
				"T.ACT_LABOR_COST AS OLD_ACT_LABOR_COST, " +
				"T.ACT_BURDEN_COST AS OLD_ACT_BURDEN_COST, " +
				"T.ACT_SERVICE_COST AS OLD_ACT_SERVICE_COST, " +
				"T.ADD_BURDEN AS OLD_ISSUE_BURDEN, " +
				"D.ACT_MATERIAL_COST AS DIST_ACT_MATERIAL_COST, " +
				"D.ACT_LABOR_COST AS DIST_ACT_LABOR_COST, " +
				"D.ACT_BURDEN_COST AS DIST_ACT_BURDEN_COST, " +
				"D.ACT_SERVICE_COST AS DIST_ACT_SERVICE_COST, " +
				"T.WORKORDER_TYPE, " +
				"T.WORKORDER_BASE_ID, " +
				"T.WORKORDER_LOT_ID, " +
				"T.WORKORDER_SPLIT_ID, " +
				"T.WORKORDER_SUB_ID, " +
				"T.OPERATION_SEQ_NO, " +
				"T.REQ_PIECE_NO, " +
				"T.TRANSFER_TRANS_ID, " +
				"T.CUST_ORDER_ID, " +
				"T.CUST_ORDER_LINE_NO " +
				"from VMFG.INVENTORY_TRANS T, " +
				"VMFG.INV_TRANS_DIST D " +
				"where D.IN_TRANS_ID = ? and D.OUT_TRANS_ID = T.TRANSACTION_ID");

			// Sets the receipt's four totals outright.
			updateInvTransCost.Prepare("update INVENTORY_TRANS set " +
				"ACT_MATERIAL_COST = ?, ACT_LABOR_COST = ?, ACT_BURDEN_COST = ?, ACT_SERVICE_COST = ? " +
				"where TRANSACTION_ID = ?");


			// Sets one slice's cost, keyed by receipt and consuming transaction.
			updateInvTransDistCost.Prepare("update INV_TRANS_DIST set " +
				"ACT_MATERIAL_COST = ?, ACT_LABOR_COST = ?, ACT_BURDEN_COST = ?, ACT_SERVICE_COST = ? " +
				"where IN_TRANS_ID = ? and OUT_TRANS_ID = ?");

			// Also stores ADD_BURDEN, the issue burden rebuilt from the requirement.
			updateReturnedInvTransCost.Prepare("update INVENTORY_TRANS set " +
				"ACT_MATERIAL_COST = ?, ACT_LABOR_COST = ?, ACT_BURDEN_COST = ?, ACT_SERVICE_COST = ?, " +
				"ADD_BURDEN = ? where TRANSACTION_ID = ?");

			// The site lookup runs once per call, not per row, so every entry in the batch uses
			// the site of the first entry's receiver.
			if (receiverID.Length > 0)
			{
				// find site id of associated receiver
				Bridevel.Data.Query getSite = this.NewQuery();
				getSite.Prepare("select SITE_ID from VMFG.RECEIVER where ID = ?");
				getSite.Parameters[0] = receiverID;
				getSite.Execute();

				if (getSite.Read())
				{
					siteID = getSite.ToString("SITE_ID");
				}
				getSite.Dispose();
			}

			// A null filter returns every row of the first table, sorted so entries are recosted
			// in ENTRY_NO order.
			System.Data.DataRow[] dataRows = invTransCostsDataSet.Tables[0].Select(null, "ENTRY_NO ASC");

			foreach (System.Data.DataRow sdRow in dataRows)
			{
				Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)sdRow;
				Int32 transactionID = dataRow.ToInt32("TRANSACTION_ID");
				decimal qty = dataRow.ToDecimal("QTY");
				decimal actMaterialCost = dataRow.ToDecimal("ACT_MATERIAL_COST");
				decimal fixedCharge = dataRow.ToDecimal("FIXED_CHARGE");
				DateTime invoiceDate = dataRow.ToDateTime("INVOICE_DATE");
				Boolean multiInvoices = dataRow.ToBoolean("MULTI_INVOICES");
				// SYS_EXCHANGE_RATE is used instead of a payable's rate when that payable's
				// currency is not the system currency.
				decimal sysExchangeRate = dataRow.ToDecimal("SYS_EXCHANGE_RATE");
				// Set in the multiple-invoice loop. A true value later clears invoiceDate, so the
				// currency rewrite keeps stored rates instead of looking up invoice rates.
				Boolean hasInConsistentQty = false;

				getCurrentInvTransQuery.Parameters[0] = transactionID;
				getCurrentInvTransQuery.FillDataSet(dataSet, "CURRENT_TRANS");

				// An entry whose transaction is not a purchase receipt in INVENTORY_TRANS is
				// skipped without error.
				if (dataSet.Tables["CURRENT_TRANS"].Rows.Count > 0)
				{
					Bridevel.Data.DataRow currRow = (Bridevel.Data.DataRow)dataSet.Tables["CURRENT_TRANS"].Rows[0];
					String currencyID = currRow.ToString("CURRENCY_ID");
					decimal sysActMatCost = 0.0M;

					// aggMatCost is later loaded with the stored transaction QTY and is the
					// divisor for the per-unit figures.
					Decimal aggMatCost;
					String partID;

					Decimal actMatCost;
					Decimal actLabCost;
					Decimal actBurCost;
					Decimal actServCost;
					Decimal newMetalCost;
					Decimal newLaborCost;
					Decimal newBurdenCost;
					Decimal newServCost;
					Decimal avgCost;
					Decimal avgBurden;
					Boolean transCostUpdated;

					// Same currency as the system, so no conversion is done: 100.00 stays 100.00.
					if (currencyID == sysCurrencyID)
					{
						sysActMatCost = actMaterialCost;
					}
					else
					{
						// On the single-receipt and stored-rate paths, if no lookup returns a row
						// this stays 0, and the converted material cost becomes 0.
						Decimal sellRate = 0.0M;

						if (this.useInvoiceDate)
						{
							#region Multiple Receipts

							// Each invoice line's amount is converted at its own sell rate and
							// summed. Any quantity not yet invoiced is then priced at the entry's
							// unit cost, less lines carrying only an amount, and converted at the
							// order's sell rate. Example: qty 10 and cost 100, with one line of
							// qty 6 for 60 at rate 1.5, gives 90.00; the 4 uninvoiced units add 4
							// × 10 × 1.5 = 60.00 when the order rate is 1.5, for 150.00.
							if (multiInvoices)
							{
								Decimal invQty = 0.0M;
								Decimal invAmount = 0.0M;
								// Divides by the entry's QTY, so a zero quantity raises
								// DivideByZeroException here. The value is recomputed whenever a
								// quantity-less invoice line reduces the cost.
								Decimal adjUnitPrice = actMaterialCost / qty;
								Decimal sysMatCost = 0.0M;
								Decimal invTotQty = 0.0M;
								Decimal purcSellRate = 0.0M;
								Decimal fixedChargeHelper2 = 0.0M;
								// Starts at the full entry cost and is reduced by each
								// quantity-less line's converted amount, so adjUnitPrice prices
								// only the remaining material.
								Decimal unitPriceReducer = actMaterialCost;
								Decimal fixedChargeHelper = 0.0M;

								getInvoiceInfo.Parameters[0] = transactionID;
								getInvoiceInfo.FillDataSet(dataSet, "INVOICE_INFO");

								String invCurrID;
								String purcCurrID;

								foreach (Bridevel.Data.DataRow invoiceRow in dataSet.Tables["INVOICE_INFO"].Rows)
								{
									// hasInConsistentQty below is overwritten for each line, so
									// after the loop it reflects only the last line read.
									invQty = invoiceRow.ToDecimal("QTY");

									// an invoice line without quantity belongs to a MQA receipt
									hasInConsistentQty = (invQty == decimal.Zero);

									// Totals the invoiced quantity so the uninvoiced rest can be
									// priced after the loop.
									invTotQty = invTotQty + invQty;

									invAmount = invoiceRow.ToDecimal("AMOUNT");
									invCurrID = invoiceRow.ToString("CURRENCY_ID");
									sellRate = invoiceRow.ToDecimal("SELL_RATE");
									purcCurrID = invoiceRow.ToString("PURC_CURRENCY");
									// purcSellRate keeps the last line's order sell rate, which
									// prices the uninvoiced remainder. With no invoice lines it
									// stays 0, and the remainder then adds nothing.
									purcSellRate = invoiceRow.ToDecimal("PURC_SELL_RATE");

									// Only a zero-quantity line with a nonzero landed unit price
									// is taken out of the unit price. A zero-quantity line without
									// one is still converted and summed below but leaves
									// adjUnitPrice alone.
									if (invQty == decimal.Zero && invoiceRow.ToDecimal("LANDED_UNIT_PRICE") != decimal.Zero)
									{
										// invoice for MQA
										fixedChargeHelper = invoiceRow.ToDecimal("AMOUNT");

										// When the invoice and order currencies differ, the amount
										// is converted at the invoice sell rate times a buy rate
										// from the payable, or else from INV_TRANS_CURR. Failing
										// both, it is divided by the sell rate alone. When the
										// currencies match, the amount is used unchanged.
										if (purcCurrID != invCurrID)
										{
											getConvRateThroughPayableQuery.Parameters[0] = transactionID;
											getConvRateThroughPayableQuery.Parameters[1] = currencyID;
											getConvRateThroughPayableQuery.FillDataSet(dataSet, "CONV_TO_SYS_CURR_RATE2");

											if (dataSet.Tables["CONV_TO_SYS_CURR_RATE2"].Rows.Count > 0)
											{
												Bridevel.Data.DataRow sellRow = (Bridevel.Data.DataRow)dataSet.Tables["CONV_TO_SYS_CURR_RATE2"].Rows[0];
												decimal buyRate = sellRow.ToDecimal("BUY_RATE");

												// check if this rate is for currency_id
												// otherwise convert to sys currency first
												if (sellRow.ToString("CURRENCY_ID") != sysCurrencyID)
												{
													// The payable's BUY_RATE is kept only when that
													// payable is in system currency; otherwise the
													// entry's SYS_EXCHANGE_RATE is used.
													buyRate = sysExchangeRate;
												}

												fixedChargeHelper2 = MathExtensions.DecimalRound(fixedChargeHelper * sellRate * buyRate, sysCurrDigits);
											}
											else
											{
												getConvRateThroughInvTransCurrQuery.Parameters[0] = transactionID;
												getConvRateThroughInvTransCurrQuery.Parameters[1] = currencyID;
												getConvRateThroughInvTransCurrQuery.FillDataSet(dataSet, "INV_TRANS_CURR_RATE");

												if (dataSet.Tables["INV_TRANS_CURR_RATE"].Rows.Count > 0)
												{
													decimal buyRate = ((Bridevel.Data.DataRow)dataSet.Tables["INV_TRANS_CURR_RATE"].Rows[0]).ToDecimal("BUY_RATE");

													fixedChargeHelper2 = MathExtensions.DecimalRound(fixedChargeHelper * sellRate * buyRate, sysCurrDigits);
												}
												else
												{
													// Divides by sellRate, so a zero sell rate on the
													// invoice line raises DivideByZeroException.
													fixedChargeHelper2 = MathExtensions.DecimalRound(fixedChargeHelper / sellRate, sysCurrDigits);
												}
											}
										}
										else
										{
											fixedChargeHelper2 = invAmount;
										}

										// Example: entry cost 100 and qty 10 with a 20.00
										// quantity-less line leaves 80, so adjUnitPrice becomes 8.
										unitPriceReducer = unitPriceReducer - fixedChargeHelper2;
										adjUnitPrice = unitPriceReducer / qty;
									}

									// Convert invoice amount to SYSCURRENCY_ID
									sysMatCost = MathExtensions.DecimalRound((invAmount * sellRate), sysCurrDigits);
									// Every invoice line, quantity-less ones included, adds its
									// amount times its own sell rate, rounded to sysCurrDigits;
									// for example, 60 × 1.5 = 90.00.
									sysActMatCost = sysActMatCost + sysMatCost;
								}

								if (invTotQty != qty)
								{
									// Applies when no line carried quantity, the last line had
									// none, and nothing was subtracted as a fixed amount. The
									// summed invoice amounts are then discarded, and the whole
									// quantity is priced at adjUnitPrice and the order rate.
									if (invTotQty == decimal.Zero && hasInConsistentQty && fixedChargeHelper2 == decimal.Zero)
									{
										// all are MQA receipt
										sysMatCost = MathExtensions.DecimalRound(qty * adjUnitPrice * purcSellRate, sysCurrDigits);
										sysActMatCost = sysMatCost;
									}
									else
									{
										// there are remaining amount which has not been invoiced
										invQty = qty - invTotQty;
										// Otherwise the missing quantity, e.g. 10 − 6 = 4, is
										// priced at adjUnitPrice and added. If more was invoiced
										// than received, the difference is negative and reduces
										// the total.
										sysMatCost = MathExtensions.DecimalRound(invQty * adjUnitPrice * purcSellRate, sysCurrDigits);
										sysActMatCost = sysActMatCost + sysMatCost;
									}
								}
							}
							else
							{
								#endregion Multiple Receipts

								#region Single Receipt
								// With an entity, the entity fills both the exchange-row filter
								// and the max-date subquery. The invoice date serves as both the
								// subquery bound and the upper end of BETWEEN.
								if (entityID.Length > 0)
								{
									getConvRateThroughPayableBlanketQuery.Parameters[0] = transactionID;
									getConvRateThroughPayableBlanketQuery.Parameters[1] = currencyID;
									getConvRateThroughPayableBlanketQuery.Parameters[2] = transactionID;
									getConvRateThroughPayableBlanketQuery.Parameters[3] = entityID;
									getConvRateThroughPayableBlanketQuery.Parameters[4] = currencyID;
									getConvRateThroughPayableBlanketQuery.Parameters[5] = entityID;
									getConvRateThroughPayableBlanketQuery.Parameters[6] = invoiceDate;
									getConvRateThroughPayableBlanketQuery.Parameters[7] = invoiceDate;
								}
								else
								{
									getConvRateThroughPayableBlanketQuery.Parameters[0] = transactionID;
									getConvRateThroughPayableBlanketQuery.Parameters[1] = currencyID;
									getConvRateThroughPayableBlanketQuery.Parameters[2] = transactionID;
									getConvRateThroughPayableBlanketQuery.Parameters[3] = currencyID;
									getConvRateThroughPayableBlanketQuery.Parameters[4] = invoiceDate;
									getConvRateThroughPayableBlanketQuery.Parameters[5] = invoiceDate;
								}

								getConvRateThroughPayableBlanketQuery.FillDataSet(dataSet, "CONV_TO_SYS_CURR_RATE");
								if (dataSet.Tables["CONV_TO_SYS_CURR_RATE"].Rows.Count > 0)
								{
									// Only the first returned row's SELL_RATE is used.
									sellRate = ((Bridevel.Data.DataRow)dataSet.Tables["CONV_TO_SYS_CURR_RATE"].Rows[0]).ToDecimal("SELL_RATE");
								}
								else
								{
									// no blanket order for this voucher
									// see if an invoice exists
									getConvRateThroughPayableQuery.Parameters[0] = transactionID;
									getConvRateThroughPayableQuery.Parameters[1] = currencyID;
									getConvRateThroughPayableQuery.FillDataSet(dataSet, "CONV_TO_SYS_CURR_RATE2");

									if (dataSet.Tables["CONV_TO_SYS_CURR_RATE2"].Rows.Count > 0)
									{
										Bridevel.Data.DataRow sellRow2 = (Bridevel.Data.DataRow)dataSet.Tables["CONV_TO_SYS_CURR_RATE2"].Rows[0];
										// A payable in system currency supplies its own SELL_RATE;
										// otherwise the entry's SYS_EXCHANGE_RATE is used.
										if (sellRow2.ToString("CURRENCY_ID") == sysCurrencyID)
										{
											sellRate = sellRow2.ToDecimal("SELL_RATE");
										}
										else
										{
											sellRate = sysExchangeRate;
										}
									}
									else
									{
										getConvRateThroughInvTransCurrQuery.Parameters[0] = transactionID;
										getConvRateThroughInvTransCurrQuery.Parameters[1] = currencyID;
										getConvRateThroughInvTransCurrQuery.FillDataSet(dataSet, "INV_TRANS_CURR_RATE");

										if (dataSet.Tables["INV_TRANS_CURR_RATE"].Rows.Count > 0)
										{
											sellRate = ((Bridevel.Data.DataRow)dataSet.Tables["INV_TRANS_CURR_RATE"].Rows[0]).ToDecimal("SELL_RATE");
										}
									}
								}

								// Converts by multiplication: 100 at sell rate 1.25 gives 125.00.
								sysActMatCost = MathExtensions.DecimalRound((actMaterialCost * sellRate), sysCurrDigits);
							}
							#endregion Single Receipt
						}
						else
						{
							// Without invoice-date rates, the rate stored on INV_TRANS_CURR for
							// the order currency is the only source.
							getConvRateThroughInvTransCurrQuery.Parameters[0] = transactionID;
							getConvRateThroughInvTransCurrQuery.Parameters[1] = currencyID;
							getConvRateThroughInvTransCurrQuery.FillDataSet(dataSet, "INV_TRANS_CURR_RATE");

							if (dataSet.Tables["INV_TRANS_CURR_RATE"].Rows.Count > 0)
							{
								sellRate = ((Bridevel.Data.DataRow)dataSet.Tables["INV_TRANS_CURR_RATE"].Rows[0]).ToDecimal("SELL_RATE");
							}

							sysActMatCost = MathExtensions.DecimalRound((actMaterialCost * sellRate), sysCurrDigits);
						}
					}

					// Stored values from the receipt row: QTY becomes the divisor, and the four
					// costs are compared with the rebuilt totals below.
					aggMatCost = currRow.ToDecimal("QTY");
					partID = currRow.ToString("PART_ID");
					actMatCost = currRow.ToDecimal("ACT_MATERIAL_COST");
					actLabCost = currRow.ToDecimal("ACT_LABOR_COST");
					actBurCost = currRow.ToDecimal("ACT_BURDEN_COST");
					actServCost = currRow.ToDecimal("ACT_SERVICE_COST");

					avgCost = 0.0M;
					// A zero or negative stored quantity leaves avgCost at 0, so the rebuilt
					// material below is only the fixed charge.
					if (aggMatCost > 0)
					{
						avgCost = sysActMatCost / aggMatCost;
					}
					Decimal purcBurdenPercent = 0.0M;
					Decimal purcBurdenPerUnit = 0.0M;

					// Burden rates come from PART_SITE for the receiver's site when one is known,
					// otherwise from PART. An empty PART_ID, or no row, leaves both at 0.
					if (partID.Length > 0)
					{
						Bridevel.Data.Query getPartSite = this.NewQuery();

						if (siteID.Length > 0)
						{
							getPartSite.Prepare("select PURC_BUR_PERCENT, PURC_BUR_PER_UNIT "
								+ " from VMFG.PART_SITE where PART_ID = ? and SITE_ID = ?");
							getPartSite.Parameters[0] = partID;
							getPartSite.Parameters[1] = siteID;
							getPartSite.Execute();
						}
						else
						{
							getPartSite.Prepare("select PURC_BUR_PERCENT, PURC_BUR_PER_UNIT "
								+ " from VMFG.PART where ID = ?");
							getPartSite.Parameters[0] = partID;
							getPartSite.Execute();
						}

						if (getPartSite.Read())
						{
							purcBurdenPercent = getPartSite.ToDecimal("PURC_BUR_PERCENT");
							purcBurdenPerUnit = getPartSite.ToDecimal("PURC_BUR_PER_UNIT");
						}
						getPartSite.Dispose();
					}

					// PURC_BUR_PERCENT is held as a percentage, so 5 becomes 0.05.
					if (purcBurdenPercent > 0)
					{
						purcBurdenPercent = purcBurdenPercent / 100;
					}

					// avgCost times quantity gives back the converted material cost, to which the
					// fixed charge is added. Example: 150.00 material, fixed charge 10, 5% burden
					// and 0.20 per unit on 10 units give material 160 and burden 160 × 0.05 + 10 ×
					// 0.20 = 10. Labor and service on the receipt are set to 0.
					newMetalCost = ((avgCost * aggMatCost) + fixedCharge);
					newLaborCost = 0.0M;
					newServCost = 0.0M;
					newBurdenCost = ((newMetalCost * purcBurdenPercent) + (aggMatCost * purcBurdenPerUnit));
					avgCost = 0.0M; avgBurden = 0.0M;

					// Per-unit material and burden used to reprice each slice below; both stay 0
					// when the quantity is not positive.
					if (aggMatCost > 0)
					{
						avgCost = newMetalCost / aggMatCost;
						avgBurden = newBurdenCost / aggMatCost;
					}

					// Compares only totals: the new material plus burden against the sum of all
					// four stored costs, so a shift between buckets with the same sum counts as
					// unchanged. Example: stored 150 + 0 + 10 + 0 = 160 against rebuilt 160 + 10 =
					// 170 counts as updated.
					transCostUpdated = ((newMetalCost + newBurdenCost) != (actMatCost + actLabCost + actBurCost + actServCost));

					// With invoice-date rates on, currency rows and slices are revisited even when
					// the total is unchanged. Writes to INVENTORY_TRANS and INV_TRANS_DIST inside
					// stay guarded by transCostUpdated.
					if (transCostUpdated || this.useInvoiceDate)
					{
						if (transCostUpdated)
						{
							updateInvTransCost.Parameters[0] = newMetalCost;
							updateInvTransCost.Parameters[1] = newLaborCost;
							updateInvTransCost.Parameters[2] = newBurdenCost;
							updateInvTransCost.Parameters[3] = newServCost;
							updateInvTransCost.Parameters[4] = transactionID;
							updateInvTransCost.Execute();
						}

						// Clearing the date makes UpdateInvTransCurr keep stored rates, both for
						// the receipt and for each consuming transaction below.
						if (hasInConsistentQty)
						{
							invoiceDate = DateTime.MinValue;
						}

						// The receipt's currency rows receive the rebuilt costs even when
						// INVENTORY_TRANS was left as it was.
						UpdateInvTransCurr(transactionID, newMetalCost, newLaborCost, newBurdenCost, newServCost, invoiceDate);

						getOutTransDistQuery.Parameters[0] = transactionID;
						getOutTransDistQuery.FillDataSet(dataSet, "OUT_TRANS");

						foreach (Bridevel.Data.DataRow outTransDistRow in dataSet.Tables["OUT_TRANS"].Rows)
						{
							Int32 outTransID = outTransDistRow.ToInt32("TRANSACTION_ID");
							decimal oldQty = outTransDistRow.ToDecimal("QTY");
							decimal oldDistQty = outTransDistRow.ToDecimal("DIST_QTY");
							Decimal oldMatlCost = outTransDistRow.ToDecimal("OLD_ACT_MATERIAL_COST");
							Decimal oldLaborCost = outTransDistRow.ToDecimal("OLD_ACT_LABOR_COST");
							Decimal oldBurdenCost = outTransDistRow.ToDecimal("OLD_ACT_BURDEN_COST");
							Decimal oldServCost = outTransDistRow.ToDecimal("OLD_ACT_SERVICE_COST");
							Decimal oldIssueBurden = outTransDistRow.ToDecimal("OLD_ISSUE_BURDEN");
							Decimal oldDistMatlCost = outTransDistRow.ToDecimal("DIST_ACT_MATERIAL_COST");
							Decimal oldDistLaborCost = outTransDistRow.ToDecimal("DIST_ACT_LABOR_COST");
							Decimal oldDistBurdenCost = outTransDistRow.ToDecimal("DIST_ACT_BURDEN_COST");
							Decimal oldDistServCost = outTransDistRow.ToDecimal("DIST_ACT_SERVICE_COST");
							String workOrderBaseID = outTransDistRow.ToString("WORKORDER_BASE_ID");
							String workOrderLotID = outTransDistRow.ToString("WORKORDER_LOT_ID");
							String workOrderSplitID = outTransDistRow.ToString("WORKORDER_SPLIT_ID");
							String workOrderSubID = outTransDistRow.ToString("WORKORDER_SUB_ID");
							String workOrderOperationNo = outTransDistRow.ToString("OPERATION_SEQ_NO");
							String workOrderReqPieceNo = outTransDistRow.ToString("REQ_PIECE_NO");
							Int32 transferTransID = outTransDistRow.ToInt32("TRANSFER_TRANS_ID");

							// Each slice is repriced at the new per-unit cost; for example, 3
							// units at 16.00 material and 1.00 burden give 48.00 and 3.00. Under
							// costing method "S", the slice burden is 0.
							newMetalCost = avgCost * oldDistQty;
							newBurdenCost = avgBurden * oldDistQty;
							newLaborCost = 0.0M;

							if (costingMethod == "S")
							{
								newBurdenCost = 0.0M;
							}

							newServCost = 0.0M;
							// Deltas against the slice's old cost are added to the consuming
							// transaction's stored totals, so other slices that fed it keep their
							// share.
							Decimal inVMatlCost = newMetalCost - oldDistMatlCost;
							Decimal inVLaborCost = newLaborCost - oldDistLaborCost;
							Decimal inVBurdenCost = newBurdenCost - oldDistBurdenCost;
							Decimal inVServCost = newServCost - oldDistServCost;

							Decimal resultMatlCost = oldMatlCost + inVMatlCost;
							Decimal resultLaborCost = oldLaborCost + inVLaborCost;
							Decimal resultBurdenCost = oldBurdenCost + inVBurdenCost;
							Decimal resultServCost = oldServCost + inVServCost;

							Decimal newIssueBurdenCost = 0.0M;
							Decimal issueBurdenPercent = 0.0M;
							Decimal issueBurdenPerUnit = 0.0M;
							Decimal adjustedBurden = 0.0M;

							// When the consumer is tied to a work order requirement piece, its
							// ADD_BURDEN is rebuilt from the requirement's BURDEN_PERCENT and
							// BURDEN_PER_UNIT. Only the change from the old issue burden is added
							// to the burden total.
							if (workOrderReqPieceNo.Length > 0)
							{
								Bridevel.Data.Query getRequirement = this.NewQuery();
								getRequirement.Prepare("select BURDEN_PERCENT, BURDEN_PER_UNIT"
										+ " from VMFG.REQUIREMENT where"
										+ " WORKORDER_TYPE = ?"
										+ " and WORKORDER_BASE_ID = ?"
										+ " and WORKORDER_LOT_ID = ?"
										+ " and WORKORDER_SPLIT_ID = ?"
										+ " and WORKORDER_SUB_ID = ?"
										+ " and OPERATION_SEQ_NO = ?"
										+ " and PIECE_NO = ?");

								// The work order type is fixed to "W" here, whatever
								// WORKORDER_TYPE the row holds.
								getRequirement.Parameters[0] = "W";
								getRequirement.Parameters[1] = workOrderBaseID;
								getRequirement.Parameters[2] = workOrderLotID;
								getRequirement.Parameters[3] = workOrderSplitID;
								getRequirement.Parameters[4] = workOrderSubID;
								getRequirement.Parameters[5] = workOrderOperationNo;
								getRequirement.Parameters[6] = workOrderReqPieceNo;
								getRequirement.Execute();

								if (getRequirement.Read())
								{
									issueBurdenPercent = getRequirement.ToDecimal("BURDEN_PERCENT");
									issueBurdenPerUnit = getRequirement.ToDecimal("BURDEN_PER_UNIT");
								}
								getRequirement.Dispose();

								// Takes the old issue burden out so the percentage below is not
								// applied to its own earlier result.
								oldBurdenCost = oldBurdenCost - oldIssueBurden;

								Decimal burdenableCost = oldMatlCost + inVMatlCost + oldLaborCost + inVLaborCost + oldBurdenCost + inVBurdenCost + oldServCost + inVServCost;
								// Example: material 48, burden 5 of which 2 is issue burden, no
								// deltas, 10% and 0.50 per unit on 3 units. Burdenable is 48 + 3 =
								// 51, new issue burden is 1.50 + 5.10 = 6.60, and the adjustment
								// is 4.60.
								newIssueBurdenCost = (oldQty * issueBurdenPerUnit) + (burdenableCost * (issueBurdenPercent / 100));
								adjustedBurden = newIssueBurdenCost - oldIssueBurden;

								resultBurdenCost += adjustedBurden;
							}

							// The consumer's totals are written only when the receipt's total
							// changed; its currency rows are rewritten either way.
							if (transCostUpdated)
							{
								updateReturnedInvTransCost.Parameters[0] = resultMatlCost;
								updateReturnedInvTransCost.Parameters[1] = resultLaborCost;
								updateReturnedInvTransCost.Parameters[2] = resultBurdenCost;
								updateReturnedInvTransCost.Parameters[3] = resultServCost;
								updateReturnedInvTransCost.Parameters[4] = newIssueBurdenCost;
								updateReturnedInvTransCost.Parameters[5] = outTransID;
								updateReturnedInvTransCost.Execute();
							}

							UpdateInvTransCurr(outTransID, resultMatlCost, resultLaborCost, resultBurdenCost, resultServCost, invoiceDate);

							// The slice keeps its new absolute cost. A transfer issue then passes
							// its cost to the paired receipt, and issues with returns are
							// rebalanced, both starting at call level 0.
							if (transCostUpdated)
							{
								updateInvTransDistCost.Parameters[0] = newMetalCost;
								updateInvTransDistCost.Parameters[1] = newLaborCost;
								updateInvTransDistCost.Parameters[2] = newBurdenCost;
								updateInvTransDistCost.Parameters[3] = newServCost;
								updateInvTransDistCost.Parameters[4] = transactionID;
								updateInvTransDistCost.Parameters[5] = outTransID;
								updateInvTransDistCost.Execute();
								if (transferTransID > 0)
								{
									// Only a positive TRANSFER_TRANS_ID marks the consumer as a
									// transfer issue.
									UpdateTransferCosts(outTransID, 0);
								}
								UpdateReturnCosts(outTransDistRow, 0);
							}
						}
						// Reached only with invoice-date rates on and an unchanged total: the
						// receipt's purchase order is flagged with POSTING_CANDIDATE 'Y'.
						if (!transCostUpdated)
						{
							Bridevel.Data.Query purchOrderQuery = this.NewQuery();
							Bridevel.Data.Updater purchOrderUpdate = this.NewUpdater("PURCHASE_ORDER");
							try
							{
								purchOrderQuery.Prepare("select PURC_ORDER_ID from VMFG.INVENTORY_TRANS where TRANSACTION_ID = ?");
								purchOrderUpdate.Prepare("update PURCHASE_ORDER set POSTING_CANDIDATE = 'Y' where ID = ?");
								string purchOrderID = string.Empty;
								purchOrderQuery.Parameters[0] = transactionID;
								purchOrderQuery.Execute();
								if (purchOrderQuery.Read())
								{
									purchOrderID = purchOrderQuery.ToString("PURC_ORDER_ID");
								}
								purchOrderQuery.CloseReader();
								if (purchOrderID.Length == 0)
								{
									// No row, or an empty PURC_ORDER_ID, raises UserException for
									// this transaction, and the finally block still disposes the
									// query and updater.
									throw new UserException(this, "CostInvTrans_FailedPOLookup", new object[] { transactionID });
								}
								purchOrderUpdate.Parameters[0] = purchOrderID;
								purchOrderUpdate.Execute();
							}
							finally
							{
								if (purchOrderQuery != null) purchOrderQuery.Dispose();
								if (purchOrderUpdate != null) purchOrderUpdate.Dispose();
							}
						}
					}
				}
			}

			if (dataSet != null) dataSet.Dispose();
			if (getCurrentInvTransQuery != null) getCurrentInvTransQuery.Dispose();
			if (getOutTransDistQuery != null) getOutTransDistQuery.Dispose();
			if (updateInvTransCost != null) updateInvTransCost.Dispose();
			if (updateReturnedInvTransCost != null) updateReturnedInvTransCost.Dispose();
			if (updateInvTransDistCost != null) updateInvTransDistCost.Dispose();
			if (getConvRateThroughPayableBlanketQuery != null) getConvRateThroughPayableBlanketQuery.Dispose();
			if (getConvRateThroughPayableQuery != null) getConvRateThroughPayableQuery.Dispose();
			if (getConvRateThroughInvTransCurrQuery != null) getConvRateThroughInvTransCurrQuery.Dispose();
			if (getInvoiceInfo != null) getInvoiceInfo.Dispose();
		}

		/// <summary>
		/// Passing DateTime.MinValue makes the six-argument overload skip the invoice rate lookup
		/// and reuse each currency row's stored rates.
		/// </summary>
		private void UpdateInvTransCurr(Int32 transactionID, decimal actMaterialCost,
			decimal actLaborCost, decimal actBurdenCost, decimal actServiceCost)
		{
			DateTime invoiceDate = DateTime.MinValue;
			UpdateInvTransCurr(transactionID, actMaterialCost, actLaborCost, actBurdenCost, actServiceCost, invoiceDate);
		}

		/// <summary>
		/// Rewrites the currency copies of a transaction from its stored total costs.
		/// </summary>
		private void UpdateInvTransCurrFromTrans(Int32 transactionID)
		{
			// Reads the transaction's current four totals, which may include additive updates, and
			// passes them on. The reader is closed before the nested update runs, and a missing
			// transaction changes nothing.
			Bridevel.Data.Query getCosts = this.NewQuery();
			try
			{
				getCosts.Prepare("select ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST from VMFG.INVENTORY_TRANS where TRANSACTION_ID = ?");
				getCosts.Parameters[0] = transactionID;
				getCosts.Execute();
				if (getCosts.Read())
				{
					Decimal matCost = getCosts.ToDecimal("ACT_MATERIAL_COST");
					Decimal labCost = getCosts.ToDecimal("ACT_LABOR_COST");
					Decimal burCost = getCosts.ToDecimal("ACT_BURDEN_COST");
					Decimal servCost = getCosts.ToDecimal("ACT_SERVICE_COST");
					getCosts.CloseReader();
					UpdateInvTransCurr(transactionID, matCost, labCost, burCost, servCost);
				}
			}
			finally
			{
				getCosts.Dispose();
			}
		}

		/// <summary>
		/// For each INV_TRANS_CURR row of the transaction, multiplies the four given costs by the
		/// row's buy rate, rounds to sysCurrDigits, and stores costs and rates back. With a real
		/// invoice date, nonzero rates from that date's payables, or exchange rows for zero-total
		/// payables, replace the stored ones. Example: material 125.00 at buy rate 0.8 gives
		/// 100.00.
		/// </summary>
		private void UpdateInvTransCurr(Int32 transactionID, decimal actMaterialCost,
			decimal actLaborCost, decimal actBurdenCost, decimal actServiceCost, DateTime invoiceDate)
		{
			Bridevel.Data.DataSet dataSet = new Bridevel.Data.DataSet();
			StringBuilder currencyIDList = new StringBuilder();
			Bridevel.Data.Query getCurrList = this.NewQuery();
			Bridevel.Data.Query getCurrBuyAndSellRates = this.NewQuery();
			Bridevel.Data.Updater updateTransCurrCost = this.NewUpdater("INV_TRANS_CURR");

			String entSQLCond = String.Empty;

			updateTransCurrCost.Prepare("update INV_TRANS_CURR set ACT_MATERIAL_COST = ?, ACT_LABOR_COST = ?"
				+ ", ACT_BURDEN_COST = ?, ACT_SERVICE_COST = ?, BUY_RATE = ?, SELL_RATE = ? "
				+ "where TRANSACTION_ID = ? and CURRENCY_ID = ?");

			// Every currency row of the transaction is rewritten; its stored BUY_RATE and
			// SELL_RATE are kept as fallbacks.
			getCurrList.Prepare("select CURRENCY_ID, BUY_RATE, SELL_RATE from VMFG.INV_TRANS_CURR where transaction_id = ?");
			getCurrList.Parameters[0] = transactionID;
			getCurrList.FillDataSet(dataSet, "TRANS_CURR");

			// Builds a quoted, comma-separated list of the transaction's currency IDs, each item
			// made with FormatExpression, and splices it into the IN clauses.
			if (invoiceDate != DateTime.MinValue)
			{
				foreach (System.Data.DataRow strRow in dataSet.Tables["TRANS_CURR"].Select())
				{
					Bridevel.Data.DataRow tempRow = (Bridevel.Data.DataRow)strRow;
					String currID = tempRow.ToString("CURRENCY_ID");

					if (currencyIDList.Length != 0)
					{
						currencyIDList.Append(Bridevel.Data.DataTable.FormatExpression(",'{0}'", new object[] { (currID) }));
					}
					else
					{
						currencyIDList.Append(Bridevel.Data.DataTable.FormatExpression("'{0}'", new object[] { (currID) }));
					}
				}

				// With no currency rows, no rate query is run, and the update loop below has
				// nothing to do either.
				if (currencyIDList.Length != 0)
				{
					// Column 4 is CREATE_DATE, so the combined UNION result is ordered with the
					// newest payable first.
					if (entityID.Length > 0)
					{
						entSQLCond = " UNION select it.CURRENCY_ID, ce.buy_rate, ce.sell_rate, p.CREATE_DATE from VMFG.PAYABLE p, VMFG.PAYABLE_LINE pl, " +
							"VMFG.RECEIVER_LINE rl, VMFG.CURRENCY_EXCHANGE ce, VMFG.INV_TRANS_CURR it where rl.TRANSACTION_ID = ? " +
							"and rl.TRANSACTION_ID = it.TRANSACTION_ID and rl.RECEIVER_ID = pl.RECEIVER_ID and pl.VOUCHER_ID = p.VOUCHER_ID " +
							"and p.PAY_STATUS != 'X' and it.CURRENCY_ID = ce.CURRENCY_ID and ce.ENTITY_ID = ? and it.CURRENCY_ID IN (" + currencyIDList.ToString() + ") " +
							"and p.TOTAL_AMOUNT = 0 and ce.EFFECTIVE_DATE between (select max(effective_date) from VMFG.CURRENCY_EXCHANGE y where " +
							"y.ENTITY_ID = ? and ce.CURRENCY_ID = y.CURRENCY_ID and y.EFFECTIVE_DATE <= ? ) and ? order by 4 desc";
					}
					else
					{
						entSQLCond = " UNION select it.CURRENCY_ID, ce.buy_rate, ce.sell_rate, p.CREATE_DATE from VMFG.PAYABLE p, VMFG.PAYABLE_LINE pl, " +
							"VMFG.RECEIVER_LINE rl, VMFG.CURRENCY_EXCHANGE ce, VMFG.INV_TRANS_CURR it where rl.TRANSACTION_ID = ? " +
							"and rl.TRANSACTION_ID = it.TRANSACTION_ID and rl.RECEIVER_ID = pl.RECEIVER_ID and pl.VOUCHER_ID = p.VOUCHER_ID " +
							"and p.PAY_STATUS != 'X' and it.CURRENCY_ID = ce.CURRENCY_ID and it.CURRENCY_ID IN (" + currencyIDList.ToString() + ") " +
							"and p.TOTAL_AMOUNT = 0 and ce.EFFECTIVE_DATE between (select max(effective_date) from VMFG.CURRENCY_EXCHANGE y where " +
							"ce.CURRENCY_ID = y.CURRENCY_ID and y.EFFECTIVE_DATE <= ? ) and ? order by 4 desc";
					}

					try
					{
						// Parameters follow the ? marks: transaction and invoice date for the
						// PAYABLE_CURR half, the same again for the payable's own currency half,
						// then the exchange tail's transaction, the entity twice when present, and
						// the invoice date twice. That makes nine slots with an entity and seven
						// without.
						getCurrBuyAndSellRates.Prepare("select pc.CURRENCY_ID, pc.BUY_RATE, pc.SELL_RATE, p.CREATE_DATE from VMFG.PAYABLE_CURR pc, " +
							"VMFG.PAYABLE p, VMFG.PAYABLE_LINE pl, VMFG.RECEIVER_LINE rl where rl.TRANSACTION_ID = ? and rl.RECEIVER_ID = pl.RECEIVER_ID and " +
							"pl.VOUCHER_ID = p.VOUCHER_ID and p.PAY_STATUS != 'X' and p.VOUCHER_ID = pc.VOUCHER_ID and pc.CURRENCY_ID in (" +
							currencyIDList.ToString() + ") and p.INVOICE_DATE = ? and p.TOTAL_AMOUNT != 0 " +
							" UNION select p.CURRENCY_ID, p.BUY_RATE, p.SELL_RATE, p.CREATE_DATE from VMFG.PAYABLE p, VMFG.PAYABLE_LINE pl, " +
							"VMFG.RECEIVER_LINE rl where rl.TRANSACTION_ID = ? and rl.RECEIVER_ID = pl.RECEIVER_ID and " +
							"pl.VOUCHER_ID = p.VOUCHER_ID and p.PAY_STATUS != 'X' and p.CURRENCY_ID in (" + currencyIDList.ToString() +
							") and p.INVOICE_DATE = ? and p.TOTAL_AMOUNT != 0 " + entSQLCond);

						if (entityID.Length > 0)
						{
							getCurrBuyAndSellRates.Parameters[0] = transactionID;
							getCurrBuyAndSellRates.Parameters[1] = invoiceDate;
							getCurrBuyAndSellRates.Parameters[2] = transactionID;
							getCurrBuyAndSellRates.Parameters[3] = invoiceDate;
							getCurrBuyAndSellRates.Parameters[4] = transactionID;
							getCurrBuyAndSellRates.Parameters[5] = entityID;
							getCurrBuyAndSellRates.Parameters[6] = entityID;
							getCurrBuyAndSellRates.Parameters[7] = invoiceDate;
							getCurrBuyAndSellRates.Parameters[8] = invoiceDate;
						}
						else
						{
							getCurrBuyAndSellRates.Parameters[0] = transactionID;
							getCurrBuyAndSellRates.Parameters[1] = invoiceDate;
							getCurrBuyAndSellRates.Parameters[2] = transactionID;
							getCurrBuyAndSellRates.Parameters[3] = invoiceDate;
							getCurrBuyAndSellRates.Parameters[4] = transactionID;
							getCurrBuyAndSellRates.Parameters[5] = invoiceDate;
							getCurrBuyAndSellRates.Parameters[6] = invoiceDate;
						}
						getCurrBuyAndSellRates.FillDataSet(dataSet, "NEW_BUY_RATES");
					}
					finally
					{
						getCurrBuyAndSellRates.Dispose();
					}
				}
			}

			foreach (System.Data.DataRow strRow in dataSet.Tables["TRANS_CURR"].Select())
			{
				Bridevel.Data.DataRow tempRow = (Bridevel.Data.DataRow)strRow;
				String currID = tempRow.ToString("CURRENCY_ID");

				Decimal buyRateForInvoice = 0.0M;
				Decimal sellRateForInvoice = 0.0M;

				if (invoiceDate != DateTime.MinValue)
				{
					Bridevel.Data.DataRow[] invoiceRate =
						((Bridevel.Data.DataTable)dataSet.Tables["NEW_BUY_RATES"]).Select("CURRENCY_ID = '{0}'",
						null, new Object[] { currID });

					// Only the first rate row found for this currency is used.
					if (invoiceRate.Length != 0)
					{
						Bridevel.Data.DataRow rateRow = invoiceRate[0];

						if (rateRow != null)
						{
							buyRateForInvoice = rateRow.ToDecimal("BUY_RATE");
							sellRateForInvoice = rateRow.ToDecimal("SELL_RATE");
						}
					}
				}

				// A zero invoice rate, or none found, falls back to the stored rate, so this
				// lookup never replaces a stored rate with 0.
				Decimal buyRate = buyRateForInvoice != 0.0M ? buyRateForInvoice : tempRow.ToDecimal("BUY_RATE");
				Decimal sellRate = sellRateForInvoice != 0.0M ? sellRateForInvoice : tempRow.ToDecimal("SELL_RATE");
				Decimal newActMaterialCost = MathExtensions.DecimalRound(actMaterialCost * buyRate, sysCurrDigits);
				Decimal newActLaborCost = MathExtensions.DecimalRound(actLaborCost * buyRate, sysCurrDigits);
				Decimal newActBurdenCost = MathExtensions.DecimalRound(actBurdenCost * buyRate, sysCurrDigits);
				Decimal newActServiceCost = MathExtensions.DecimalRound(actServiceCost * buyRate, sysCurrDigits);

				updateTransCurrCost.Parameters[0] = newActMaterialCost;
				updateTransCurrCost.Parameters[1] = newActLaborCost;
				updateTransCurrCost.Parameters[2] = newActBurdenCost;
				updateTransCurrCost.Parameters[3] = newActServiceCost;
				updateTransCurrCost.Parameters[4] = buyRate;
				updateTransCurrCost.Parameters[5] = sellRate;
				updateTransCurrCost.Parameters[6] = transactionID;
				updateTransCurrCost.Parameters[7] = currID;
				// Rates are saved with the costs, so invoice rates found here become the stored
				// rates for later calls without a date.
				updateTransCurrCost.Execute();
			}

			dataSet.Dispose();
			getCurrList.Dispose();
			updateTransCurrCost.Dispose();
		}

		/// <summary>
		/// For a transfer issue, copies its four totals onto the paired receipt, then spreads them
		/// over every slice that receipt fed. Each slice's change is added to its consuming
		/// transaction and to the slice row. Consumers that are transfers recurse with callLevel +
		/// 1; callLevel itself only limits UpdateReturnCosts.
		/// </summary>
		private void UpdateTransferCosts(Int32 outTransactionID, Int32 callLevel)
		{
			Bridevel.Data.DataSet dataSet = new Bridevel.Data.DataSet();
			Bridevel.Data.Query getTransInfo = this.NewQuery();
			Bridevel.Data.Query getTransUpload = this.NewQuery();
			Bridevel.Data.Updater updateInvTransCost = this.NewUpdater("INVENTORY_TRANS");
			Bridevel.Data.Updater updateInvTransCostAdditive = this.NewUpdater("INVENTORY_TRANS");
			Bridevel.Data.Updater updateInvTransDistCost = this.NewUpdater("INV_TRANS_DIST");

			try
			{
				// The early return still runs the finally block, which disposes the objects
				// created above.
				if (!fifoByLocation)
				{
					//* If not configured for FIFO by Location, we don't copy transfer FIFO costs
					return;
				}

				updateInvTransCost.Prepare("update INVENTORY_TRANS set ACT_MATERIAL_COST = ?, ACT_LABOR_COST = ?, ACT_BURDEN_COST = ?, ACT_SERVICE_COST = ? where TRANSACTION_ID = ?");
				updateInvTransCostAdditive.Prepare("update INVENTORY_TRANS set ACT_MATERIAL_COST = ACT_MATERIAL_COST + ?, ACT_LABOR_COST = ACT_LABOR_COST + ?, ACT_BURDEN_COST = ACT_BURDEN_COST + ?, ACT_SERVICE_COST = ACT_SERVICE_COST + ? where TRANSACTION_ID = ?");
				updateInvTransDistCost.Prepare("update INV_TRANS_DIST set ACT_MATERIAL_COST = ACT_MATERIAL_COST + ?, ACT_LABOR_COST = ACT_LABOR_COST + ?, ACT_BURDEN_COST = ACT_BURDEN_COST + ?, ACT_SERVICE_COST = ACT_SERVICE_COST + ? where OUT_TRANS_ID = ? and IN_TRANS_ID = ?");

				getTransInfo.Prepare("select QTY, ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, TRANSFER_TRANS_ID from VMFG.INVENTORY_TRANS where TRANSACTION_ID = ?");
				getTransInfo.Parameters[0] = outTransactionID;
				getTransInfo.FillDataSet(dataSet, "INVENTORY_TRANS");

				// The transaction must exist: with no row, Rows[0] throws, and the finally block
				// still disposes everything.
				Bridevel.Data.DataRow getTransRow = (Bridevel.Data.DataRow)dataSet.Tables["INVENTORY_TRANS"].Rows[0];
				Int32 qty = getTransRow.ToInt32("QTY");
				Int32 inTransactionID = getTransRow.ToInt32("TRANSFER_TRANS_ID");
				Decimal actMaterialCost = getTransRow.ToDecimal("ACT_MATERIAL_COST");
				Decimal actLaborCost = getTransRow.ToDecimal("ACT_LABOR_COST");
				Decimal actServiceCost = getTransRow.ToDecimal("ACT_SERVICE_COST");
				Decimal actBurdenCost = getTransRow.ToDecimal("ACT_BURDEN_COST");

				// TRANSFER_TRANS_ID names the paired receipt, which takes the issue's full totals.
				updateInvTransCost.Parameters[0] = actMaterialCost;
				updateInvTransCost.Parameters[1] = actLaborCost;
				updateInvTransCost.Parameters[2] = actBurdenCost;
				updateInvTransCost.Parameters[3] = actServiceCost;
				updateInvTransCost.Parameters[4] = inTransactionID;
				updateInvTransCost.Execute();

				this.UpdateInvTransCurr(inTransactionID, actMaterialCost, actLaborCost, actBurdenCost, actServiceCost);

				// A zero quantity stops after the copy, before the divisions below.
				if (qty == 0)
				{
					return;
				}

				Decimal avgMaterialCost = actMaterialCost / qty;
				Decimal avgLaborCost = actLaborCost / qty;
				Decimal avgServiceCost = actServiceCost / qty;
				Decimal avgBurdenCost = actBurdenCost / qty;
				Int32 totDistQty = 0;

				getTransUpload.Prepare("select D.OUT_TRANS_ID, D.DIST_QTY, D.ACT_MATERIAL_COST, D.ACT_LABOR_COST, "
					+ "D.ACT_BURDEN_COST, D.ACT_SERVICE_COST, T.TRANSFER_TRANS_ID, T.WORKORDER_TYPE, "
					+ "T.WORKORDER_BASE_ID, T.WORKORDER_LOT_ID, T.WORKORDER_SPLIT_ID, T.WORKORDER_SUB_ID, T.OPERATION_SEQ_NO, "
					+ "T.REQ_PIECE_NO, T.CUST_ORDER_ID, T.CUST_ORDER_LINE_NO "
					+ "from VMFG.INV_TRANS_DIST D, VMFG.INVENTORY_TRANS T where D.IN_TRANS_ID = ? and D.OUT_TRANS_ID = T.TRANSACTION_ID");
				getTransUpload.Parameters[0] = inTransactionID;
				getTransUpload.FillDataSet(dataSet, "OUTBOUND");

				foreach (Bridevel.Data.DataRow transupRow in dataSet.Tables["OUTBOUND"].Select())
				{
					Int32 distQty = transupRow.ToInt32("DIST_QTY");

					// The slice that brings the running quantity to the full total takes whatever
					// remains in getTransRow, so rounding from the averages ends up there.
					// Example: 10.00 over three 1-unit slices gives 3.333… twice and the remaining
					// 3.333… last, summing exactly to 10.00. If the quantities never reach the
					// total exactly, every slice gets an average share.
					if ((totDistQty + distQty) == qty)
					{
						actMaterialCost = getTransRow.ToDecimal("ACT_MATERIAL_COST");
						actLaborCost = getTransRow.ToDecimal("ACT_LABOR_COST");
						actServiceCost = getTransRow.ToDecimal("ACT_SERVICE_COST");
						actBurdenCost = getTransRow.ToDecimal("ACT_BURDEN_COST");
					}
					else
					{
						actMaterialCost = avgMaterialCost * distQty;
						actLaborCost = avgLaborCost * distQty;
						actServiceCost = avgServiceCost * distQty;
						actBurdenCost = avgBurdenCost * distQty;
						// Decrements only the in-memory copy of the totals, which is never written
						// back.
						getTransRow["ACT_MATERIAL_COST"] = getTransRow.ToDecimal("ACT_MATERIAL_COST") - actMaterialCost;
						getTransRow["ACT_LABOR_COST"] = getTransRow.ToDecimal("ACT_LABOR_COST") - actLaborCost;
						getTransRow["ACT_SERVICE_COST"] = getTransRow.ToDecimal("ACT_SERVICE_COST") - actServiceCost;
						getTransRow["ACT_BURDEN_COST"] = getTransRow.ToDecimal("ACT_BURDEN_COST") - actBurdenCost;
					}

					//'* Determine the change in cost for the out transaction
					Decimal outVMatlCost = -transupRow.ToDecimal("ACT_MATERIAL_COST") + actMaterialCost;
					Decimal outVLaborCost = -transupRow.ToDecimal("ACT_LABOR_COST") + actLaborCost;
					Decimal outVBurdenCost = -transupRow.ToDecimal("ACT_BURDEN_COST") + actBurdenCost;
					Decimal outVServCost = -transupRow.ToDecimal("ACT_SERVICE_COST") + actServiceCost;

					// Adds the difference between the new share and the slice's stored cost; for
					// example, a new 3.33 against a stored 3.00 adds 0.33 to both the consumer and
					// the slice.
					updateInvTransCostAdditive.Parameters[0] = outVMatlCost;
					updateInvTransCostAdditive.Parameters[1] = outVLaborCost;
					updateInvTransCostAdditive.Parameters[2] = outVBurdenCost;
					updateInvTransCostAdditive.Parameters[3] = outVServCost;
					updateInvTransCostAdditive.Parameters[4] = transupRow["OUT_TRANS_ID"];
					updateInvTransCostAdditive.Execute();

					updateInvTransDistCost.Parameters[0] = outVMatlCost;
					updateInvTransDistCost.Parameters[1] = outVLaborCost;
					updateInvTransDistCost.Parameters[2] = outVBurdenCost;
					updateInvTransDistCost.Parameters[3] = outVServCost;
					updateInvTransDistCost.Parameters[4] = transupRow["OUT_TRANS_ID"];
					updateInvTransDistCost.Parameters[5] = inTransactionID;
					updateInvTransDistCost.Execute();

					totDistQty = totDistQty + distQty;

					// The consumer's currency rows are refreshed from its updated database totals,
					// since only a delta was known here.
					UpdateInvTransCurrFromTrans(transupRow.ToInt32("OUT_TRANS_ID"));

					// A consumer that is itself a transfer issue carries the change on to its own
					// paired receipt.
					if (!transupRow.IsNull("TRANSFER_TRANS_ID"))
					{
						UpdateTransferCosts(transupRow.ToInt32("OUT_TRANS_ID"), callLevel + 1);
					}

					this.UpdateReturnCosts(transupRow, callLevel + 1);
				}
			}
			finally
			{
				getTransInfo.Dispose();
				getTransUpload.Dispose();
				updateInvTransCost.Dispose();
				updateInvTransCostAdditive.Dispose();
				updateInvTransDistCost.Dispose();
				dataSet.Dispose();
			}
		}

		/// <summary>
		/// Rebalances returns against issues for the requirement piece or customer order line named
		/// in the given row. Walking issues newest first, each later return takes the issue's
		/// per-unit cost for its quantity. Its totals and currency rows are then written, and its
		/// own outbound slices are repriced.
		/// </summary>
		private void UpdateReturnCosts(Bridevel.Data.DataRow dataRow, Int32 callLevel)
		{
			Bridevel.Data.DataSet dataSet = new Bridevel.Data.DataSet();
			Bridevel.Data.Query getAssocCons = this.NewQuery();
			Bridevel.Data.Query getAssocRet = this.NewQuery();
			Bridevel.Data.Updater updateInvTransCost = this.NewUpdater("INVENTORY_TRANS");

			try
			{
				// Levels above 1 stop here; UpdateOutboundCosts calls back into this method with
				// the level raised by one.
				if (callLevel > 1)
				{
					return;
				}

				updateInvTransCost.Prepare("update INVENTORY_TRANS set ACT_MATERIAL_COST = ?, ACT_LABOR_COST = ?, ACT_BURDEN_COST = ?, ACT_SERVICE_COST = ?, ADD_BURDEN = ? where TRANSACTION_ID = ?");

				// A row with neither a requirement piece nor a customer order has no issue/return
				// pairing, so nothing is done.
				if (dataRow.IsNull("REQ_PIECE_NO") && dataRow.IsNull("CUST_ORDER_ID"))
				{
					return;
				}

				// A customer order line takes precedence when the row has both. Returns are TYPE
				// 'I' and issues TYPE 'O', both CLASS 'I', fetched newest first.
				if (!dataRow.IsNull("CUST_ORDER_ID"))
				{
					getAssocRet.Prepare("select TRANSACTION_ID, TRANSACTION_DATE, QTY, ACT_MATERIAL_COST, ACT_LABOR_COST, "
						+ "ACT_BURDEN_COST, ACT_SERVICE_COST, ADD_BURDEN from VMFG.INVENTORY_TRANS "
						+ "where CUST_ORDER_ID = ? and CUST_ORDER_LINE_NO = ? and TYPE = ? and CLASS = ? order by TRANSACTION_DATE desc");
					getAssocRet.Parameters[0] = dataRow["CUST_ORDER_ID"];
					getAssocRet.Parameters[1] = dataRow["CUST_ORDER_LINE_NO"];
					getAssocRet.Parameters[2] = "I"; // STR_INVENTORY
					getAssocRet.Parameters[3] = "I"; // STR_INVENTORY
					getAssocRet.FillDataSet(dataSet, "RETURN");

					getAssocCons.Prepare("select TRANSACTION_ID, TRANSACTION_DATE, QTY, ACT_MATERIAL_COST, ACT_LABOR_COST, "
						+ "ACT_BURDEN_COST, ACT_SERVICE_COST, ADD_BURDEN from VMFG.INVENTORY_TRANS "
						+ "where CUST_ORDER_ID = ? and CUST_ORDER_LINE_NO = ? and TYPE = ? and CLASS = ? order by TRANSACTION_DATE desc");
					getAssocCons.Parameters[0] = dataRow["CUST_ORDER_ID"];
					getAssocCons.Parameters[1] = dataRow["CUST_ORDER_LINE_NO"];
					getAssocCons.Parameters[2] = "O"; // STR_CONSUMPTION
					getAssocCons.Parameters[3] = "I"; // STR_INVENTORY
					getAssocCons.FillDataSet(dataSet, "ISSUE");
				}
				else
				{
					getAssocRet.Prepare("select TRANSACTION_ID, TRANSACTION_DATE, QTY, ACT_MATERIAL_COST, ACT_LABOR_COST, "
						+ "ACT_BURDEN_COST, ACT_SERVICE_COST, ADD_BURDEN from VMFG.INVENTORY_TRANS "
						+ "where WORKORDER_TYPE = ? and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and "
						+ "WORKORDER_SUB_ID = ? and OPERATION_SEQ_NO = ? and REQ_PIECE_NO = ? and TYPE = ? and CLASS = ? order by TRANSACTION_DATE desc");
					getAssocRet.Parameters[0] = dataRow["WORKORDER_TYPE"];
					getAssocRet.Parameters[1] = dataRow["WORKORDER_BASE_ID"];
					getAssocRet.Parameters[2] = dataRow["WORKORDER_LOT_ID"];
					getAssocRet.Parameters[3] = dataRow["WORKORDER_SPLIT_ID"];
					getAssocRet.Parameters[4] = dataRow["WORKORDER_SUB_ID"];
					getAssocRet.Parameters[5] = dataRow["OPERATION_SEQ_NO"];
					getAssocRet.Parameters[6] = dataRow["REQ_PIECE_NO"];
					getAssocRet.Parameters[7] = "I"; // STR_INVENTORY
					getAssocRet.Parameters[8] = "I"; // STR_INVENTORY
					getAssocRet.FillDataSet(dataSet, "RETURN");

					getAssocCons.Prepare("select TRANSACTION_ID, TRANSACTION_DATE, QTY, ACT_MATERIAL_COST, ACT_LABOR_COST, "
						+ "ACT_BURDEN_COST, ACT_SERVICE_COST, ADD_BURDEN from VMFG.INVENTORY_TRANS "
						+ "where WORKORDER_TYPE = ? and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and "
						+ "WORKORDER_SUB_ID = ? and OPERATION_SEQ_NO = ? and REQ_PIECE_NO = ? and TYPE = ? and CLASS = ? order by TRANSACTION_DATE desc");
					getAssocCons.Parameters[0] = dataRow["WORKORDER_TYPE"];
					getAssocCons.Parameters[1] = dataRow["WORKORDER_BASE_ID"];
					getAssocCons.Parameters[2] = dataRow["WORKORDER_LOT_ID"];
					getAssocCons.Parameters[3] = dataRow["WORKORDER_SPLIT_ID"];
					getAssocCons.Parameters[4] = dataRow["WORKORDER_SUB_ID"];
					getAssocCons.Parameters[5] = dataRow["OPERATION_SEQ_NO"];
					getAssocCons.Parameters[6] = dataRow["REQ_PIECE_NO"];
					getAssocCons.Parameters[7] = "O"; // STR_CONSUMPTION
					getAssocCons.Parameters[8] = "I"; // STR_INVENTORY
					getAssocCons.FillDataSet(dataSet, "ISSUE");
				}

				// Accumulators for the cost a return collects, possibly from several issues,
				// before it is written.
				Decimal totIssueMat = 0.0M;
				Decimal totIssueLabor = 0.0M;
				Decimal totIssueServ = 0.0M;
				Decimal totIssueBurd = 0.0M;
				Decimal totIssueBurdAdd = 0.0M;

				foreach (System.Data.DataRow sdConsIssue in dataSet.Tables["ISSUE"].Select(null, "TRANSACTION_DATE DESC"))
				{
					Bridevel.Data.DataRow consIssue = (Bridevel.Data.DataRow)sdConsIssue;

					// Once every return has been matched and removed, the whole method ends.
					if (dataSet.Tables["RETURN"].Rows.Count == 0)
					{
						return;
					}

					Int32 consIssueQty = consIssue.ToInt32("QTY");

					// Zero-quantity issues are skipped, since no per-unit cost can be formed from
					// them.
					if (consIssueQty != 0)
					{
						Decimal issueMat = consIssue.ToDecimal("ACT_MATERIAL_COST");
						Decimal issueLabor = consIssue.ToDecimal("ACT_LABOR_COST");
						Decimal issueServ = consIssue.ToDecimal("ACT_SERVICE_COST");
						Decimal issueBurd = consIssue.ToDecimal("ACT_BURDEN_COST");
						Decimal issueBurdAdd = consIssue.ToDecimal("ADD_BURDEN");
						// Per-unit issue costs: 50.00 over 5 units gives 10.00 material per
						// returned unit.
						Decimal avgIssueMat = issueMat / consIssueQty;
						Decimal avgIssueLabor = issueLabor / consIssueQty;
						Decimal avgIssueServ = issueServ / consIssueQty;
						Decimal avgIssueBurd = issueBurd / consIssueQty;
						Decimal avgIssueBurdAdd = issueBurdAdd / consIssueQty;

						foreach (System.Data.DataRow sdAssocReturn in dataSet.Tables["RETURN"].Select(null, "TRANSACTION_DATE DESC"))
						{
							Bridevel.Data.DataRow assocReturn = (Bridevel.Data.DataRow)sdAssocReturn;
							// Only returns later than the issue, or at the same time with a higher
							// TRANSACTION_ID, can take its cost.
							if (assocReturn.ToDateTime("TRANSACTION_DATE") < consIssue.ToDateTime("TRANSACTION_DATE"))
							{
								continue;
							}

							if (assocReturn.ToDateTime("TRANSACTION_DATE") == consIssue.ToDateTime("TRANSACTION_DATE")
								&& assocReturn.ToInt32("TRANSACTION_ID") < consIssue.ToInt32("TRANSACTION_ID"))
							{
								continue;
							}

							Int32 retQty = assocReturn.ToInt32("QTY");

							// A return that fits in the issue's remaining quantity takes retQty
							// times the per-unit cost, on top of anything carried from a newer
							// issue. Example: an issue of 5 for 50.00 and a return of 3 give the
							// return 30.00 and leave 2 units and 20.00.
							if (retQty <= consIssueQty)
							{
								issueMat -= avgIssueMat * retQty;
								issueLabor -= avgIssueLabor * retQty;
								issueServ -= avgIssueServ * retQty;
								issueBurd -= avgIssueBurd * retQty;
								issueBurdAdd -= avgIssueBurdAdd * retQty;
								totIssueMat += avgIssueMat * retQty;
								totIssueLabor += avgIssueLabor * retQty;
								totIssueServ += avgIssueServ * retQty;
								totIssueBurd += avgIssueBurd * retQty;
								totIssueBurdAdd += avgIssueBurdAdd * retQty;
								// consIssueQty tracks what is still unreturned of this issue, so a
								// further return against it must fit in the rest.
								consIssueQty -= retQty;

								updateInvTransCost.Parameters[0] = totIssueMat;
								updateInvTransCost.Parameters[1] = totIssueLabor;
								updateInvTransCost.Parameters[2] = totIssueBurd;
								updateInvTransCost.Parameters[3] = totIssueServ;
								updateInvTransCost.Parameters[4] = totIssueBurdAdd;
								updateInvTransCost.Parameters[5] = assocReturn.ToInt32("TRANSACTION_ID");
								updateInvTransCost.Execute();

								this.UpdateInvTransCurr(assocReturn.ToInt32("TRANSACTION_ID"), totIssueMat, totIssueLabor,
									totIssueBurd, totIssueServ);

								// The return's own outbound slices are repriced at its new cost,
								// one level deeper.
								UpdateOutboundCosts(assocReturn.ToInt32("TRANSACTION_ID"), callLevel + 1);

								// Removing the matched return stops older issues from costing it
								// again; the accumulators are then reset for the next return.
								dataSet.Tables["RETURN"].Rows.Remove(assocReturn);

								totIssueMat = 0.0M;
								totIssueLabor = 0.0M;
								totIssueServ = 0.0M;
								totIssueBurd = 0.0M;
								totIssueBurdAdd = 0.0M;
							}
							else
							{
								// A larger return takes all that is left of this issue, its
								// in-memory QTY drops by that amount, and the loop breaks so the
								// next older issue supplies the rest. Example: a return of 7
								// against an issue of 5 for 50.00 carries 50.00 and 2 units; an
								// older issue of 4 for 48.00 then adds 24.00, so 74.00 is written.
								totIssueMat += issueMat;
								totIssueLabor += issueLabor;
								totIssueServ += issueServ;
								totIssueBurd += issueBurd;
								totIssueBurdAdd += issueBurdAdd;
								assocReturn["QTY"] = assocReturn.ToInt32("QTY") - consIssueQty;
								break;
							}
						}
					}
				}
			}
			finally
			{
				getAssocCons.Dispose();
				getAssocRet.Dispose();
				updateInvTransCost.Dispose();
				dataSet.Dispose();
			}
		}

		/// <summary>
		/// Reads costing settings from the first input row's entity: from APPLICATION_GLOBAL when
		/// there is none, otherwise from that entity's ACCOUNTING_ENTITY row, whose functional
		/// currency becomes sysCurrencyID. If no settings row is found, the fields keep their
		/// previous values.
		/// </summary>
		private void LoadAppGlobalData(Bridevel.Data.DataSet dataSet)
		{
			if (dataSet.Tables.Count == 0)
			{
				return;
			}
			if (dataSet.Tables[0].Rows.Count == 0)
			{
				return;
			}

			// A null column becomes an empty string through ToString, which selects the global
			// settings path.
			entityID = dataSet.Tables[0].Rows[0]["ENTITY_ID"].ToString();
			receiverID = dataSet.Tables[0].Rows[0]["RECEIVER_ID"].ToString();

			Bridevel.Data.Query getVAGSettings = this.NewQuery();

			// Both branches read the same settings; only the source table and the currency column
			// differ. The flags are true only for an exact "Y".
			if (entityID.Length == 0)
			{
				try
				{
					getVAGSettings.Prepare("select FIFO_BY_LOCATION, XCHG_RATE_DEF_RCPT, SYSTEM_CURRENCY_ID, COSTING_METHOD from VMFG.APPLICATION_GLOBAL");
					getVAGSettings.Execute();

					if (getVAGSettings.Read())
					{
						this.useInvoiceDate = (getVAGSettings.ToString("XCHG_RATE_DEF_RCPT") == "Y");
						this.fifoByLocation = (getVAGSettings.ToString("FIFO_BY_LOCATION") == "Y");
						this.sysCurrencyID = getVAGSettings.ToString("SYSTEM_CURRENCY_ID");
						this.costingMethod = getVAGSettings.ToString("COSTING_METHOD");
					}
					getVAGSettings.CloseReader();
				}
				finally
				{
					getVAGSettings.Dispose();
				}
			}
			else
			{
				try
				{
					getVAGSettings.Prepare("select FIFO_BY_LOCATION, XCHG_RATE_DEF_RCPT, COSTING_METHOD, FUNCTIONAL_CURRENCY_ID from VMFG.ACCOUNTING_ENTITY where ID = ?");
					getVAGSettings.Parameters[0] = entityID;
					getVAGSettings.Execute();

					if (getVAGSettings.Read())
					{
						this.useInvoiceDate = (getVAGSettings.ToString("XCHG_RATE_DEF_RCPT") == "Y");
						this.fifoByLocation = (getVAGSettings.ToString("FIFO_BY_LOCATION") == "Y");
						this.costingMethod = getVAGSettings.ToString("COSTING_METHOD");
						this.sysCurrencyID = getVAGSettings.ToString("FUNCTIONAL_CURRENCY_ID");
					}
					getVAGSettings.CloseReader();
				}
				finally
				{
					getVAGSettings.Dispose();
				}
			}

			if (this.sysCurrency == null)
			{
				this.sysCurrency = new Currency(this.DatabaseInstanceName);
			}
			// I_CURR_DIGITS sets the rounding precision. Any failure while reading it is ignored,
			// and the earlier value (2 by default) stays.
			this.sysCurrency.Load(this.sysCurrencyID);
			try
			{
				if (this.sysCurrency.Tables.Count > 0 && this.sysCurrency.Tables[0].Rows.Count > 0)
				{
					this.sysCurrDigits = Convert.ToInt32(this.sysCurrency.Tables[0].Rows[0]["I_CURR_DIGITS"]);
				}
			}
			catch {}
		}

		/// <summary>
		/// Spreads a return's stored totals over the slices it fed, like the distribution part of
		/// UpdateTransferCosts but without copying costs or checking FIFO by location. Each
		/// consumer is updated by delta and its currency rows refreshed, and transfers and returns
		/// are followed with callLevel + 1.
		/// </summary>
		private void UpdateOutboundCosts(Int32 inTransactionID, Int32 callLevel)
		{
			Bridevel.Data.DataSet dataSet = new Bridevel.Data.DataSet();
			Bridevel.Data.Query getTransInfo = this.NewQuery();
			Bridevel.Data.Query getTransUpload = this.NewQuery();
			Bridevel.Data.Updater updateInvTransCostAdditive = this.NewUpdater("INVENTORY_TRANS");
			Bridevel.Data.Updater updateInvTransDistCost = this.NewUpdater("INV_TRANS_DIST");

			try
			{
				updateInvTransCostAdditive.Prepare("update INVENTORY_TRANS set ACT_MATERIAL_COST = ACT_MATERIAL_COST + ?, ACT_LABOR_COST = ACT_LABOR_COST + ?, ACT_BURDEN_COST = ACT_BURDEN_COST + ?, ACT_SERVICE_COST = ACT_SERVICE_COST + ? where TRANSACTION_ID = ?");
				updateInvTransDistCost.Prepare("update INV_TRANS_DIST set ACT_MATERIAL_COST = ACT_MATERIAL_COST + ?, ACT_LABOR_COST = ACT_LABOR_COST + ?, ACT_BURDEN_COST = ACT_BURDEN_COST + ?, ACT_SERVICE_COST = ACT_SERVICE_COST + ? where OUT_TRANS_ID = ? and IN_TRANS_ID = ?");

				getTransInfo.Prepare("select QTY, ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST from VMFG.INVENTORY_TRANS where TRANSACTION_ID = ?");
				getTransInfo.Parameters[0] = inTransactionID;
				getTransInfo.FillDataSet(dataSet, "INVENTORY_TRANS");

				// The return must exist in INVENTORY_TRANS; otherwise Rows[0] throws, and the
				// finally block disposes the objects.
				Bridevel.Data.DataRow getTransRow = (Bridevel.Data.DataRow)dataSet.Tables["INVENTORY_TRANS"].Rows[0];
				Int32 qty = getTransRow.ToInt32("QTY");
				Decimal actMaterialCost = getTransRow.ToDecimal("ACT_MATERIAL_COST");
				Decimal actLaborCost = getTransRow.ToDecimal("ACT_LABOR_COST");
				Decimal actServiceCost = getTransRow.ToDecimal("ACT_SERVICE_COST");
				Decimal actBurdenCost = getTransRow.ToDecimal("ACT_BURDEN_COST");

				// With zero quantity nothing is spread, and the divisions below are not reached.
				if (qty == 0)
				{
					return;
				}

				Decimal avgMaterialCost = actMaterialCost / qty;
				Decimal avgLaborCost = actLaborCost / qty;
				Decimal avgServiceCost = actServiceCost / qty;
				Decimal avgBurdenCost = actBurdenCost / qty;
				Int32 totDistQty = 0;

				getTransUpload.Prepare("select D.OUT_TRANS_ID, D.DIST_QTY, D.ACT_MATERIAL_COST, D.ACT_LABOR_COST, "
					+ "D.ACT_BURDEN_COST, D.ACT_SERVICE_COST, T.TRANSFER_TRANS_ID, T.WORKORDER_TYPE, "
					+ "T.WORKORDER_BASE_ID, T.WORKORDER_LOT_ID, T.WORKORDER_SPLIT_ID, T.WORKORDER_SUB_ID, T.OPERATION_SEQ_NO, "
					+ "T.REQ_PIECE_NO, T.CUST_ORDER_ID, T.CUST_ORDER_LINE_NO "
					+ "from VMFG.INV_TRANS_DIST D, VMFG.INVENTORY_TRANS T where D.IN_TRANS_ID = ? and D.OUT_TRANS_ID = T.TRANSACTION_ID");
				getTransUpload.Parameters[0] = inTransactionID;
				getTransUpload.FillDataSet(dataSet, "OUTBOUND");

				foreach (Bridevel.Data.DataRow transupRow in dataSet.Tables["OUTBOUND"].Select())
				{
					Int32 distQty = transupRow.ToInt32("DIST_QTY");

					// The last slice absorbs the remainder, so the slices add up to the return's
					// total.
					if ((totDistQty + distQty) == qty)
					{
						actMaterialCost = getTransRow.ToDecimal("ACT_MATERIAL_COST");
						actLaborCost = getTransRow.ToDecimal("ACT_LABOR_COST");
						actServiceCost = getTransRow.ToDecimal("ACT_SERVICE_COST");
						actBurdenCost = getTransRow.ToDecimal("ACT_BURDEN_COST");
					}
					else
					{
						actMaterialCost = avgMaterialCost * distQty;
						actLaborCost = avgLaborCost * distQty;
						actServiceCost = avgServiceCost * distQty;
						actBurdenCost = avgBurdenCost * distQty;
						getTransRow["ACT_MATERIAL_COST"] = getTransRow.ToDecimal("ACT_MATERIAL_COST") - actMaterialCost;
						getTransRow["ACT_LABOR_COST"] = getTransRow.ToDecimal("ACT_LABOR_COST") - actLaborCost;
						getTransRow["ACT_SERVICE_COST"] = getTransRow.ToDecimal("ACT_SERVICE_COST") - actServiceCost;
						getTransRow["ACT_BURDEN_COST"] = getTransRow.ToDecimal("ACT_BURDEN_COST") - actBurdenCost;
					}

					//'* Determine the change in cost for the out transaction
					Decimal outVMatlCost = -transupRow.ToDecimal("ACT_MATERIAL_COST") + actMaterialCost;
					Decimal outVLaborCost = -transupRow.ToDecimal("ACT_LABOR_COST") + actLaborCost;
					Decimal outVBurdenCost = -transupRow.ToDecimal("ACT_BURDEN_COST") + actBurdenCost;
					Decimal outVServCost = -transupRow.ToDecimal("ACT_SERVICE_COST") + actServiceCost;

					// Adds the change between the new share and the slice's stored cost to both
					// the consumer and the slice row.
					updateInvTransCostAdditive.Parameters[0] = outVMatlCost;
					updateInvTransCostAdditive.Parameters[1] = outVLaborCost;
					updateInvTransCostAdditive.Parameters[2] = outVBurdenCost;
					updateInvTransCostAdditive.Parameters[3] = outVServCost;
					updateInvTransCostAdditive.Parameters[4] = transupRow["OUT_TRANS_ID"];
					updateInvTransCostAdditive.Execute();

					updateInvTransDistCost.Parameters[0] = outVMatlCost;
					updateInvTransDistCost.Parameters[1] = outVLaborCost;
					updateInvTransDistCost.Parameters[2] = outVBurdenCost;
					updateInvTransDistCost.Parameters[3] = outVServCost;
					updateInvTransDistCost.Parameters[4] = transupRow["OUT_TRANS_ID"];
					updateInvTransDistCost.Parameters[5] = inTransactionID;
					updateInvTransDistCost.Execute();

					totDistQty = totDistQty + distQty;

					this.UpdateInvTransCurrFromTrans(transupRow.ToInt32("OUT_TRANS_ID"));

					if (!transupRow.IsNull("TRANSFER_TRANS_ID"))
					{
						this.UpdateTransferCosts(transupRow.ToInt32("OUT_TRANS_ID"), callLevel + 1);
					}

					// Each consumer may itself be part of an issue/return pair; UpdateReturnCosts
					// ignores it once the level passes 1.
					this.UpdateReturnCosts(transupRow, callLevel + 1);
				}
			}
			finally
			{
				getTransInfo.Dispose();
				getTransUpload.Dispose();
				updateInvTransCostAdditive.Dispose();
				updateInvTransDistCost.Dispose();
				dataSet.Dispose();
			}
		}

	}

}
