/*
 * Converts rows held by the ERP business objects into the connector's InfV data objects: purchase
 * order headers with their lines, receiver lines, payable headers and lines, and single values
 * from part and terms rows. Each field is read from a named column and passed through one of three
 * private converters, which turn DBNull or null into a null value and otherwise use Convert. The
 * two line methods are lazy iterators, so nothing is read until the caller enumerates them. The
 * worker class registers a factory that builds the provider service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Connector.Interfaces;
using Connector.Server;
using Bridevel.BusinessLogic;
using Bridevel.Vmfg.Financials;
using Bridevel.Vmfg.Purchasing;
using PurchaseOrder = Bridevel.Vmfg.Purchasing.PurchaseOrder;

namespace InfVx86Connector
{
    public static class DataParserExtensions
    {
        /// <summary>
        /// True for a null object or one without a header row; the header parsers below index
        /// data.Row directly, so this check comes before them.
        /// </summary>
        public static bool IsEmpty(this BusinessObject data) =>
            data?.Row == null;

        /// <summary>
        /// Builds one header object and fills its Items from the PURC_ORDER_LINE table, if that
        /// table and its rows exist.
        /// </summary>
        public static InfVPurchaseOrder ParsePurchaseOrder(this PurchaseOrder data)
        {
            var value = new InfVPurchaseOrder
            {
                CreateDate = data.Row["CREATE_DATE"]?.ToDateTime(),
                SiteID = data.Row["SITE_ID"]?.ToString(),
                OrderDate = data.Row["ORDER_DATE"]?.ToDateTime(),
                OrderID = data.Row["ID"]?.ToString(),
                VendorID = data.Row["VENDOR_ID"]?.ToString(),
                DesiredRecvDate = data.Row["DESIRED_RECV_DATE"]?.ToDateTime(),
                PromiseDeliveryDate = data.Row["PROMISE_DATE"]?.ToDateTime(),
                PromiseShipDate = data.Row["PROMISE_SHIP_DATE"]?.ToDateTime(),
                WarehouseID = data.Row["WAREHOUSE_ID"]?.ToString(),
                CurrencyID = data.Row["CURRENCY_ID"]?.ToString(),
                VendorBankID = data.Row["VEND_BANK_ID"]?.ToString(),
                EnteredBy = data.Row["ENTERED_BY"]?.ToString(),
                TermID = data.Row["TERMS_ID"]?.ToString(),
                TotalOrdered = data.Row["TOTAL_AMT_ORDERED"]?.ToDecimal(),
                TotalReceived = data.Row["TOTAL_AMT_RECVD"]?.ToDecimal(),
                LastReceivedDate = data.Row["LAST_RECEIVED_DATE"]?.ToDateTime(),
                Status = data.Row["STATUS"]?.ToString()
            };

            // A missing line table yields a null here, and the order is then returned with only
            // its header fields set.
            var lines = data.Tables["PURC_ORDER_LINE"];
            if (lines?.Rows != null)
            {
                foreach (DataRow row in lines.Rows)
                {
                    // LineNo falls back to 0 when the column is null or DBNull, while the other
                    // numeric and date fields stay nullable.
                    value.Items.Add(new InfVPurchaseOrderItem
                    {
                        LineNo = row["LINE_NO"]?.ToInt() ?? 0,
                        LineStatus = row["LINE_STATUS"]?.ToString(),
                        SiteID = row["SITE_ID"]?.ToString(),
                        Qty = row["ORDER_QTY"]?.ToDecimal(),
                        QtyReceived = row["TOTAL_RECEIVED_QTY"]?.ToDecimal(),
                        QtyUserReceived = row["TOTAL_USR_RECD_QTY"]?.ToDecimal(),
                        LastReceivedDate = row["LAST_RECEIVED_DATE"]?.ToDateTime(),
                        PurchaseUM = row["PURCHASE_UM"]?.ToString(),
                        UnitPrice = row["UNIT_PRICE"]?.ToDecimal(),
                        TotalOrdered = row["TOTAL_AMT_ORDERED"]?.ToDecimal(),
                        TotalReceived = row["TOTAL_AMT_RECVD"]?.ToDecimal(),
                        PartID = row["PART_ID"]?.ToString(),
                        VendorPartID = row["VENDOR_PART_ID"]?.ToString(),
                        WarehouseID = row["WAREHOUSE_ID"]?.ToString(),
                        GLExpenseAccountID = row["GL_EXPENSE_ACCT_ID"]?.ToString()
                    });
                }
            }

            return value;
        }

        /// <summary>
        /// Runs lazily: the table lookup and the null checks happen on the first MoveNext, not when
        /// the method is called.
        /// </summary>
        public static IEnumerable<InfVPurchaseReceiptItem> ParseReceiverLines(this Receiver data)
        {
            var lines = data?.Tables["RECEIVER_LINE"];
            // A null receiver or a missing RECEIVER_LINE table gives an empty sequence rather than
            // an exception.
            if (lines?.Rows == null)
                yield break;

            // The header's received date is read once and copied into every line, because the line
            // rows do not carry it here.
            var receivedDate = data.Row["RECEIVED_DATE"]?.ToDateTime();
            foreach (DataRow row in lines.Rows)
            {
                // TransactionID stays nullable, unlike LineNo and PurchaseOrderLineNo, which
                // become 0 when the column is empty.
                yield return new InfVPurchaseReceiptItem
                {
                    ReceiverID = row["RECEIVER_ID"]?.ToString(),
                    LineNo = row["LINE_NO"]?.ToInt() ?? 0,
                    PurchaseOrderID = row["PURC_ORDER_ID"]?.ToString(),
                    PurchaseOrderLineNo = row["PURC_ORDER_LINE_NO"]?.ToInt() ?? 0,
                    LocationID = row["LOCATION_ID"]?.ToString(),
                    UnitPrice = row["UNIT_PRICE"]?.ToDecimal(),
                    WarehouseID = row["WAREHOUSE_ID"]?.ToString(),
                    ReceivedQty = row["RECEIVED_QTY"]?.ToDecimal(),
                    UserReceivedQty = row["USER_RECEIVED_QTY"]?.ToDecimal(),
                    RejectedQty = row["REJECTED_QTY"]?.ToDecimal(),
                    InspectQty = row["INSPECT_QTY"]?.ToDecimal(),
                    TransactionID = row["TRANSACTION_ID"]?.ToInt(),
                    ReceivedDate = receivedDate
                };
            }
        }
        
        /// <summary>
        /// The null-conditional operators return null for either a null row or a null column value.
        /// </summary>
        public static string                    ParsePartDescription        (this Bridevel.Data.DataRow row) => row?["DESCRIPTION"]?.ToString();

        /// <summary>
        /// Reads only the header row of the payable, so its lines do not affect these totals or
        /// dates.
        /// </summary>
        public static InfVInvoicePaymentInfo    ParseInvoicePayment         (this SFPayables data) => new InfVInvoicePaymentInfo
        {
            InvoiceID = data.Row["INVOICE_ID"]?.ToString(),
            VoucherID = data.Row["VOUCHER_ID"]?.ToString(),
            TotalAmount = data.Row["TOTAL_AMOUNT"]?.ToDecimal(),
            PayStatus = data.Row["PAY_STATUS"]?.ToString(),
            PaymentDate = data.Row["PAYMENT_DATE"]?.ToDateTime(),
            PaidAmount = data.Row["PAID_AMOUNT"]?.ToDecimal(),
            LastPaidDate = data.Row["LAST_PAID_DATE"]?.ToDateTime()
        };
        
        /// <summary>
        /// Lazy like ParseReceiverLines; a null object or a missing PAYABLE_LINE table ends the
        /// sequence at once.
        /// </summary>
        public static IEnumerable<InfVPayableItem> ParsePayableLines(this SFPayables data)
        {
            var lines = data?.Tables["PAYABLE_LINE"];
            if (lines?.Rows == null)
                yield break;
            
            // Voucher, invoice and pay status come from the header and are repeated on each line
            // object, so every line can be matched to its payable without the header.
            var voucherId = data.Row["VOUCHER_ID"]?.ToString();
            var invoiceId = data.Row["INVOICE_ID"]?.ToString();
            var payStatus = data.Row["PAY_STATUS"]?.ToString();
            
            foreach (DataRow row in lines.Rows)
            {
                yield return new InfVPayableItem
                {
                    VoucherID = voucherId,
                    InvoiceID = invoiceId,
                    LineNo = row["LINE_NO"]?.ToInt() ?? 0,
                    PurchaseOrderID = row["PURC_ORDER_ID"]?.ToString(),
                    PurchaseOrderLineNo = row["PURC_ORDER_LINE_NO"]?.ToInt() ?? 0,
                    ReceiverID = row["RECEIVER_ID"]?.ToString(),
                    ReceiverLineNo = row["RECEIVER_LINE_NO"]?.ToInt() ?? 0,
                    GLAccountID = row["GL_ACCOUNT_ID"]?.ToString(),
                    Qty = row["QTY"]?.ToDecimal(),
                    Amount = row["AMOUNT"]?.ToDecimal(),
                    PayStatus = payStatus
                };
            }
        }
        
        /// <summary>
        /// Each terms getter reads one column from a single terms row and returns null when the row
        /// or the value is missing.
        /// </summary>
        public static string     ParseTermsNetType       (this Bridevel.Data.DataRow row) => row?["NET_TYPE"]?.ToString();
        public static int?       ParseTermsNetDays       (this Bridevel.Data.DataRow row) => row?["NET_DAYS"]?.ToInt();
        public static DateTime?  ParseTermsNetDate       (this Bridevel.Data.DataRow row) => row?["NET_DATE"]?.ToDateTime();
        public static string     ParseTermsDiscType      (this Bridevel.Data.DataRow row) => row?["DISC_TYPE"]?.ToString();
        public static int?       ParseTermsDiscDays      (this Bridevel.Data.DataRow row) => row?["DISC_DAYS"]?.ToInt();
        public static DateTime?  ParseTermsDiscDate      (this Bridevel.Data.DataRow row) => row?["DISC_DATE"]?.ToDateTime();
        public static decimal?   ParseTermsDiscPercent   (this Bridevel.Data.DataRow row) => row?["DISC_PERCENT"]?.ToDecimal();
        public static string     ParseTermsDescription   (this Bridevel.Data.DataRow row) => row?["DESCRIPTION"]?.ToString();
        public static string     ParseTermsID            (this Bridevel.Data.DataRow row) => row?["ID"]?.ToString();
        
        /// <summary>
        /// DBNull and null both map to null; other values go through Convert.ToDecimal, which
        /// throws on text that cannot be parsed and uses the current culture for strings, so "12.5"
        /// becomes 12.5.
        /// </summary>
        static decimal? ToDecimal(this object value) => value is DBNull || value == null ? (decimal?)null : Convert.ToDecimal(value);
        /// <summary>
        /// Convert.ToInt32 rounds fractional values to the nearest even integer, so 2.5 becomes 2
        /// and 3.5 becomes 4; a value outside the int range throws OverflowException.
        /// </summary>
        static int? ToInt(this object value) => value is DBNull || value == null ? (int?)null : Convert.ToInt32(value);
        /// <summary>
        /// Strings are parsed with the current culture, and values that are not dates throw instead
        /// of returning null.
        /// </summary>
        static DateTime? ToDateTime(this object value) => value is DBNull || value == null ? (DateTime?)null : Convert.ToDateTime(value);
    }

    public class InfVConnectorWorker : ConnectorWorker
    {
        public InfVConnectorWorker()
        {
            // The factory ignores its argument and creates a new InfVProviderService each time it
            // is invoked.
            RegisterService<IInfVProvider>(w => new InfVProviderService());
        }
    }
}
