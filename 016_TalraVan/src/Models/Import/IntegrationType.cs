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
		QB_PO_Mod_Export
	}
}
