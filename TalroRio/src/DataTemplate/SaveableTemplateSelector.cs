/*
 * Picks the outer frame for a form editor. Every existing form of a supported type shares one
 * saveable template, while the placeholder for a new form gets a different one. It lists the same
 * view-model types as FormSettingTemplateSelector, which chooses the inner settings template, so
 * the two switches must change together.
 */
using TalroRio.ViewModel.Forms;
using System.Windows;
using System.Windows.Controls;

namespace TalroRio.DataTemplate
{
    using DataTemplate = System.Windows.DataTemplate;

    class SaveableTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// One template is shared by all 41 listed form types, so it cannot vary with which form is
        /// shown.
        /// </summary>
        public DataTemplate SaveableSettingTemplate { get; set; }
        public DataTemplate NewSettingTemplate { get; set; }

        /// <summary>
        /// The container argument is not read.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The stacked case labels share one return. Their order does not matter, since every
            // label gives the same result.
            switch (item)
            {
                case CsvImportViewModel _:
                case CsvExportViewModel _:
                case GPInvoiceExportViewModel _:
                case SAPExportViewModel _:
                case SAPCheckingPaidStatusViewModel _:
                case SAPPOMatcherViewModel _:
                case SAPGRMatcherViewModel _:
                case QBBillExportViewModel _:
                case QBInvoiceExportViewModel _:
                case QBInvoiceCheckingDuplicateViewModel _:
                case QBBillCheckingDuplicateViewModel _:
                case QBBillCheckingPaidStatusViewModel _:
                case QBPOExportViewModel _:
                case QBPOImportViewModel _:
                case QBEstimateImportViewModel _:
                case QBTimesheetExportViewModel _:
                case QBSalesOrderExportViewModel _:
                case QBEstimateExportViewModel _:
                case QBEstimateModExportViewModel _:
                case QBSalesOrderModExportViewModel _:
                case QBPOModExportViewModel _:
                case GPPOMatcherViewModel _:
                case SAPB1PurchaseOrderImportViewModel _:
                case SAPB1GrMatchingImportViewModel _:
                case SAPB1ApInvoiceExportViewModel _:
                case SAPB1GoodsReceiptExportViewModel _:
                case SAPB1ArInvoiceExportViewModel _:
                case OracleLookupViewModel _:
                case MySQLImportViewModel _:
                case PostgreSQLImportViewModel _:
                case InfVInvoiceExportViewModel _:
                case InfVCheckingInvoicePaidStatusViewModel _:
                case OneSPaymentOrderExportViewModel _:
                case OneSSaleOfServiceExportViewModel _:
                case OneSContractorsExportViewModel _:
                case InvoiceXMLExportViewModel _:
                case GOInvoiceExportViewModel _:
                case GOCheckingPaidViewModel _:
                case SLVoucherExportViewModel _:
                case InfVPurchaseOrderImportViewModel _:
                case InfVGRMatchingViewModel _:
                    return SaveableSettingTemplate;
                // Only AddImportViewModel is treated as not yet saveable.
                case AddImportViewModel _:
                    return NewSettingTemplate;
                // Null or unlisted items get a new empty template instead of null.
                default:
                    return new System.Windows.DataTemplate();
            }
        }
    }
}
