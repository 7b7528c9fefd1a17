/*
 * Creates a vendor invoice in an external accounting data source from an exported task, and writes
 * the returned invoice number back into the task's "Document Number" field. ExportTaskAsync loads
 * the data source, builds CreateVendorInvoiceParams with BuildPaymentOrder, and calls
 * CreateVendorInvoice through a connector proxy. It updates the source's online status from the
 * outcome and logs the serialized request on every failure. The number is kept in an instance
 * field that ProcessTaskAfterSuccessExportAsync reads afterwards, so that call depends on a prior
 * successful export on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Connector;
using Connector.Client;
using Connector.Interfaces;
using Newtonsoft.Json;
using TalraVan;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
    public class OneSPaymentOrderExportProvider : ExportProvider
    {
        private OneSDataSource _dataSource;

        private readonly SyncItemsContainerManager _containerManager;

        private int? _documentNumberFormFieldId;

        /// <summary>
        /// Holds the invoice number from the last successful CreateVendorInvoice call; nothing in
        /// this class clears it.
        /// </summary>
        private string _exportDocumentNumber;

        public OneSPaymentOrderExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api,
            SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime)
            : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            _containerManager = containerManager;
            // As in the contractor export, approval after export follows whether a step field
            // value is set.
            Settings.ApproveAfterExport = Settings.StepFieldValue.HasValue;
        }

        protected override async Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            _dataSource = await OneSHelper.GetDataSourceWithCheckAsync(_containerManager, Settings);

            var parentDic = FormHelper.GetTableDic(Form);
            var formValues = FormHelper.GetFormValueCodes(parentDic, Form, task);
            // Null when the form has no "Document Number" field, which turns off the write-back.
            _documentNumberFormFieldId = Form.FirstOrDefault(m => m.Code == "Document Number")?.LocalId;
            var newInvoice = BuildPaymentOrder(formValues, task.Id);

            try
            {
                using (var proxy =
                    ConnectorFactory.CreateProxy<IOneSProviderAsync>(OneSHelper.GetOneSPlatform()))
                {
                    var dataFile = _dataSource.CreateOneSDataFile();
                    var createInvoiceResult = proxy.Connector.CreateVendorInvoice(dataFile, newInvoice);

                    if (createInvoiceResult.Error == OneSError.Success)
                    {
                        _exportDocumentNumber = createInvoiceResult.InvoiceNumber;
                        if (!string.IsNullOrEmpty(_exportDocumentNumber))
                            SuccessExportMessage = string.Format(
                                SyncText.OneSPaymentOrderExportSuccess, _exportDocumentNumber);

                        // Status is written only when the stored flag disagrees with the outcome:
                        // online after success, offline after an error result or a connector
                        // exception.
                        if (!_dataSource.ConnectionOnline)
                            await OneSHelper.UpdateDataSourceStatusAsync(_containerManager, _dataSource.Id, true);
                    }
                    else
                    {
                        if (_dataSource.ConnectionOnline)
                            await OneSHelper.UpdateDataSourceStatusAsync(_containerManager, _dataSource.Id, false);
                        // The log entry carries the error code, the message, the serialized
                        // request and any exception text, with "(not set)" when the result has
                        // none.
                        await Logger.LogErrorAsync($"1C CreateVendorInvoice error: {createInvoiceResult.Error}, {createInvoiceResult.ErrorMessage}\r\n{JsonConvert.SerializeObject(newInvoice)}\r\nException: {createInvoiceResult.Exception ?? "(not set)"}");
                        // Not a ConnectorException, so it passes the catch below unwrapped.
                        throw new Exception(OneSHelper.BuildOneSExportErrorMessage(createInvoiceResult));
                    }
                }
            }
            catch (ConnectorException ex)
            {
                if (_dataSource.ConnectionOnline)
                    await OneSHelper.UpdateDataSourceStatusAsync(_containerManager, _dataSource.Id, false);
                await Logger.LogErrorAsync($"1C CreateVendorInvoice exception:\r\n{JsonConvert.SerializeObject(newInvoice)}\r\nConnectorException: {ex.Code}, {ex.ExceptionDetails}\r\n{ex}");
                // Connector failures surface as a fixed resource message, with the original
                // exception kept as the inner exception.
                throw new Exception(SyncText.OneSPaymentOrderExportError, ex);
            }

            return true;
        }

        protected override Task<bool> ProcessTaskAfterSuccessExportAsync(int taskId)
        {
            var changes = new List<FormFieldValue>();
            // No target field gives an empty change list, which is passed on as null.
            changes.AddRange(BuildDocumentNumberChanges(_exportDocumentNumber) ?? new FormFieldValue[0]);
            var newValues = changes.Where(m => m != null).ToArray();
            return ProcessTaskAfterSuccessExportAsync(taskId, Settings.CloseAfterExport,
                Settings.ApproveAfterExport, SuccessExportMessage, newValues.Any() ? newValues : null);
        }

        protected override Task<bool> ProcessTaskAfterFailureExportAsync(TaskWithNotes task, string message, int? rejectOnStep = null)
        {
            return ProcessTaskAfterFailureExportAsync(task.Id, message, null, rejectOnStep);
        }

        private FormFieldValue[] BuildDocumentNumberChanges(string documentNumber)
        {
            return _documentNumberFormFieldId.HasValue
                ? new[]
                {
                    new FormFieldValue
                    {
                        FieldId = _documentNumberFormFieldId.Value,
                        Text = documentNumber ?? string.Empty,
                    },
                }
                : null;
        }

        private CreateVendorInvoiceParams BuildPaymentOrder(Dictionary<string, FormValue> values, int taskId)
        {
            CreateVendorInvoiceParams invoice = new CreateVendorInvoiceParams();
            var currentDate = DateTime.Now;
            var invoiceDate = values.DateFormValueByCodeAsDate("Invoice Date");
            // The posting date never lies before today: with today the 10th, an invoice date of
            // the 12th is kept as is, while the 8th or a missing date gives the current date and
            // time.
            invoice.PostingDate = invoiceDate.HasValue && invoiceDate.Value.Date >= currentDate.Date
                ? invoiceDate.Value
                : currentDate;

            // Total and Tax are read as nullable decimals, and the tax code string is converted by
            // OneSHelper.BuildOneSTaxCode.
            invoice.Total = values.NullableDecimalFormValueByCode("Invoice Total");
            invoice.TaxCode = OneSHelper.BuildOneSTaxCode(values.StringFormValueByCode("Tax Code"));
            invoice.Tax = values.NullableDecimalFormValueByCode("Tax");
            invoice.Description = values.StringFormValueByCode("Invoice Description");
            // The contractor id and name both come from the "Contractor" catalog value, read under
            // the keys Id and Name.
            invoice.ContractorId = values.CatalogFormValueByCode("Contractor", "Id");
            invoice.ContractorName = values.CatalogFormValueByCode("Contractor", "Name");
            invoice.OperationType = values.StringFormValueByCode("OperationType");

            return invoice;
        }
    }
}
