/*
 * Recomputes service receipt costs from invoice or purchase-order amounts after the input rows are
 * saved. OnBeforeSave loads the target currency and the exchange-rate-date setting into two
 * fields, either from the application globals or from the accounting entity of the first input
 * row. OnAfterSave then calls SaveServiceReceiptsCosts, which uses those fields to write
 * SERVICE_RECEIPT costs. It hands each transaction to UpdateServiceReceiptsCurr, which writes the
 * per-currency amounts in SERVICE_RCPT_CURR. When SaveServiceReceiptsCosts is called directly, it
 * uses whatever the last OnBeforeSave left in the fields, which are empty and false to begin with.
 */
using System;
using Bridevel.Data;

using Bridevel.DataLogic;

using Bridevel.Vmfg.Shared;
using Bridevel.Math;

namespace Bridevel.Vmfg.Financials
{
    /// <summary>
    /// Cost Service Receipts object transaction.
    /// </summary>
    internal class CostServiceReceiptsDataTransaction : DataTransaction
    {
        /// <summary>
        /// Set in OnBeforeSave when XCHG_RATE_DEF_RCPT is "Y". When false, the per-currency amounts
        /// use each SERVICE_RCPT_CURR row's stored rate instead of the rate history at the invoice
        /// date.
        /// </summary>
        bool useInvoiceDate = false;
        /// <summary>
        /// Currency the computed costs are expressed in. It is the system currency when the entity
        /// is empty and the entity's functional currency otherwise.
        /// </summary>
        string sysCurrencyID = string.Empty;

        public CostServiceReceiptsDataTransaction()
        {
            // Declares the input table keyed on ENTRY_NO. The columns below are the values
            // SaveServiceReceiptsCosts reads from each row.
            TableDefinition costServRecDef = DeclareTransaction("VMFG", "COST_SERVICE_RECEIPT", "ENTRY_NO");

            costServRecDef.AddColumn("ENTRY_NO", typeof(System.Int32));
            costServRecDef.AddColumn("RECEIVER_ID", typeof(string));
            costServRecDef.AddColumn("PURC_ORDER_ID", typeof(string));
            costServRecDef.AddColumn("PO_LINE_NO", typeof(System.Int32));
            costServRecDef.AddColumn("INVOICE_AMOUNT", typeof(decimal));
            costServRecDef.AddColumn("INVOICE_FIXED_CHARGE", typeof(decimal));
            costServRecDef.AddColumn("INVOICE_CANCELLED", typeof(bool));
            costServRecDef.AddColumn("PO_AMOUNT", typeof(decimal));
            costServRecDef.AddColumn("PO_FIXED_CHARGE", typeof(decimal));
            costServRecDef.AddColumn("INVOICE_DATE", typeof(DateTime));
            costServRecDef.AddColumn("ENTITY_ID", typeof(string));            
        }

        #region Events
        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            Query query = NewQuery();

            // Only the first row's ENTITY_ID is checked, so one entity's settings apply to every
            // row in this save. An empty value selects the application-wide settings.
            string entityID = dataSet.Tables[0].Rows[0]["ENTITY_ID"].ToString();
            if (entityID.Length == 0)
            {
                try
                {
                    query.Prepare("select SYSTEM_CURRENCY_ID, XCHG_RATE_DEF_RCPT from VMFG.APPLICATION_GLOBAL");
                    query.Execute();
                    // If no row comes back, both fields keep their previous values.
                    if (query.Read())
                    {
                        this.sysCurrencyID = query.ToString("SYSTEM_CURRENCY_ID");
                        this.useInvoiceDate = query.ToString("XCHG_RATE_DEF_RCPT") == "Y";
                    }
                    query.CloseReader();
                }
                finally
                {
                    query.Dispose();
                }
            }
            else
            {
                try
                {
                    query.Prepare("select FUNCTIONAL_CURRENCY_ID, XCHG_RATE_DEF_RCPT from VMFG.ACCOUNTING_ENTITY where ID = ?");
                    query.Parameters[0] = entityID;
                    query.Execute();
                    if (query.Read())
                    {
                        this.sysCurrencyID = query.ToString("FUNCTIONAL_CURRENCY_ID");
                        this.useInvoiceDate = query.ToString("XCHG_RATE_DEF_RCPT") == "Y";
                    }
                    query.CloseReader();
                }
                finally
                {
                    query.Dispose();
                }
            }            
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
            // Costs are written after the base save. AcceptChanges then clears the pending changes
            // on the input rows in the DataSet.
            SaveServiceReceiptsCosts(dataSet);
            dataSet.AcceptChanges();
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Processes the input rows in ascending ENTRY_NO order. For each row it finds the service
        /// receipt linked to the receiver line (receiver, PO and PO line) along with the PO's
        /// currency and sell rate, then writes UNIT_COST, FIXED_COST and ACT_SERVICE_COST. Rows
        /// with no matching receipt are skipped, and only the first match is used.
        /// </summary>
        public void SaveServiceReceiptsCosts(DataSet serviceReceiptsCostsDataSet)
        {
            DataSet serviceReceiptDataSet = new DataSet();
            Query query = NewQuery();
            Updater updater = NewUpdater("SERVICE_RECEIPT");
            query.Prepare("select S.TRANSACTION_ID as TRANSACTION_ID, S.GOOD_QTY as GOOD_QTY, P.CURRENCY_ID as PO_CURRENCY_ID, P.SELL_RATE as SELL_RATE from VMFG.RECEIVER_LINE R, VMFG.SERVICE_RECEIPT S, VMFG.PURCHASE_ORDER P where R.RECEIVER_ID = ? and R.PURC_ORDER_ID = ? and R.PURC_ORDER_LINE_NO = ? and R.SERV_TRANS_ID = S.TRANSACTION_ID and R.PURC_ORDER_ID = P.ID");
            updater.Prepare("update SERVICE_RECEIPT set UNIT_COST = ?, FIXED_COST = ?, ACT_SERVICE_COST = ? where TRANSACTION_ID = ?");
            foreach (DataRow tcmDataRow in ((DataTable)serviceReceiptsCostsDataSet.Tables[0]).Select(null, "ENTRY_NO ASC"))
            {
                string receiptID = tcmDataRow.ToString("RECEIVER_ID");
                string purchOrderID = tcmDataRow.ToString("PURC_ORDER_ID");
                int purchOrderLineNo = tcmDataRow.ToInt16("PO_LINE_NO");
                decimal invoiceAmount = tcmDataRow.ToDecimal("INVOICE_AMOUNT");
                decimal invoiceFixedCharge = tcmDataRow.ToDecimal("INVOICE_FIXED_CHARGE");
                bool isTACancelledFlag = tcmDataRow.ToBoolean("INVOICE_CANCELLED");
                decimal poAmount = tcmDataRow.ToDecimal("PO_AMOUNT");
                decimal poFixedCharge = tcmDataRow.ToDecimal("PO_FIXED_CHARGE");
                DateTime invoiceDate = tcmDataRow.ToDateTime("INVOICE_DATE");

                query.Parameters[0] = receiptID;
                query.Parameters[1] = purchOrderID;
                query.Parameters[2] = purchOrderLineNo;
                // CURRENT_REC is reused for every input row, so it is cleared before each fill.
                // Without the clear, Rows[0] would still hold an earlier row's receipt.
                if (serviceReceiptDataSet.Tables["CURRENT_REC"] != null)
                    ((DataTable)serviceReceiptDataSet.Tables["CURRENT_REC"]).Clear();
                query.FillDataSet(serviceReceiptDataSet, "CURRENT_REC");
                if (serviceReceiptDataSet.Tables["CURRENT_REC"].Rows.Count > 0)
                {
                    DataRow currentRec = (DataRow)serviceReceiptDataSet.Tables["CURRENT_REC"].Rows[0];
                    int transactionID = currentRec.ToInt32("TRANSACTION_ID");
                    decimal currentReceivedQty = currentRec.ToDecimal("GOOD_QTY");
                    string poCurrID = currentRec.ToString("PO_CURRENCY_ID");
                    decimal poSellRate = currentRec.ToDecimal("SELL_RATE"); // conversion rate from the PO currency to the system currency
                    decimal totalFuncAmt = 0;
                    decimal actServiceCost = 0;
                    decimal daFuncFixedCharge = 0;
                    // A cancelled invoice falls back to the PO amount and PO fixed charge;
                    // otherwise the invoice figures are used. In both cases the total includes the
                    // fixed charge, for example 120 + 30 = 150.
                    if (isTACancelledFlag)
                    {
                        daFuncFixedCharge = poFixedCharge;

                        totalFuncAmt = poAmount + poFixedCharge;
                    }
                    else
                    {
                        daFuncFixedCharge = invoiceFixedCharge;

                        totalFuncAmt = invoiceAmount + invoiceFixedCharge;
                    }

                    decimal totalFuncAmtInDomCurr = 0;

                    // A PO already in the target currency is used as is. Otherwise the total, and
                    // the fixed charge when it is positive, are multiplied by the PO sell rate:
                    // 150 and 30 at rate 2 become 300 and 60.
                    if (poCurrID == this.sysCurrencyID)
                    {
                        totalFuncAmtInDomCurr = totalFuncAmt;
                    }
                    else
                    {
                        totalFuncAmtInDomCurr = totalFuncAmt * poSellRate;//convert to the default currency

                        if (daFuncFixedCharge > 0)
                            daFuncFixedCharge = daFuncFixedCharge * poSellRate;
                    }

                    // The unit cost is the variable part per good unit, passed through
                    // DecimalRound with 6. For example, (300 - 60) / 12 = 20. It stays 0 when the
                    // quantity is zero or negative.
                    if (currentReceivedQty > 0)
                        actServiceCost = MathExtensions.DecimalRound((totalFuncAmtInDomCurr - daFuncFixedCharge) / currentReceivedQty, 6);

                    // For a negative quantity, the total and fixed charge are stored negated while
                    // the unit cost stays 0. For example, 300 and 60 become -300 and -60.
                    if (currentReceivedQty < 0)
                    {
                        totalFuncAmtInDomCurr = totalFuncAmtInDomCurr * (-1);
                        daFuncFixedCharge = daFuncFixedCharge * (-1);
                    }
                    // Parameter positions follow the ? order in the prepared update statement.
                    updater.Parameters[0] = actServiceCost;
                    updater.Parameters[1] = daFuncFixedCharge;
                    updater.Parameters[2] = totalFuncAmtInDomCurr;
                    updater.Parameters[3] = transactionID;

                    updater.Execute();

                    // A DateTime.MinValue invoice date tells UpdateServiceReceiptsCurr to use each
                    // row's stored rate instead of looking up the rate history.
                    if (this.useInvoiceDate == false)
                    {
                        invoiceDate = DateTime.MinValue;
                    }
                    // The signed total in the target currency is passed, so the per-currency rows
                    // receive totals rather than unit costs.
                    UpdateServiceReceiptsCurr(transactionID, totalFuncAmtInDomCurr, poCurrID, invoiceDate);
                }
            }
            ((System.ComponentModel.MarshalByValueComponent)serviceReceiptDataSet).Dispose();
            query.Dispose();
            updater.Dispose();
        }

        /// <summary>
        /// Converts the given amount into every other currency recorded for the transaction by
        /// dividing it by a sell rate. With an invoice date, the rate is the latest
        /// CURRENCY_EXCHANGE rate effective on or before that date; otherwise it is the SELL_RATE
        /// stored on the SERVICE_RCPT_CURR row. For example, 300 at rate 1.5 gives 200.
        /// </summary>
        private void UpdateServiceReceiptsCurr(int transactionID, decimal actServiceCost, string poCurrID, DateTime invoiceDate)
        {
            DataSet dataSet = new DataSet();
            Query query = NewQuery();
            Query queryCurrExchRateHist = NewQuery();

            Updater updater = NewUpdater("SERVICE_RCPT_CURR");
            string currencyID = string.Empty;
            decimal rate = 0;
            decimal actServiceCostPerCurr = 0;

            query.Prepare("select CURRENCY_ID, SELL_RATE from VMFG.SERVICE_RCPT_CURR where transaction_id = ?");
            query.Parameters[0] = transactionID;
            query.FillDataSet(dataSet, "REC_CURR");

            updater.Prepare("update SERVICE_RCPT_CURR set ACT_SERVICE_COST = ? where TRANSACTION_ID = ? and CURRENCY_ID = ?");

            foreach (DataRow dataRec in ((DataTable)dataSet.Tables["REC_CURR"]).Select())
            {
                currencyID = dataRec.ToString("CURRENCY_ID");
                // The row in the PO's own currency is left unchanged.
                if (poCurrID != currencyID)
                {
                    if (invoiceDate != DateTime.MinValue)
                    {
                        // Results are ordered newest first, so Rows[0] is the latest rate on or
                        // before the invoice date. When no such rate exists, this currency row is
                        // not updated.
                        queryCurrExchRateHist.Prepare("select CURRENCY_ID, SELL_RATE from VMFG.CURRENCY_EXCHANGE where CURRENCY_ID =? and EFFECTIVE_DATE <= ? order by EFFECTIVE_DATE DESC");
                        queryCurrExchRateHist.Parameters[0] = currencyID;
                        queryCurrExchRateHist.Parameters[1] = invoiceDate;
                        // The rate table is reused for each currency, so it is cleared before each
                        // fill.
                        if (dataSet.Tables["CONV_TO_SYS_CURR_RATE"] != null)
                            ((DataTable)dataSet.Tables["CONV_TO_SYS_CURR_RATE"]).Clear();
                        queryCurrExchRateHist.FillDataSet(dataSet, "CONV_TO_SYS_CURR_RATE");
                        if (((DataTable)dataSet.Tables["CONV_TO_SYS_CURR_RATE"]).Rows.Count > 0)
                        {
                            rate = ((DataRow)((DataTable)dataSet.Tables["CONV_TO_SYS_CURR_RATE"]).Rows[0]).ToDecimal("SELL_RATE");

                            actServiceCostPerCurr = actServiceCost / rate;
                            updater.Parameters[0] = actServiceCostPerCurr;
                            updater.Parameters[1] = transactionID;
                            updater.Parameters[2] = currencyID;

                            updater.Execute();
                        }

                    }
                    else
                    {
                        rate = dataRec.ToDecimal("SELL_RATE");

                        actServiceCostPerCurr = actServiceCost / rate;
                        updater.Parameters[0] = actServiceCostPerCurr;
                        updater.Parameters[1] = transactionID;
                        updater.Parameters[2] = currencyID;

                        updater.Execute();
                    }
                }
            }
            ((System.ComponentModel.MarshalByValueComponent)dataSet).Dispose();
            query.Dispose();
            queryCurrExchRateHist.Dispose();
            updater.Dispose();
        }

        #endregion
    }
}
