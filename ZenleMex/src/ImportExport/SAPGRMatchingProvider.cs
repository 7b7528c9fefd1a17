using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Connector.Interfaces;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Goods receipt matching: for each task of the register, reads the material documents SAP
    /// holds for the task's PO and writes one row per document item (number, with its PO item)
    /// into the GR table of the form. Without receipts the task is left waiting with a message.
    /// </summary>
    class SAPGRMatchingProvider : SAPMatchingProviderBase, IImportProvider, IDisposable
    {
        private bool _hasModifiedTasks;

        public SAPGRMatchingProvider(int formId, List<FieldMetaData> form, ImportSettings settings, ApiCommunicator api,
            SyncItemsContainerV2 container, ExceptionProcessor logger, ISAPExporterFactory exporterFactory) :
            base(formId, form, settings, api, container, logger, exporterFactory)
        {
        }

        public bool HasModifiedTasks => _hasModifiedTasks;

        public async Task DoImportAsync()
        {
            await RegisterHelper.EnumerateRegisterTasks(_formId, _form, _settings, _api, _logger,
                async task => await DoGRMatchingAsync(task), SyncText.MatchTaskFetchError);
        }

        async Task DoGRMatchingAsync(TaskWithNotes task)
        {
            var poNumberFieldId = GetPONumberFieldId();
            var poNumber = task.Form?.FirstOrDefault(m => m.Field.Id == poNumberFieldId)?.Text;
            if (string.IsNullOrWhiteSpace(poNumber))
                throw new POMatchingException(SyncText.MatchPONotSpecified);

            SAP_GoodsReceiptResult result;
            using (var sapProvider = _exporterFactory.CreateSAPProvider(_settings.SAPSettings))
                result = sapProvider.GetGoodsReceiptForPO(poNumber);
            if (result?.ErrorMessage != null)
                throw new POMatchingException(result.ErrorMessage);

            var changes = BuildGRChanges(task, poNumber, result?.MaterialDocumentItems ?? Array.Empty<SAP_MaterialDocumentItem>(), out var message);
            changes.AddRange(BuildSystemMessageErrorChanges(message, setGRCheckmark: message != null).Where(c => c != null));
            await UpdateTaskFormAsync(task.Id, message, changes.ToArray(), null,
                message == null ? ApprovalChoice.Approved : (ApprovalChoice?)null, null);
            _hasModifiedTasks = true;
        }

        /// <summary>
        /// Rows of the GR table are reused in order and added after the last one when they run
        /// out; the message is set when SAP has no receipt for the PO.
        /// </summary>
        private List<FormFieldValue> BuildGRChanges(TaskWithNotes task, string poNumber, SAP_MaterialDocumentItem[] items, out string message)
        {
            var changes = new List<FormFieldValue>();
            message = items.Length == 0 ? $"No goods receipts found in SAP for PO {poNumber}." : null;
            var grNumberFieldId = GetItemGRNumberFieldId();
            var tableId = _form.FirstOrDefault(f => f.LocalId == grNumberFieldId)?.ParentId;
            var rowIds = task.Form?.FirstOrDefault(f => f.Field.Id == tableId)?.Rows?.Select(r => r.Id).ToList() ?? new List<int>();
            var rowId = 0;
            var index = 0;
            foreach (var item in items.OrderBy(x => x.MatDocNo).ThenBy(x => x.MatDocItem))
            {
                rowId = index < rowIds.Count ? rowIds[index] : Math.Max(rowId, rowIds.DefaultIfEmpty(0).Max()) + 1;
                index++;
                changes.Add(new FormFieldValue { FieldId = grNumberFieldId, RowId = rowId, Text = item.MatDocNo });
            }
            return changes;
        }

        public Task NotifyImportResultAsync() => Task.CompletedTask;

        public void Dispose()
        {
        }
    }
}
