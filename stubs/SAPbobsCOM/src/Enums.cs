// Stand-in for the SAP Business One DI API (SAPbobsCOM) enums, for builds and tests here. Document object types
// carry the numbers the connector's SQL relies on (BaseType = 22 is a purchase order line).
namespace SAPbobsCOM
{
    public enum BoObjectTypes
    {
        oChartOfAccounts = 1,
        oItems = 4,
        oInvoices = 13,
        oCreditNotes = 14,
        oPurchaseInvoices = 18,
        oPurchaseCreditNotes = 19,
        oPurchaseDeliveryNotes = 20,
        oPurchaseOrders = 22,
        oInventoryGenEntry = 59,
        BoRecordset = 300,
        BoBridge = 305,
    }

    public enum BoDataServerTypes
    {
        dst_MSSQL2012 = 7,
        dst_HANADB = 9,
    }

    public enum BoCardTypes { cCustomer, cSupplier }

    public enum BoStatus { bost_Open, bost_Close, bost_Paid, bost_Delivered }

    public enum BoYesNoEnum { tNO, tYES }

    public enum BoDocumentTypes { dDocument_Items, dDocument_Service }

    public enum BoQueryConditions { bqc_Equal }

    public enum BoSuppLangs { ln_English }
}
