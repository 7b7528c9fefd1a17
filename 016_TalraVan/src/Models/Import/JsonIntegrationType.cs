namespace TalraVan.Models.Import
{
	/// <summary>
	/// Matches IntegrationType by position, not by name. Two names differ: OneS_Contractors_Export
	/// and OraDb_Loookup. Mapping between the two enums therefore only works by numeric value.
	/// </summary>
	public enum JsonIntegrationType
	{
		CSV = 0,
		DynamicsGP,
		QuickBooks,
		SAP,
		SAP_PO_Matching,
		SAP_GR_Matching,
		GP_PO_Export,
		GP_PO_Matching,
		QB_PO_Import,
		QB_Invoice_Export,
		OneS_PaymentOrder_Export,
		OneS_Contractors_Export,
		QB_PO_Export,
		QB_Invoice_CheckingDuplicate,
		QB_Bill_CheckingDuplicate,
		QB_Bill_CheckingPaid,
		SAPB1_APInvoice,
		SAPB1_GoodsReceipt,
		SAPB1_ARInvoice,
		SAPB1_POImport,
		SAPB1_GRMatching,
		Invoice_XML,
		SAP_CheckingPaid,
		/// <summary>
		/// Same value as IntegrationType.OraDb_Lookup, but the spelling differs, so a by-name
		/// lookup will not match.
		/// </summary>
		OraDb_Loookup,
		GO_Invoice,
		SL_Voucher,
		InfV_Invoice_Export,
		InfV_POImport,
		OneS_SaleOfService_Export,
		InfV_GRMatching,
		GO_CheckingPaid,
		InfV_Invoice_CheckingPaid,
		QB_Timesheet_Export,
		MySQL_Import,
		PostgreSQL_Import,
		QB_Estimate_Import,
		QB_SalesOrder_Export,
		QB_Estimate_Export,
		QB_Estimate_Mod_Export,
		QB_SalesOrder_Mod_Export,
		QB_PO_Mod_Export
	}
}
