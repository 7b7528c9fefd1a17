/*
 * Plain data classes carry purchase order lines, receipts, invoice payment checks, personnel and
 * employee records, connection settings and document payloads between the connector and several
 * back-end systems. Each result class derives from a base that reports failure as ErrorMessage and
 * Exception strings, and adds its own payload such as a ServerDataTable, a document id or arrays
 * of found records. Document classes create their item lists in their constructors, so callers can
 * add lines to a new instance without a null check. Several item classes expose IsEmpty, which
 * tests a chosen subset of their members to spot blank rows.
 */
using Connector.Data;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace Connector.Interfaces
{
	/// <summary>
	/// Every member is nullable, so a value that was never filled in stays null and is not confused
	/// with zero, an empty date or a first line.
	/// </summary>
	public class InfVPurchaseOrderItem
	{
		public int? LineNo { get; set; }
		public string LineStatus { get; set; }
		public decimal? Qty { get; set; }
		public decimal? QtyReceived { get; set; }
		public decimal? QtyUserReceived { get; set; }
		public DateTime? LastReceivedDate { get; set; }
		public string PurchaseUM { get; set; }
		public decimal? UnitPrice { get; set; }
		public string SiteID { get; set; }
		public decimal? TotalOrdered { get; set; }
		public decimal? TotalReceived { get; set; }
		public string PartID { get; set; }
		public string PartDescription { get; set; }
		public string VendorPartID { get; set; }
		public string WarehouseID { get; set; }
		public string GLExpenseAccountID { get; set; }
	}
	/// <summary>
	/// LineNo and PurchaseOrderLineNo are plain ints, so an unset line number reads as 0, while the
	/// quantities, price, transaction id and date are nullable and read as null.
	/// </summary>
	public class InfVPurchaseReceiptItem
	{
		public string ReceiverID { get; set; }
		public int LineNo { get; set; }
		public string PurchaseOrderID { get; set; }
		public int PurchaseOrderLineNo { get; set; }
		public string LocationID { get; set; }
		public decimal? UnitPrice { get; set; }
		public string WarehouseID { get; set; }
		public decimal? ReceivedQty { get; set; }
		public decimal? UserReceivedQty { get; set; }
		public decimal? RejectedQty { get; set; }
		public decimal? InspectQty { get; set; }
		public int? TransactionID { get; set; }
		public DateTime? ReceivedDate { get; set; }
	}
	/// <summary>
	/// Holds only the voucher ids to look up; a null or empty array is not rejected here.
	/// </summary>
	public class InfVCheckInvoicePaymentRequest
	{
		public string[] CheckVouchers { get; set; }
	}
	/// <summary>
	/// NotFound is a plain bool that defaults to false, and PaymentInfo is set separately, so this
	/// class ties neither value to the other.
	/// </summary>
	public class InfVInvoicePayment
	{
		public string VoucherID { get; set; }
		public bool NotFound { get; set; }
		public InfVInvoicePaymentInfo PaymentInfo { get; set; }
	}
	public class InfVInvoicePaymentInfo
	{
		/// <summary>
		/// Declared const, so its value is copied into any compiled code that references it;
		/// changing it means rebuilding those callers as well.
		/// </summary>
		public const string PayStatus_Cancelled = "X";
		public string InvoiceID { get; set; }
		public string VoucherID { get; set; }
		public decimal? TotalAmount { get; set; }
		public string PayStatus { get; set; }
		public DateTime? PaymentDate { get; set; }
		public decimal? PaidAmount { get; set; }
		public DateTime? LastPaidDate { get; set; }
	}
	public class InfVCheckInvoicePaymentResult : InfVResultBase
	{
		public InfVInvoicePayment[] Payments { get; set; }
	}
	public class InfVPayableItem
	{
		public string VoucherID { get; set; }
		public string InvoiceID { get; set; }
		public int LineNo { get; set; }
		public string PurchaseOrderID { get; set; }
		public int PurchaseOrderLineNo { get; set; }
		public string ReceiverID { get; set; }
		public int ReceiverLineNo { get; set; }
		public string GLAccountID { get; set; }
		public decimal? Qty { get; set; }
		public decimal? Amount { get; set; }
		public string PayStatus { get; set; }
	}
	/// <summary>
	/// Date is a non-nullable DateTime, so an unset date reads as DateTime.MinValue rather than
	/// null.
	/// </summary>
	public class PersonsInformationResult : OneSResultBase
	{
		public DateTime Date { get; set; }
		public PersonInformation[] Persons { get; set; }
	}
	public class PersonInformation
	{
		public string Code { get; set; }
		public string Name { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string MiddleName { get; set; }
		public string NationalId { get; set; }
		/// <summary>
		/// Non-nullable int, so a missing count reads as 0.
		/// </summary>
		public int DaysCount { get; set; }
		public DateTime? Birthday { get; set; }
		public string Department { get; set; }
		public string Position { get; set; }
		public string PositionFullName { get; set; }
		public string RegistrationAddress { get; set; }
		public PersonDocument PersonDocument { get; set; }
		public string WorkCalendarName { get; set; }
	}
	public class PersonDocument
	{
		public string Series { get; set; }
		public string Number { get; set; }
		/// <summary>
		/// IssueDate must hold a value (MinValue when unset), while ExpirationDate may be null.
		/// </summary>
		public DateTime IssueDate { get; set; }
		public DateTime? ExpirationDate { get; set; }
		public string IssueAuthority { get; set; }
		public string IssueAuthorityCode { get; set; }
	}
	public class EmployeesResult : OneSResultBase
	{
		public Employee[] Employees { get; set; }
	}
	public class Employee
	{
		public string Code { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string MiddleName { get; set; }
		public string SNILS { get; set; }
		public string INN { get; set; }
		public string Organization { get; set; }
		public string Department { get; set; }
		public string Position { get; set; }
		/// <summary>
		/// Defaults to false when the source leaves it out.
		/// </summary>
		public bool IsArchived { get; set; }
	}
	public class OraDbConnectionSettings
	{
		public string DataSource { get; set; }
		public string UserLogin { get; set; }
		public string UserPassword { get; set; }
	}
	/// <summary>
	/// Exception is stored as text rather than as an Exception object, so the result carries only
	/// strings.
	/// </summary>
	public class ORA_BaseResult
	{
		public string ErrorMessage { get; set; }
		public string Exception { get; set; }
	}
	public class ORA_ProcessQueryResult : ORA_BaseResult
	{
		public ServerDataTable Table { get; set; }
	}
	public class SAPB1ConnectionSettings
	{
		/// <summary>
		/// Nullable, so null means no server type was given, as distinct from any numeric value.
		/// </summary>
		public int? ServerType { get; set; }
		public string Server { get; set; }
		public string CompanyDB { get; set; }
		public string UserLogin { get; set; }
		public string UserPassword { get; set; }
	}
	public class SAPB1_BaseResult
	{
		public string ErrorMessage { get; set; }
		public string Exception { get; set; }
		/// <summary>
		/// Each mark pairs a label with a TimeSpan, letting a result report how long its separate
		/// steps took.
		/// </summary>
		public SAPB1_TimeMark[] TimeMarks { get; set; }
	}
	public class SAPB1_TimeMark
	{
		public string Label { get; set; }
		public TimeSpan Elapsed { get; set; }
	}
	public class SAPB1_CatalogResult : SAPB1_BaseResult
	{
		public ServerDataTable Table { get; set; }
	}
	public class SAPB1_BusinessPartnersResult : SAPB1_BaseResult
	{
		public ServerDataTable Customers { get; set; }
		public ServerDataTable Suppliers { get; set; }
	}
	public class SAPB1_PostInvoiceResult : SAPB1_BaseResult
	{
		public string DocumentId { get; set; }
		/// <summary>
		/// Three states: true, false, or null when the flag was never set.
		/// </summary>
		public bool? IsDuplicate { get; set; }
		public int? DocNum { get; set; }
	}
	public class SAPB1_GoodsReceiptResult : SAPB1_BaseResult
	{
		public string DocumentId { get; set; }
	}
	public class SAPB1APInvoice
	{
		public DateTime? PostingDate { get; set; }
		public string InvoiceNumber { get; set; }
		public string VendorId { get; set; }
		public DateTime? DueDate { get; set; }
		public string Description { get; set; }
		public decimal? Total { get; set; }
		public decimal? DiscountPercent { get; set; }
		public int? BranchId { get; set; }
		public string BranchName { get; set; }
		public List<SAPB1APInvoiceItem> Items { get; set; }
		public string BuyerPerson { get; set; }
		public string PurchaseOrderNo { get; set; }
		public int? PurchaseOrderDocNo { get; set; }

		/// <summary>
		/// Items starts as an empty list, but the setter is public, so a caller can still replace
		/// it with another list or with null.
		/// </summary>
		public SAPB1APInvoice()
		{
			Items = new List<SAPB1APInvoiceItem>();
		}
	}
	public class SAPB1APInvoiceItem
	{
		public string ItemCode { get; set; }
		public string ItemDescription { get; set; }
		public string GLAccountId { get; set; }
		public decimal? Price { get; set; }
		public decimal? Qty { get; set; }
		public decimal? Total { get; set; }
		public string WarehouseCode { get; set; }
		public string TaxCode { get; set; }
		public string WorkOrder { get; set; }
		public int? BaseGRDocNum { get; set; }
		public int? BaseGRLineNo { get; set; }
		public string BatchNumber { get; set; }
		public string BasePONumber { get; set; }
		public int? BasePODocNum { get; set; }
		public int? POLineNo { get; set; }
		public bool SkipPOLineLinking { get; set; }

		/// <summary>
		/// Only the item code, description and GL account are tested; price, quantity, total,
		/// warehouse and the linking fields are ignored. An item with Qty = 5 and Price = 10 but no
		/// code, description or account still counts as empty.
		/// </summary>
		public bool IsEmpty()
		{
			return string.IsNullOrEmpty(ItemCode)
				&& string.IsNullOrEmpty(ItemDescription)
				&& string.IsNullOrEmpty(GLAccountId);
		}
	}
	public class SAPB1GoodsReceipt
	{
		public DateTime? PostingDate { get; set; }
		public DateTime? TaxDate { get; set; }
		public string ReferenceDoc { get; set; }
		public string JournalRemarks { get; set; }
		public string Remarks { get; set; }
		public string PurchaseOrderNo { get; set; }
		public List<SAPB1GoodsReceiptItem> Items { get; set; }
		public string BuyerPerson { get; set; }

		public SAPB1GoodsReceipt()
		{
			Items = new List<SAPB1GoodsReceiptItem>();
		}
	}
	public class SAPB1GoodsReceiptItem
	{
		public string ItemCode { get; set; }
		public string ItemName { get; set; }
		public decimal? UnitPrice { get; set; }
		/// <summary>
		/// The _Ft members sit beside UnitPrice and Qty but are not part of IsEmpty.
		/// </summary>
		public decimal? UnitPrice_Ft { get; set; }
		public decimal? Qty { get; set; }
		public decimal? Qty_Ft { get; set; }
		public string WarehouseCode { get; set; }
		public string BatchNumberTemplate { get; set; }
		public string WorkOrder { get; set; }
		public string PurchaseOrderNo { get; set; }
		public string VendorName { get; set; }

		/// <summary>
		/// Checks nine members: the strings must be null or empty and UnitPrice and Qty must be
		/// null. UnitPrice_Ft and Qty_Ft are not tested, so an item holding only Qty_Ft = 3 is
		/// still reported empty.
		/// </summary>
		public bool IsEmpty()
		{
			return string.IsNullOrEmpty(ItemCode) && string.IsNullOrEmpty(ItemName) &&
					UnitPrice == null && Qty == null && string.IsNullOrEmpty(WarehouseCode) &&
					string.IsNullOrEmpty(BatchNumberTemplate) && string.IsNullOrEmpty(WorkOrder) &&
					string.IsNullOrEmpty(PurchaseOrderNo) && string.IsNullOrEmpty(VendorName);
		}
	}
	public class SAPB1ARInvoice
	{
		public DateTime? PostingDate { get; set; }
		public string CustomerId { get; set; }
		public string CustomerRefNo { get; set; }
		public DateTime? DueDate { get; set; }
		public string Description { get; set; }
		public decimal? DiscountPercent { get; set; }
		public decimal? Total { get; set; }
		public string PurchaseOrderNo { get; set; }
		public List<SAPB1ARInvoiceItem> Items { get; set; }
		public string SalesPerson { get; set; }

		public SAPB1ARInvoice()
		{
			Items = new List<SAPB1ARInvoiceItem>();
		}
	}
	public class SAPB1ARInvoiceItem
	{
		public string ItemCode { get; set; }
		public string ItemName { get; set; }
		public string WarehouseCode { get; set; }
		public string TaxCode { get; set; }
		public decimal? Qty { get; set; }
		public decimal? Price { get; set; }
		public decimal? Qty_Ft { get; set; }
		public decimal? Price_Ft { get; set; }
		public string PurchaseOrderNo { get; set; }
		public string WorkOrder { get; set; }
		public string BatchNumberTemplate { get; set; }

		/// <summary>
		/// Every one of the eleven members is tested, including Qty_Ft and Price_Ft, so any single
		/// filled value, even Price_Ft = 0, makes the item non-empty.
		/// </summary>
		public bool IsEmpty()
		{
			return string.IsNullOrEmpty(ItemCode) && string.IsNullOrEmpty(ItemName) &&
					string.IsNullOrEmpty(WarehouseCode) && string.IsNullOrEmpty(TaxCode) &&
					Qty == null && Price == null && Qty_Ft == null && Price_Ft == null &&
					string.IsNullOrEmpty(PurchaseOrderNo) && string.IsNullOrEmpty(WorkOrder) &&
					string.IsNullOrEmpty(BatchNumberTemplate);
		}
	}
	public class SAPB1FindDocumentRequest
	{
		public string NumAtCard { get; set; }
		public int? DocNum { get; set; }

		/// <summary>
		/// The ?? operator only skips null, so NumAtCard wins even when it is an empty string.
		/// NumAtCard null with DocNum 42 gives "42"; both null gives null.
		/// </summary>
		public string GetSearchNumberForLog() => NumAtCard ?? DocNum?.ToString();
	}
	public class SAPB1_FindPurchaseOrderResult : SAPB1_BaseResult
	{
		public bool IsSingleDocFound { get; set; }
		public bool IsMultipleDocFound { get; set; }
		public SAPB1_PurchaseOrder PurchaseOrder { get; set; }
		public SAPB1_FindPurchaseOrderResult()
			: base()
		{
		}
	}
	public class SAPB1_PurchaseOrder
	{
		public int Id { get; set; }
		public int DocNum { get; set; }
		public string VendorId { get; set; }
		public string VendorName { get; set; }
		public string PurchaseOrderNo { get; set; }
		public DateTime? CreationDate { get; set; }
		public DateTime? DueDate { get; set; }
		public DateTime? DocumentDate { get; set; }
		public string Remarks { get; set; }
		public decimal? DiscountPercent { get; set; }
		public decimal? TotalDiscount { get; set; }
		public decimal? Total { get; set; }
		public string Status { get; set; }
		public bool Cancelled { get; set; }
		public int? BranchId { get; set; }
		public string BranchName { get; set; }
		/// <summary>
		/// Get-only and created in the constructor, so the list reference is fixed while its
		/// contents can still be added to or cleared.
		/// </summary>
		public List<SAPB1_PurchaseOrderLine> Lines { get; }

		public SAPB1_PurchaseOrder()
		{
			Lines = new List<SAPB1_PurchaseOrderLine>();
		}
	}
	public class SAPB1_PurchaseOrderLine
	{
		public SAPB1_PurchaseOrderLine()
		{
			// Batches is get-only, so every line starts with its own empty list and callers add to
			// it rather than assign it.
			Batches = new List<SAPB1_PurchaseOrderBatchInfo>();
		}

		public int LineNo { get; set; }
		public string Status { get; set; }
		public string ItemCode { get; set; }
		public string ItemDescription { get; set; }
		public string WarehouseCode { get; set; }
		public decimal? Quantity { get; set; }
		public decimal? Price { get; set; }
		public decimal? Total { get; set; }
		public decimal? UnitsOfMeasurment { get; set; }
		public string UoMCode { get; set; }
		public string Unit { get; set; }
		public string TaxCode { get; set; }
		public decimal? TaxTotal { get; set; }
		public string PurchaseOrderNo { get; set; }
		public string BatchNumber { get; set; }
		public decimal? BatchQuantity { get; set; }
		public decimal? RemainingOpenQuantity { get; set; }
		public decimal? InventoryOpenQuantity { get; set; }
		public string AccountCode { get; set; }
		public List<SAPB1_PurchaseOrderBatchInfo> Batches { get; }
	}
	public class SAPB1_PurchaseOrderBatchInfo
	{
		public string BatchNumber { get; set; }
		public decimal? BatchQuantity { get; set; }
	}
	public class SAPB1_FindGRForPurchaseOrderResult : SAPB1_BaseResult
	{
		public SAPB1_PurchaseOrder[] GoodsReceipts { get; set; }
	}
	public class SAPB1_LoadTableResult : SAPB1_BaseResult
	{
		/// <summary>
		/// Each row is a string array, so any typing or parsing of cell values happens outside this
		/// class.
		/// </summary>
		public IList<string[]> Rows { get; set; }
	}
	public class SAPConnectionSettings
	{
		public string UserLogin { get; set; }
		public string UserPassword { get; set; }
		public string ClientId { get; set; }
		public string SystemId { get; set; }
		public string Server { get; set; }
		public string InstanceNo { get; set; }
		public string CompanyCode { get; set; }
	}
	public class SAPInvoice
	{
		/// <summary>
		/// Dates here are strings rather than DateTime values, so this class does no parsing or
		/// formatting and the caller supplies the text as it must be sent.
		/// </summary>
		public string PostingDate { get; set; }
		public string CreateDate { get; set; }
		public string CompanyCode { get; set; }
		public string VendorId { get; set; }
		public string InvoiceNumber { get; set; }
		public string InvoiceDate { get; set; }
		public string DueDate { get; set; }
		public string PONumber { get; set; }
		/// <summary>
		/// Total, Tax and Freight are non-nullable decimals and read as 0 when not set.
		/// </summary>
		public decimal Total { get; set; }
		public string Currency { get; set; }
		public string TaxCode { get; set; }
		public string TaxJurisdiction { get; set; }
		public decimal Tax { get; set; }
		public decimal Freight { get; set; }
		public string Description { get; set; }
		public string VendorBankType { get; set; }
		public int RefTaskId { get; set; }
		public string AccountPayableLineText { get; set; }
		public string VendorTerms { get; set; }
		public string PaymentTerms { get; set; }
		public bool IsSAPDuplicationCheckEnabled { get; set; }
		public List<SAPInvoiceItem> Items { get; set; }

		public SAPInvoice()
		{
			Items = new List<SAPInvoiceItem>();
		}
	}
	public class SAPInvoiceItem
	{
		/// <summary>
		/// Holds the value exactly as assigned; only the ProfitCenterId getter pads it.
		/// </summary>
		private string _profitCenterId;
		public string ItemNo { get; set; }
		public decimal Total { get; set; }
		public decimal Qty { get; set; }
		public decimal Amount { get; set; }
		public string GLAccountId { get; set; }
		public string Description { get; set; }
		public string CostCenterId { get; set; }
		public string WBSElementId { get; set; }
		public string OrderId { get; set; }
		public string WorkOrderId { get; set; }

		public string GRDocNo { get; set; }
		public string ProfitCenterId
		{
			// Reads pad on the left with '0' to 10 characters, so "1234" reads as "0000001234", a
			// value of 10 or more characters is returned unchanged, and null stays null.
			get => _profitCenterId?.PadLeft(10, '0');
			set => _profitCenterId = value;
		}

		/// <summary>
		/// An item is empty only when Total is 0 and all five text fields, including the raw profit
		/// center, are null or empty. Using the raw field means padding never makes a blank row
		/// look filled. ItemNo, Qty, Amount, OrderId, WorkOrderId and GRDocNo are not tested, so a
		/// row with only Qty = 2 counts as empty.
		/// </summary>
		public bool IsEmpty()
		{
			return Total == 0 && string.IsNullOrEmpty(GLAccountId) && string.IsNullOrEmpty(Description) &&
				   string.IsNullOrEmpty(WBSElementId) && string.IsNullOrEmpty(CostCenterId) && string.IsNullOrEmpty(_profitCenterId);
		}
	}
	public class SAP_BaseResult
	{
		public string ErrorMessage { get; set; }
		public string Exception { get; set; }
	}
	public class SAP_CatalogResult : SAP_BaseResult
	{
		public ServerDataTable Table { get; set; }
	}
	public class SAP_PostInvoiceResult : SAP_BaseResult
	{
		/// <summary>
		/// The initializer matches the bool default, so the flag stays false unless it is set.
		/// </summary>
		public bool NoFundsAvailable { get; set; } = false;
		public string[] Errors { get; set; }
		public string[] Messages { get; set; }
		public string DocumentNumber { get; set; }
		public string LogFilePath { get; set; }
	}
	public class SAP_PurchaseOrderResult : SAP_BaseResult
	{
		public SAP_PurchaseOrder PurchaseOrder { get; set; }
		public string[] Errors { get; set; }
		public string[] Warnings { get; set; }
		public string TraceFileName { get; set; }
	}
	public class SAP_PurchaseOrder
	{
		public string PurchaseOrderId { get; set; }
		public string CompanyCode { get; set; }
		public string VendorId { get; set; }
		public string PONumber { get; set; }
		public Dictionary<string, object> Values { get; set; }
		/// <summary>
		/// Only this class or a subclass can replace the list; other code adds to the list created
		/// in the constructor.
		/// </summary>
		public List<SAP_PurchaseOrderItem> Items { get; protected set; }
		/// <summary>
		/// The PO number is stored as given, and null is not checked; Values stays null until it is
		/// assigned.
		/// </summary>
		public SAP_PurchaseOrder(string poNumber)
		{
			PONumber = poNumber;
			Items = new List<SAP_PurchaseOrderItem>();
		}
	}
	public class SAP_PurchaseOrderItem
	{
		public string PoItem { get; set; }
		public Dictionary<string, object> Values { get; set; }
		public Dictionary<string, object> AccountValues { get; set; }
		public List<SAP_PurchaseOrderHistoryItem> ItemHistory { get; set; }
		public string BudgetOwnerName { get; set; }
		public SAP_POType ItemType { get; set; }
		/// <summary>
		/// Initialized inline and get-only, so every item starts with an empty list that callers
		/// fill in place.
		/// </summary>
		public List<SAP_MaterialDocumentItem> UnpaidMatDocItems { get; } = new List<SAP_MaterialDocumentItem>();

		public bool HasGoodsReceipts { get; set; }
	}
	public class SAP_PurchaseOrderHistoryItem
	{
		public string HistoryType { get; set; }
		/// <summary>
		/// Created empty in the constructor and only replaceable by subclasses, so callers read it
		/// and add entries without a null check.
		/// </summary>
		public Dictionary<string, object> Values { get; protected set; }
		public SAP_PurchaseOrderHistoryItem()
		{
			Values = new Dictionary<string, object>();
		}
	}
	public class SAP_GoodsReceiptResult : SAP_BaseResult
	{
		public SAP_MaterialDocumentItem[] MaterialDocumentItems { get; set; }
	}
	public class SAP_MaterialDocumentItem
	{
		public string PO { get; set; }
		public string POItem { get; set; }

		public string MatDocNo { get; set; }
		public string MatDocYear { get; set; }
		public string MatDocItem { get; set; }

		public string ServiceEnterySheet { get; set; }
		public string ServiceEnteryItem { get; set; }

		public decimal Amount { get; set; }
		public decimal Quantity { get; set; }
		public string MeasureUnit { get; set; }
		public bool IsCredit { get; set; }
		public int? EventType { get; set; }

		public string RefDoc { get; set; }
		public string RefDocItem { get; set; }
	}
	public class SAPField
	{
		public string Table { get; set; }
		public string TableField { get; set; }
		public string Description { get; set; }

		/// <summary>
		/// Null table or tableField throws ArgumentNullException, but empty strings are accepted.
		/// When description is null it is built from the names: ("T1", "F1") gives "T1:F1", and
		/// ("", "F1") gives just "F1". An empty description is kept, because ?? only replaces null.
		/// </summary>
		public SAPField(string table, string tableField, string description = null)
		{
			Table = table ?? throw new ArgumentNullException(nameof(table));
			TableField = tableField ?? throw new ArgumentNullException(nameof(tableField));
			Description = description ?? ((table.Length > 0 ? (table + ":") : "") + tableField);
		}
	}
}
