using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Resources;
using ZenleMex.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Base provider for SAP Match logic.
    /// </summary>
    public abstract class SAPMatchingProviderBase : ImportProvider
    {
        /// <summary>
        /// Current form id.
        /// </summary>
        protected int _formId;

        /// <summary>
        /// The cached form metadata.
        /// </summary>
        protected List<FieldMetaData> _form;

        /// <summary>
        /// Form settings.
        /// </summary>
        protected ImportSettings _settings;

        /// <summary>
        /// API communicator instance.
        /// </summary>
        protected ApiCommunicator _api;

        /// <summary>
        /// The container.
        /// </summary>
        protected SyncItemsContainerV2 _container;

        /// <summary>
        /// Exception log.
        /// </summary>
        protected ExceptionProcessor _logger;

        /// <summary>
        /// SAP exporter factory.
        /// </summary>
        protected ISAPExporterFactory _exporterFactory;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="formId">Current form id.</param>
        /// <param name="form">The cached form metadata.</param>
        /// <param name="settings">Form settings.</param>
        /// <param name="api">API communicator instance.</param>
        /// <param name="container">The container.</param>
        /// <param name="logger">Exception log.</param>
        /// <param name="exporterFactory">SAP exporter factory.</param>
        public SAPMatchingProviderBase(
            int formId,
            List<FieldMetaData> form,
            ImportSettings settings,
            ApiCommunicator api,
            SyncItemsContainerV2 container,
            ExceptionProcessor logger,
            ISAPExporterFactory exporterFactory)
        {
            // Stores the references as given; later lookups read from this cached metadata rather
            // than the live form.
            _formId = formId;
            _form = form;
            _settings = settings;
            _api = api;
            _container = container;
            _logger = logger;
            _exporterFactory = exporterFactory;
        }

        #region GetFieldId

        /// <summary>
        /// Find PO Number field id.
        /// </summary>
        /// <summary>
        /// Writes the matching result to the task: message, field changes, re-requested approvals
        /// and choice, with the SAP trace file attached when one was written.
        /// </summary>
        protected async System.Threading.Tasks.Task UpdateTaskFormAsync(int taskId, string message, FormFieldValue[] changes,
            int[][] rerequestBySteps, TalraVan.Models.LorlerexApi.ApprovalChoice? approvalChoice, string traceFileName)
        {
            string[] attachments = null;
            if (!string.IsNullOrEmpty(traceFileName) && System.IO.File.Exists(traceFileName))
                attachments = await _api.UploadAttachmentsAsync(new[] { traceFileName });
            await _api.AddCommentOrThrowAsync(new AddCommentParams
            {
                TaskId = taskId,
                Text = message,
                FormChanges = changes,
                RerequestedApprovals = rerequestBySteps,
                ApprovalChoice = approvalChoice ?? TalraVan.Models.LorlerexApi.ApprovalChoice.Waiting,
                AttachmentIds = attachments,
            });
        }

        protected int GetPONumberFieldId()
        {
            // Aborts the job when the form has no field with this code.
            return GetFieldByCode("PO Number");
        }

        /// <summary>
        /// Find Item Number field id.
        /// </summary>
        protected int GetItemNumberFieldId()
        {
            return GetFieldByCode("Item No");
        }

        /// <summary>
        /// Find Item GR Number field id.
        /// </summary>
        protected int GetItemGRNumberFieldId()
        {
            return GetFieldByCode("Item GR No");
        }

        /// <summary>
        /// Find GR Quantity field id.
        /// </summary>
        protected int GetItemGRQuantityFieldId()
        {
            return GetFieldByCode("ItemGRQty");
        }

        /// <summary>
        /// Find GR Amount field id.
        /// </summary>
        protected int GetItemGRAmountFieldId()
        {
            return GetFieldByCode("ItemGRAmount");
        }

        /// <summary>
        /// Find "System Message" field id.
        /// </summary>
        /// <returns>The field id.</returns>
        protected int? FindSystemMessageFieldId()
        {
            // Uses the non-throwing lookup, so the caller must handle a null id.
            return FindFieldByCode("System Message");
        }


        /// <summary>
        /// Get Invoice Total field id.
        /// </summary>
        /// <returns>The field id.</returns>
        protected int? GetInvoiceTotalFieldId() => GetFieldByCode("Invoice Total");

        /// <summary>
        /// Get Invoice Tax field id.
        /// </summary>
        /// <returns>The field id.</returns>
        protected int? GetInvoiceTaxFieldId() => GetFieldByCode("Tax");

        /// <summary>
        /// Get Invoice Freight field id.
        /// </summary>
        /// <returns>The field id.</returns>
        protected int? GetInvoiceFreightFieldId() => GetFieldByCode("Freight");

        /// <summary>
        /// Get Item Total field id.
        /// </summary>
        /// <returns>The field id.</returns>
        protected int? GetItemTotalFieldId() => GetFieldByCode("Item Total");

        private int? FindFieldByCode(string code)
        {
            // Codes are compared with exact, case-sensitive string equality. If several fields
            // share a code, the first one in the cached metadata wins.
            var field = _form.FirstOrDefault(x => x.Code == code);
            // Returns the form-local id, or null when no field has this code.
            return field?.LocalId;
        }

        private int GetFieldByCode(string code)
        {
            var result = FindFieldByCode(code);

            // Missing required codes stop the whole job with a JobAbortException whose text names
            // the code. Callers of the Get* methods therefore never receive a missing id, while
            // FindFieldByCode returns null instead.
            return result ?? throw new JobAbortException(string.Format(SyncText.MatchFieldCodeNotFound, code), (Exception)null);
        }

        #endregion GetFieldId

        #region PrepareChanges

        /// <summary>
        /// Prepare form to show error.
        /// GR messages are shown in the "System Message" field too, which is shown to the user in all cases.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="setGRCheckmark">Write grError flag.</param>
        /// <param name="setServiceCheckmark">Set ServiceCheckmark value</param>
        /// <returns>The combined changes.</returns>
        protected FormFieldValue[] BuildSystemMessageErrorChanges(string message, bool? setGRCheckmark = null, bool? setServiceCheckmark = null)
        {
            // Optional lookup: a form without a "System Message" field yields no message change
            // instead of aborting the job.
            var systemMessageFieldId = FindSystemMessageFieldId();
            // The flag field is looked up only when the caller passed a value, so null means
            // "leave the checkmark untouched" and produces no change, while false writes an
            // explicit unchecked state.
            var grErrorsFieldId = setGRCheckmark != null ? FindFieldByCode("GRErrorCheckMark") : null;
            // Same rule as the GR flag: a null argument skips the ServiceCheckMark change
            // entirely.
            var serviceErrorsFieldId = setServiceCheckmark != null ? FindFieldByCode("ServiceCheckMark") : null;

            // Builds up to three changes and drops the null entries, so the result has 0 to 3
            // items and is empty when none of the fields exist on the form. Example: GR flag
            // requested and present, System Message missing, service flag not requested gives one
            // change.
            var allChanges = new[]
            {
                systemMessageFieldId != null
                    ? new FormFieldValue() { FieldId = systemMessageFieldId.Value, Text = message ?? string.Empty }
                    : null,
                grErrorsFieldId != null
                    ? new FormFieldValue() { FieldId = grErrorsFieldId.Value, CheckMark = (setGRCheckmark == true).ToCheckmark() }
                    : null,
                serviceErrorsFieldId != null
                    ? new FormFieldValue() { FieldId = serviceErrorsFieldId.Value, CheckMark = (setServiceCheckmark == true).ToCheckmark() }
                    : null,
            }.Where(x => x != null).ToArray();

            return allChanges;
        }

        #endregion PrepareChanges
    }
}
