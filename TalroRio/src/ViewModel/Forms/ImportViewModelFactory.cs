/*
 * Builds the list of import or export view model types offered for a form and turns a user's
 * choice into a live view model. GetAvailableTypes and CreateOne both read the same array, so the
 * position of a description in the returned list is the index to pass back to CreateOne. The array
 * is fixed when the factory is built and never changes afterwards.
 */
using System;
using System.Linq;
using TalraVan.Models;
using TalraVan;

namespace TalroRio.ViewModel.Forms
{
    internal class ImportViewModelFactory
    {
        /// <summary>
        /// Order matters here: indexes into this array are shared by GetAvailableTypes and
        /// CreateOne.
        /// </summary>
        private readonly Type[] _availableTypes;

        private FormViewModel _formViewModel;

        public ImportViewModelFactory(FormViewModel form, bool import, UserInfo user)
        {
            _formViewModel = form;
            // The import list has 13 types. The export list has 28 types when the user can
            // configure integrations and 25 otherwise, including when user is null. The three
            // conditional entries become null and are then filtered out, so the indexes stay
            // contiguous.
            _availableTypes = (import
                ? new[] {
                    typeof(CsvImportViewModel),
                    typeof(GPPOMatcherViewModel),
                    typeof(QBPOImportViewModel),
                    typeof(QBEstimateImportViewModel),
                    typeof(SAPPOMatcherViewModel),
                    typeof(SAPGRMatcherViewModel),
                    typeof(SAPB1PurchaseOrderImportViewModel),
                    typeof(SAPB1GrMatchingImportViewModel),
                    typeof(OracleLookupViewModel),
                    typeof(MySQLImportViewModel),
                    typeof(PostgreSQLImportViewModel),
                    typeof(InfVPurchaseOrderImportViewModel),
                    typeof(InfVGRMatchingViewModel)
                }
                : new[]
                {
                    typeof(CsvExportViewModel),
                    typeof(GPInvoiceExportViewModel),
                    typeof(QBBillCheckingPaidStatusViewModel),
                    typeof(QBBillCheckingDuplicateViewModel),
                    typeof(QBBillExportViewModel),
                    typeof(QBInvoiceCheckingDuplicateViewModel),
                    typeof(QBInvoiceExportViewModel),
                    typeof(QBPOExportViewModel),
                    typeof(QBPOModExportViewModel),
                    typeof(QBEstimateExportViewModel),
                    typeof(QBEstimateModExportViewModel),
                    typeof(QBSalesOrderExportViewModel),
                    typeof(QBSalesOrderModExportViewModel),
                    typeof(QBTimesheetExportViewModel),
                    typeof(SAPExportViewModel),
                    typeof(SAPCheckingPaidStatusViewModel),
                    typeof(SAPB1ApInvoiceExportViewModel),
                    typeof(SAPB1ArInvoiceExportViewModel),
                    typeof(SAPB1GoodsReceiptExportViewModel),
                    typeof(InvoiceXMLExportViewModel),
                    typeof(GOInvoiceExportViewModel),
                    typeof(GOCheckingPaidViewModel),
                    typeof(SLVoucherExportViewModel),
                    typeof(InfVInvoiceExportViewModel),
                    typeof(InfVCheckingInvoicePaidStatusViewModel),
                    user?.CanConfigureIntegrations == true ? typeof(OneSPaymentOrderExportViewModel) : null,
                    user?.CanConfigureIntegrations == true ? typeof(OneSContractorsExportViewModel) : null,
                    user?.CanConfigureIntegrations == true ? typeof(OneSSaleOfServiceExportViewModel) : null,

                }).Where(m=>m !=null).ToArray();


        }

        public DescriptionAttribute[] GetAvailableTypes()
        {
            // Attribute.GetCustomAttribute returns null for a type that lacks the attribute, so
            // such a type gives a null entry at its index rather than being skipped.
            return _availableTypes.Select(t => (DescriptionAttribute)Attribute.GetCustomAttribute(t, typeof(DescriptionAttribute))).ToArray();
        }

        public BaseImportExportViewModel CreateOne(int i)
        {
            // The form is passed as the only constructor argument, so each listed type needs a
            // constructor that accepts a FormViewModel. An index outside 0 to the list length
            // minus 1 throws.
            return (BaseImportExportViewModel)Activator.CreateInstance(_availableTypes[i], _formViewModel);
        }

    }
}
