/*
 * Data carriers exchanged through the InfV interface. Connection settings and a purchase order
 * lookup request go in; the test-connection, catalog, create-invoice and find-purchase-order
 * results come out, and each result takes its error text from InfVResultBase. Invoices and
 * purchase orders keep their lines in lists that start empty, and an invoice line can report
 * whether any of its values is set.
 */
using System;
using System.Collections.Generic;
using Connector.Data;

namespace Connector.Interfaces
{
	/// <summary>
	/// Base of every InfV result here. Both members are plain strings, so a failure reaches the
	/// caller as text: a short message and, separately, the text of the exception that ended the
	/// call.
	/// </summary>
	public abstract class InfVResultBase
	{
		public string ErrorMessage { get; set; }

		/// <summary>
		/// text of the exception that ended the call
		/// </summary>
		public string Exception { get; set; }
	}

	/// <summary>
	/// Two credential pairs are kept apart: the owner user and password, and the login user and
	/// password. Provider picks the kind of connection that Server and DatabaseName belong to.
	/// </summary>
	public class InfVConnectionSettings
	{
		public InfVConnectionProvider Provider { get; set; }
		public string Server { get; set; }
		public string DatabaseName { get; set; }
		public string OwnerUser { get; set; }
		public string OwnerPassword { get; set; }
		public string LoginUser { get; set; }
		public string LoginPassword { get; set; }
	}

	public class InfVTestConnectionResult : InfVResultBase
	{
	}

	public class InfVCatalogResult : InfVResultBase
	{
		/// <summary>
		/// Catalog rows arrive as a ServerDataTable. Read with ConnectorBase.JsonConvertSettings,
		/// its untyped numbers stay decimal rather than double.
		/// </summary>
		public ServerDataTable Data { get; set; }
	}

	public class InfVCreateInvoiceResult : InfVResultBase
	{
		/// <summary>
		/// VoucherId is set for the created invoice. DuplicateInvoices is a separate array for the
		/// invoices reported as duplicates.
		/// </summary>
		public string VoucherId { get; set; }
		public string[] DuplicateInvoices { get; set; }
	}

	/// <summary>
	/// Each flag asks for one of the optional arrays that InfVFindPurchaseOrderResult can carry:
	/// purchase receipts and invoice lines.
	/// </summary>
	public class InfVFindPurchaseOrderRequest
	{
		public string PurchaseOrderID { get; set; }
		public bool LoadPurchaseReceipts { get; set; }
		public bool LoadInvoicesLines { get; set; }
	}

	public class InfVFindPurchaseOrderResult : InfVResultBase
	{
		/// <summary>
		/// NotFound reports a missing purchase order separately from ErrorMessage, so a lookup that
		/// finds nothing is told apart from one that failed.
		/// </summary>
		public bool NotFound { get; set; }
		public InfVPurchaseOrder PurchaseOrder { get; set; }
		public InfVPurchaseReceiptItem[] PurchaseReceipts { get; set; }
		public InfVPayableItem[] InvoicesLines { get; set; }
	}

	public class InfVInvoice
	{
		public string SiteID { get; set; }
		public string VendorID { get; set; }
		public string InvoiceID { get; set; }
		public string VoucherID { get; set; }
		/// <summary>
		/// Nullable amounts and dates leave "not given" apart from zero or a default date.
		/// </summary>
		public decimal? Total { get; set; }
		public string PayableAccount { get; set; }
		public DateTime? InvoiceDate { get; set; }
		public DateTime? PostingDate { get; set; }
		public DateTime? PaymentDate { get; set; }
		public InfVInvoicePayStatus PayStatus { get; set; }
		public string CurrencyID { get; set; }
		public decimal? DiscountTaken { get; set; }
		public string TermID { get; set; }
		/// <summary>
		/// The list starts empty, so lines can be added without a null check unless the property is
		/// set to null.
		/// </summary>
		public List<InfVInvoiceItem> Items { get; set; } = new List<InfVInvoiceItem>();
	}

	/// <summary>
	/// IsEmpty treats a line as empty only when all twelve members are null. A line whose only
	/// value is Amount = 0 is not empty, because 0 still HasValue.
	/// </summary>
	public class InfVInvoiceItem
	{
		public string Reference { get; set; }
		public decimal? Amount { get; set; }
		public string GLAccountID { get; set; }
		public string PurchaseOrderID { get; set; }
		public int? PurchaseOrderLineNo { get; set; }
		public string ReceiverID { get; set; }
		public int? ReceiverLineNo { get; set; }
		public decimal? Qty { get; set; }
		public string DutyGLAccountID { get; set; }
		public decimal? FixedCharge { get; set; }
		public string SalesDiscountAllowed { get; set; }
		public decimal? UnitPrice { get; set; }

		/// <summary>True when no value of the line is set.</summary>
		public bool IsEmpty() => Reference == null && !Amount.HasValue && GLAccountID == null && PurchaseOrderID == null
			&& !PurchaseOrderLineNo.HasValue && ReceiverID == null && !ReceiverLineNo.HasValue && !Qty.HasValue
			&& DutyGLAccountID == null && !FixedCharge.HasValue && SalesDiscountAllowed == null && !UnitPrice.HasValue;
	}

	public class InfVPurchaseOrder
	{
		public DateTime? CreateDate { get; set; }
		public string SiteID { get; set; }
		public DateTime? OrderDate { get; set; }
		public string OrderID { get; set; }
		public string VendorID { get; set; }
		public DateTime? DesiredRecvDate { get; set; }
		public DateTime? PromiseDeliveryDate { get; set; }
		public DateTime? PromiseShipDate { get; set; }
		public string WarehouseID { get; set; }
		public string CurrencyID { get; set; }
		public string VendorBankID { get; set; }
		public string EnteredBy { get; set; }
		public string TermID { get; set; }
		public decimal? TotalOrdered { get; set; }
		public decimal? TotalReceived { get; set; }
		public DateTime? LastReceivedDate { get; set; }
		public string Status { get; set; }
		/// <summary>
		/// The order lines start as an empty list, as InfVInvoice.Items does.
		/// </summary>
		public List<InfVPurchaseOrderItem> Items { get; set; } = new List<InfVPurchaseOrderItem>();
	}
}
