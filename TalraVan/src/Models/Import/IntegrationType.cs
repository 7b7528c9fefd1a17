using System.Runtime.Serialization;

namespace TalraVan.Models.Import
{
	/// <summary>
	/// Тип интеграции - куда выгружаются данные из портала
	/// </summary>
	[DataContract]
	public enum IntegrationType
	{
		/// <summary>
		/// Файл
		/// </summary>
		[EnumMember]
		CSV = 0,
		/// <summary>
		/// Microsoft Dynamics GP
		/// </summary>
		[EnumMember]
		DynamicsGP,
		/// <summary>
		/// QuickBooks
		/// </summary>
		[EnumMember]
		QuickBooks,
		/// <summary>
		/// SAP
		/// </summary>
		[EnumMember]
		SAP,
		/// <summary>
		/// SAP согласование строк заказа на поставку
		/// </summary>
		[EnumMember]
		SAP_PO_Matching,
		/// <summary>
		/// SAP согласование заказа на поставку с чеками товара
		/// </summary>
		[EnumMember]
		SAP_GR_Matching,
		/// <summary>
		/// GP Выгрузка заказов на поставку
		/// </summary>
		[EnumMember]
		GP_PO_Export,
		/// <summary>
		/// GP Согласование строк заказов на поставку
		/// </summary>
		[EnumMember]
		GP_PO_Matching,
		/// <summary>
		/// QuickBooks заказы на поставку
		/// </summary>
		[EnumMember]
		QB_PO_Import,
		/// <summary>
		/// QuickBooks выгрузка счетов
		/// </summary>
		[EnumMember]
		QB_Invoice_Export,
		/// <summary>
		/// 1С выгрузка платежных поручений
		/// </summary>
		[EnumMember]
		OneS_PaymentOrder_Export,
		/// <summary>
		/// 1С выгрузка Подрядчиков
		/// </summary>
		[EnumMember]
		OneS_Contractor_Export,
		/// <summary>
		/// QuickBooks выгрузка заказов на поставку
		/// </summary>
		[EnumMember]
		QB_PO_Export,
		/// <summary>
		/// QuickBooks поиск дубликатов Счетов
		/// </summary>
		[EnumMember]
		QB_Invoice_CheckingDuplicate,
		/// <summary>
		/// QuickBooks поиск дубликатов Билла
		/// </summary>
		[EnumMember]
		QB_Bill_CheckingDuplicate,
		/// <summary>
		/// QuickBooks поиск оплаты для заявлений о возмещении
		/// </summary>
		[EnumMember]
		QB_Bill_CheckingPaid,
		/// <summary>
		/// SAPB1 - APInvoice - SAP Business One
		/// </summary>
		[EnumMember]
		SAPB1_APInvoice,
		/// <summary>
		/// SAPB1 - GoodsReceipt - SAP Business One
		/// </summary>
		[EnumMember]
		SAPB1_GoodsReceipt,
		/// <summary>
		/// SAPB1 - ARInvoice - SAP Business One
		/// </summary>
		[EnumMember]
		SAPB1_ARInvoice,
		/// <summary>
		/// SAPB1 - POImport - SAP Business One
		/// </summary>
		[EnumMember]
		SAPB1_POImport,
		/// <summary>
		/// SAPB1 - GRMatching - SAP business One
		/// </summary>
		[EnumMember]
		SAPB1_GRMatching,
		/// <summary>
		/// Numbered implicitly like every member here, so its value is its position. New members
		/// must go at the end, because inserting or reordering shifts every stored value after the
		/// insertion point.
		/// </summary>
		[EnumMember]
		Invoice_XML,
		/// <summary>
		/// SAP - Поиск оплаты в SAP для выгруженных заявлений о возмещении расходов
		/// </summary>
		[EnumMember]
		SAP_CheckingPaid,
		/// <summary>
		/// Oracle Database Lookup - прокси для синхронизации с БД
		/// </summary>
		[EnumMember]
		OraDb_Lookup,
		/// <summary>
		/// GO - выгрузка Invoice
		/// </summary>
		[EnumMember]
		GO_Invoice,
		/// <summary>
		/// Microsoft Dynamics SL - выгрузка ваучеров
		/// </summary>
		[EnumMember]
		SL_Voucher,
		/// <summary>
		/// Dorveren VISUAL - выгрузка Invoice
		/// </summary>
		[EnumMember]
		InfV_Invoice_Export,
		/// <summary>
		/// Dorveren VISUAL - импорт заказов на поставку
		/// </summary>
		[EnumMember]
		InfV_POImport,
		/// <summary>
		/// Its value is its position in the list. JsonIntegrationType lists the same members in the
		/// same order, so a change here needs the matching change there.
		/// </summary>
		[EnumMember]
		OneS_SaleOfService_Export,
		/// <summary>
		/// DORVEREN VISUAL
		/// </summary>
		[EnumMember]
		InfV_GRMatching,

		/// <summary>
		/// GO - выгрузка платежей
		/// </summary>
		[EnumMember]
		GO_CheckingPaid,
		/// <summary>
		/// Dorveren VISUAL - Выгрузка оплаты счетов
		/// </summary>
		[EnumMember]
		InfV_Invoice_CheckingPaid,

		/// <summary>
		/// This member and the following ones have no summaries, and each one's value is still set
		/// only by its position.
		/// </summary>
		[EnumMember]
		QB_Timesheet_Export,

		[EnumMember]
		MySQL_Import,

		[EnumMember]
		PostgreSQL_Import,

		[EnumMember]
		QB_Estimate_Import,

		[EnumMember]
		QB_SalesOrder_Export,

		[EnumMember]
		QB_Estimate_Export,

		[EnumMember]
		QB_Estimate_Mod_Export,

		[EnumMember]
		QB_SalesOrder_Mod_Export,

		[EnumMember]
		QB_PO_Mod_Export,
		// Other names callers use for the same values.
		QBBill = QuickBooks,
		BillExport = QuickBooks,
		QBBillPayment = QB_Bill_CheckingDuplicate,
		QBBillCheckingDuplicate = QB_Bill_CheckingDuplicate,
		QBInvoice = QB_Invoice_Export,
		QuickBooksDesktopInvoice = QB_Invoice_Export,
		QBInvoicePayment = QB_Invoice_CheckingDuplicate,
		QBInvoiceCheckingDuplicate = QB_Invoice_CheckingDuplicate,
		QBPO = QB_PO_Export,
		QBPOExport = QB_PO_Export,
		QBBillCheckingPaid = QB_Bill_CheckingPaid,
		QBDesktopBillsPaidStatus = QB_Bill_CheckingPaid,
		QBTimesheet = QB_Timesheet_Export,
		QBTimesheetExport = QB_Timesheet_Export,
		QBSalesOrder = QB_SalesOrder_Export,
		QBSalesOrderExport = QB_SalesOrder_Export,
		QBEstimate = QB_Estimate_Export,
		EstimateExport = QB_Estimate_Export,
		QBEstimateMod = QB_Estimate_Mod_Export,
		QBEstimateModExport = QB_Estimate_Mod_Export,
		QBSalesOrderMod = QB_SalesOrder_Mod_Export,
		SalesOrderModQB = QB_SalesOrder_Mod_Export,
		QBPOMod = QB_PO_Mod_Export,
		POModQB = QB_PO_Mod_Export,
		QuickBooksPOImport = QB_PO_Import,
		QBDesktopPurchaseOrders = QB_PO_Import,
		QuickBooksEstimateImport = QB_Estimate_Import,
		EstimateImport = QB_Estimate_Import,
		GPInvoice = DynamicsGP,
		InvoiceExport = DynamicsGP,
		GPPO = GP_PO_Export,
		GreatPlainsPO = GP_PO_Matching,
		GPPOImport = GP_PO_Matching,
		SAPCheckingPay = SAP_CheckingPaid,
		SAPCheckingPaidStatus = SAP_CheckingPaid,
		SAPPO = SAP_PO_Matching,
		SAPPOMatcher = SAP_PO_Matching,
		SAPGR = SAP_GR_Matching,
		SAPVendorMatching = SAP_GR_Matching,
		Invoice1C = OneS_PaymentOrder_Export,
		OneSPaymentOrderExport = OneS_PaymentOrder_Export,
		Saleofservice1C = OneS_SaleOfService_Export,
		React_OneS = OneS_SaleOfService_Export,
		SAPB1APInvoice = SAPB1_APInvoice,
		SAPB1APInvoiceExport = SAPB1_APInvoice,
		SAPB1GR = SAPB1_GoodsReceipt,
		GoodsReceiptExport = SAPB1_GoodsReceipt,
		SAPB1ARInvoice = SAPB1_ARInvoice,
		ArInvoice = SAPB1_ARInvoice,
		SAPB1PO = SAPB1_POImport,
		PurchaseOrderImport = SAPB1_POImport,
		GrMatching = SAPB1_GRMatching,
		InvoiceXML = Invoice_XML,
		XMLInvoiceExport = Invoice_XML,
		DorraRioInvoice = GO_Invoice,
		GInvoice_API = GO_Invoice,
		DorraRioCheckingPaid = GO_CheckingPaid,
		GCheckingPaid_API = GO_CheckingPaid,
		SLVoucher = SL_Voucher,
		TaskVoucherMapping = SL_Voucher,
		InfVInvoice = InfV_Invoice_Export,
		InfV_InvoiceExport = InfV_Invoice_Export,
		InfVInvoicePaid = InfV_Invoice_CheckingPaid,
		InfV_InvoicePaidEvent = InfV_Invoice_CheckingPaid,
		InfoPOImport = InfV_POImport,
		InfVPurchaseOrderImport = InfV_POImport,
		InfoGRMatching = InfV_GRMatching,
		InfVGRMatching = InfV_GRMatching,
		OracleDbInvoiceLookup = OraDb_Lookup,
		MySQLInvoiceLookup = MySQL_Import,
		MySQLDbImport = MySQL_Import,
		POSTGRESQLInvoiceLookup = PostgreSQL_Import,
		PostgreSQLImport = PostgreSQL_Import,
		Contractor1C = OneS_Contractor_Export,
		OneSContractorsExport = OneS_Contractor_Export,
		OraDbLookup = OraDb_Lookup,
		// Integrations of other products that the service reads through the generic import; numbered apart from the ones above.
		[EnumMember]
		SageIntacctWeb = 100,
		[EnumMember]
		Text = 101,
		[EnumMember]
		LightwayTextParser = 102,
		[EnumMember]
		PaycomNew = 103,
		[EnumMember]
		ZenefitsNew = 104,
		[EnumMember]
		BambooHrNew = 105,
		[EnumMember]
		OneWayLorlerexToWeb = 106,
		[EnumMember]
		OneWayWebToLorlerex = 107,
		[EnumMember]
		TwoWay = 108,
	}
}
