/*
 * Maps each import, export, matching and lookup form view model to the template that edits its
 * settings. WPF calls SelectTemplate with the bound item, and a type-pattern switch returns the
 * one settable property paired with that item's class; each of the 42 properties serves exactly
 * one case. The selector holds no state beyond these properties, so if a property is never set,
 * its view model gets null. SaveableTemplateSelector switches over the same set of types, so a new
 * form type needs a property and a case here and a case there.
 */
using TalroRio.ViewModel.Forms;
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.DataTemplate
{
    using DataTemplate = System.Windows.DataTemplate;

    class FormSettingTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CsvImportTemplate { get; set; }
        public DataTemplate CsvExportTemplate { get; set; }
        /// <summary>
        /// This is returned for AddImportViewModel, not for a view model with a matching name. That
        /// type is also the one entry SaveableTemplateSelector treats as new rather than saveable.
        /// </summary>
        public DataTemplate NewImportExportTemplate { get; set; }
        public DataTemplate GPInvoiceExportTemplate { get; set; }
        public DataTemplate QBPOImportTemplate { get; set; }
        public DataTemplate QBEstimateImportTemplate { get; set; }
        /// <summary>
        /// Despite its general name, this is returned only for QBBillExportViewModel.
        /// </summary>
        public DataTemplate QBExportTemplate { get; set; }
        public DataTemplate QBInvoiceExportTemplate { get; set; }
        public DataTemplate QBInvoiceCheckingDuplicateTemplate { get; set; }
        public DataTemplate QBBillCheckingDuplicateTemplate { get; set; }
        public DataTemplate QBBillCheckingPaidStatusTemplate { get; set; }
        public DataTemplate QBPOExportTemplate { get; set; }
        public DataTemplate QBTimesheetExportTemplate { get; set; }
        public DataTemplate QBSalesOrderExportTemplate { get; set; }
        public DataTemplate QBEstimateExportTemplate { get; set; }
        public DataTemplate QBEstimateModExportTemplate { get; set; }
        public DataTemplate QBSalesOrderModExportTemplate { get; set; }
        public DataTemplate QBPOModExportTemplate { get; set; }
        public DataTemplate InfVInvoiceExportTemplate { get; set; }
        public DataTemplate InfVCheckingInvoicePaidStatusTemplate { get; set; }
        public DataTemplate InfVPurchaseOrderImportTemplate { get; set; }
        public DataTemplate InfVGRMatchingTemplate { get; set; }
        public DataTemplate SAPExportTemplate { get; set; }
        public DataTemplate SAPCheckingPaidStatusTemplate { get; set; }
        public DataTemplate SAPPOMatcherTemplate { get; set; }
        public DataTemplate SAPGRMatcherTemplate { get; set; }
        /// <summary>
        /// This is returned for GPPOMatcherViewModel. The name says import, but the case that
        /// returns it tests the matcher view model.
        /// </summary>
        public DataTemplate GPPOImportTemplate { get; set; }
        public DataTemplate OneSPaymentOrderExportTemplate { get; set; }
        public DataTemplate OneSSaleOfServiceExportTemplate { get; set; }
        public DataTemplate OneSContractorsExportTemplate { get; set; }
        public DataTemplate SAPB1PurchaseOrderImportTemplate { get; set; }
        public DataTemplate SAPB1ApInvoiceExportTemplate { get; set; }
        public DataTemplate SAPB1ArInvoiceExportTemplate { get; set; }
        public DataTemplate SAPB1GoodsReceiptExportTemplate { get; set; }
        public DataTemplate SAPB1GRMatchingImportTemplate { get; set; }
        public DataTemplate InvoiceXMLExportTemplate { get; set; }
        public DataTemplate GOInvoiceExportTemplate { get; set; }
        public DataTemplate GOCheckingPaidTemplate { get; set; }
        public DataTemplate SLVoucherExportTemplate { get; set; }

        /// <summary>
        /// These three database forms are listed apart from the others but are selected the same
        /// way, one case each.
        /// </summary>
        public DataTemplate OracleLookupTemplate { get; set; }
        public DataTemplate MySQLImportTemplate { get; set; }
        public DataTemplate PostgreSQLImportTemplate { get; set; }

        /// <summary>
        /// WPF calls this with the content item and its container. The container is never read, so
        /// the choice depends only on the item's type.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Cases are tried in order, and the first type pattern the item matches wins. If one
            // listed view model derives from another, the derived case must come first or it is
            // never reached. A null item matches no type pattern and falls through to default.
            switch (item)
            {
                // The discard means only the type is tested; the instance itself is not needed to
                // pick a template.
                case CsvImportViewModel _:
                    return CsvImportTemplate;
                case CsvExportViewModel _:
                    return CsvExportTemplate;
                case GPInvoiceExportViewModel _:
                    return GPInvoiceExportTemplate;
                case QBPOImportViewModel _:
                    return QBPOImportTemplate;
                case QBEstimateImportViewModel _:
                    return QBEstimateImportTemplate;
                // For example, an item of type QBBillExportViewModel stops here and gets
                // QBExportTemplate, not a template named after bills.
                case QBBillExportViewModel _:
                    return QBExportTemplate;
                case QBBillCheckingDuplicateViewModel _:
                    return QBBillCheckingDuplicateTemplate;
                case QBInvoiceExportViewModel _:
                    return QBInvoiceExportTemplate;
                case QBInvoiceCheckingDuplicateViewModel _:
                    return QBInvoiceCheckingDuplicateTemplate;
                case QBPOExportViewModel _:
                    return QBPOExportTemplate;
                case QBBillCheckingPaidStatusViewModel _:
                    return QBBillCheckingPaidStatusTemplate;
                case QBTimesheetExportViewModel _:
                    return QBTimesheetExportTemplate;
                case QBSalesOrderExportViewModel _:
                    return QBSalesOrderExportTemplate;
                case QBEstimateExportViewModel _:
                    return QBEstimateExportTemplate;
                case QBEstimateModExportViewModel _:
                    return QBEstimateModExportTemplate;
                case QBSalesOrderModExportViewModel _:
                    return QBSalesOrderModExportTemplate;
                case QBPOModExportViewModel _:
                    return QBPOModExportTemplate;
                case OneSPaymentOrderExportViewModel _:
                    return OneSPaymentOrderExportTemplate;
                case OneSSaleOfServiceExportViewModel _:
                    return OneSSaleOfServiceExportTemplate;
                case OneSContractorsExportViewModel _:
                    return OneSContractorsExportTemplate;
                case SAPExportViewModel _:
                    return SAPExportTemplate;
                case SAPCheckingPaidStatusViewModel _:
                    return SAPCheckingPaidStatusTemplate;
                case SAPPOMatcherViewModel _:
                    return SAPPOMatcherTemplate;
                case SAPGRMatcherViewModel _:
                    return SAPGRMatcherTemplate;
                // GP matcher items get GPPOImportTemplate. The only other GP template this switch
                // returns is the invoice export one.
                case GPPOMatcherViewModel _:
                    return GPPOImportTemplate;
                case SAPB1PurchaseOrderImportViewModel _:
                    return SAPB1PurchaseOrderImportTemplate;
                case SAPB1GrMatchingImportViewModel _:
                    return SAPB1GRMatchingImportTemplate;
                case SAPB1ApInvoiceExportViewModel _:
                    return SAPB1ApInvoiceExportTemplate;
                case SAPB1ArInvoiceExportViewModel _:
                    return SAPB1ArInvoiceExportTemplate;
                case SAPB1GoodsReceiptExportViewModel _:
                    return SAPB1GoodsReceiptExportTemplate;
                case OracleLookupViewModel _:
                    return OracleLookupTemplate;
                case MySQLImportViewModel _:
                    return MySQLImportTemplate;
                case PostgreSQLImportViewModel _:
                    return PostgreSQLImportTemplate;

                // The placeholder for creating a new form gets its own template, which matches the
                // NewSettingTemplate branch in SaveableTemplateSelector.
                case AddImportViewModel _:
                    return NewImportExportTemplate;
                case InvoiceXMLExportViewModel _:
                    return InvoiceXMLExportTemplate;
                case GOInvoiceExportViewModel _:
                    return GOInvoiceExportTemplate;
                case GOCheckingPaidViewModel _:
                    return GOCheckingPaidTemplate;
                case SLVoucherExportViewModel _:
                    return SLVoucherExportTemplate;
                case InfVInvoiceExportViewModel _:
                    return InfVInvoiceExportTemplate;
                case InfVCheckingInvoicePaidStatusViewModel _:
                    return InfVCheckingInvoicePaidStatusTemplate;
                case InfVPurchaseOrderImportViewModel _:
                    return InfVPurchaseOrderImportTemplate;
                case InfVGRMatchingViewModel _:
                    return InfVGRMatchingTemplate;

                // Unknown types get a new empty DataTemplate instead of null. A fresh instance is
                // built on every such call.
                default:
                    return new System.Windows.DataTemplate();
            }
        }
    }
}
