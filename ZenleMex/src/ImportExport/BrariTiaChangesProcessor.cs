/*
 * Decides which imported field changes reach a task and turns the placeholder tasks from
 * BrariTiaSearchStrategy into real ones. FilterChanges narrows the change list by the task's
 * approval step. UpdateTask either hands off to the base update or asks the search strategy to
 * create a task in place of a placeholder with a non-positive id. ExpandValues relies on row
 * order: a row whose rule has no condition value sets currentInvoiceNumber, and later ITEM rows
 * use it to fill Drug Order through BrariTiaInvoiceDrugOrderProvider, with the last fetched
 * invoice cached in invoiceDrugOrder.
 */
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Utils;
using ZenleMex.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Changes processor that keeps existing tasks and creates new ones from dummy tasks. It only
    /// lets the fields in BrariTiaFields.CheckedFields change once a task has reached an approval
    /// step.
    /// </summary>
    class BrariTiaChangesProcessor : ChangesProcessor
    {
        /// <summary>
        /// Needed only for tasks without a positive id; when it is null, UpdateTask throws for
        /// them.
        /// </summary>
        readonly BrariTiaSearchStrategy searchStrategy;

        /// <summary>
        /// In these steps only CheckedFields may change, unless the invoice date moves to another
        /// day, in which case the whole change list passes.
        /// </summary>
        static int[] NonWorkingSteps = new[] { 1, 2 };
        /// <summary>
        /// In these steps only CheckedFields may change, whatever the invoice date; a task whose
        /// step is in neither array gets all changes.
        /// </summary>
        static int[] WorkingSteps = new[] { 3, 4, 5, 6, 7, 8 };

        /// <summary>
        /// Column names resolved through FormFieldIdentity.FromName against CSV rows;
        /// DrugOrderField is the column ExpandValues overwrites.
        /// </summary>
        const string InvoiceNumberField = "Account No";
        const string DrugNDCField = "Drug NDC";
        const string DrugRxNumberField = "RX#/Diagnosis Pointer";
        const string DrugOrderField = "Drug Order";
        /// <summary>
        /// Set by rows whose rule has no condition value and read by the ITEM rows after them; null
        /// when the last such row had no Account No, which leaves ITEM rows unchanged.
        /// </summary>
        string currentInvoiceNumber;
        BrariTiaInvoiceDrugOrderProvider invoiceDrugOrderProvider;
        /// <summary>
        /// Order of the most recently requested invoice; GetDrugOrder fetches again only when the
        /// invoice number differs.
        /// </summary>
        BrariTiaInvoiceDrugOrderProvider.InvoiceDrugOrder invoiceDrugOrder;

        public BrariTiaChangesProcessor(ApiCommunicator api, ImportSettings settings, List<FieldMetaData> form, TaskNotificationProcessor notifyer, ExceptionProcessor logger, BrariTiaSearchStrategy searchStrategy)
            : base(api, settings, form, notifyer, logger)
        {
            this.searchStrategy = searchStrategy;
            // A preload failure is only logged; the provider may then exist without a cache, and
            // each lookup queries the database per invoice.
            if (settings.PreloadDrugOrder)
            {
                try
                {
                    _logger.Log($"Loading drug order...");
                    invoiceDrugOrderProvider = new BrariTiaInvoiceDrugOrderProvider();
                    invoiceDrugOrderProvider.PreloadDrugOrder();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Failed to load drug order: " + ex.Message);
                }
            }
        }

        protected override List<FormFieldValue> FilterChanges(StrategyTask task, List<FormFieldValue> changes)
        {
            // A missing task or a negative id passes every change through; id 0 is still filtered.
            if (task?.Task == null || task.Task.Id < 0)
                return changes;
            // A missing step or ApprovalStep becomes -1, which is in neither list, so all changes
            // pass.
            var step = task.Task.Form.FirstOrDefault(m => m.Field?.Id == BrariTiaFields.Step);
            if (NonWorkingSteps.Contains(step?.ApprovalStep ?? -1))
            {
                var oldInwoiceDt = task.Task.Form.FirstOrDefault(m => m.Field?.Id == BrariTiaFields.InvoiceDate);
                var newInvoiceDt = changes.FirstOrDefault(m => m.FieldId == BrariTiaFields.InvoiceDate);
                // With no new invoice date in the row, only CheckedFields pass.
                if (newInvoiceDt?.Date == null)
                {
                    return changes.Where(m => BrariTiaFields.CheckedFields.Contains(m.FieldId)).ToList();
                }
                // Dates are compared by day only, so two times on the same day count as equal and
                // the unchanged date is dropped along with non-checked fields.
                if (oldInwoiceDt?.Date != null && oldInwoiceDt.Date.Value.Date == newInvoiceDt.Date.Value.Date)
                {
                    return changes.Where(m => m.FieldId != BrariTiaFields.InvoiceDate).Where(m => BrariTiaFields.CheckedFields.Contains(m.FieldId)).ToList();
                }
                // Reaching here means the date moved to another day or the old date was missing;
                // the full change list is returned below.
                _logger.Log($"Invoice Date has been changed: from '{oldInwoiceDt?.Date}' to '{newInvoiceDt?.Date}', task {task.Task.Id}");
            }
            else if (WorkingSteps.Contains(step?.ApprovalStep ?? -1))
            {
                return changes.Where(m => BrariTiaFields.CheckedFields.Contains(m.FieldId)).ToList();
            }
            return changes;
        }

        protected override TaskWithNotes UpdateTask(StrategyTask task, List<FormFieldValue> changes, int lineCount)
        {
            // A positive id means the task exists on the server; anything else is a placeholder
            // from FindTask.
            if (task?.Task?.Id > 0)
            {
                return base.UpdateTask(task, changes, lineCount);
            }

            if (searchStrategy == null)
                throw new NotSupportedException("BrariTiaChangesProcessor supported as search startegy only.");

            // Statistics record success only when a created task came back.
            var createdTask = searchStrategy.CreateTaskInsteadOfDummy(task, changes);
            UpdateStatistics(createdTask != null, lineCount);
            return createdTask;
        }

        protected override TaskWithNotes UpdateTaskForm(int taskId, FormFieldValue[] changes, int lineCount)
        {
            // Values are logged only when there are any; the update itself is unchanged.
            if (changes?.Length > 0)
                _logger.Log($"Update task {taskId} with values: {string.Join(", ", changes.Select(m => m.ToString()))}");
            return base.UpdateTaskForm(taskId, changes, lineCount);
        }

        /// <summary>
        /// Format drug order with the following rules: 
        /// 1) Expand the number of pages to the format with leading zero.
        /// 2) Expand drug's number to the format with leading zero.
        /// </summary>
        public override void ExpandValues(ImportRule rule, List<FieldMetaData> form, CsvRowValues values)
        {
            // Such a row records its Account No for the ITEM rows that follow, or clears it when
            // the column is absent.
            if (rule?.Condition?.Value == null)
            {
                var accNmber = FormFieldIdentity.FromName(InvoiceNumberField);
                currentInvoiceNumber = values.Contains(accNmber) ? (string)values[accNmber] : null;
            }
            else if (rule?.Condition?.Value?.Trim() == "ITEM")
            {
                var ndcField = FormFieldIdentity.FromName(DrugNDCField);
                var rxNumberField = FormFieldIdentity.FromName(DrugRxNumberField);
                // Without NDC, RX number and a current invoice, the row keeps whatever Drug Order
                // it already had.
                if (values.Contains(ndcField) && values.Contains(rxNumberField) && currentInvoiceNumber != null)
                {
                    var ndc = values[ndcField];
                    var rxNumber = values[rxNumberField];
                    // A non-numeric Account No makes Convert.ToInt32 throw before GetDrugOrder
                    // runs, so that exception leaves ExpandValues.
                    var drugOrder = GetDrugOrder(Convert.ToInt32(currentInvoiceNumber), (string)ndc, (string)rxNumber);
                    // Page and number are zero-padded to two digits and joined by an underscore,
                    // e.g. page 3, number 7 gives 03_07; values of 100 or more keep all their
                    // digits.
                    if (drugOrder != null)
                        values.OverwriteValue(FormFieldIdentity.FromName(DrugOrderField), $"{drugOrder.Value.Page:D2}_{drugOrder.Value.Number:D2}");
                }
            }
        }

        /// <summary>
        /// Returns null when the drug is not in the invoice's order or the lookup throws; the
        /// exception is logged as a warning so the import continues.
        /// </summary>
        private BrariTiaInvoiceDrugOrderProvider.DrugOrder? GetDrugOrder(int invoice, string ndc, string rxNumber)
        {
            BrariTiaInvoiceDrugOrderProvider.DrugOrder drugOrder;
            try
            {
                // Created lazily when preloading was off.
                if (invoiceDrugOrderProvider == null)
                    invoiceDrugOrderProvider = new BrariTiaInvoiceDrugOrderProvider();
                // Consecutive ITEM rows of one invoice reuse the cached order; a new invoice
                // triggers a lookup, answered from the preload cache when it has that invoice.
                if (invoiceDrugOrder == null || invoiceDrugOrder.Invoice != invoice)
                    invoiceDrugOrder = invoiceDrugOrderProvider.GetInvoiceDrugOrder(invoice);
                if (invoiceDrugOrder != null && invoiceDrugOrder.DrugOrder
                    .TryGetValue(BrariTiaInvoiceDrugOrderProvider.DrugOrder.BuildKey(ndc, rxNumber), out drugOrder))
                    return drugOrder;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Cannot get drug order information: " + ex.Message);
            }
            return default(BrariTiaInvoiceDrugOrderProvider.DrugOrder?);
        }

        /// <summary>
        /// Time spent in database queries by GetInvoiceDrugOrder; cache hits and preloading are not
        /// timed, and it is null when no provider exists.
        /// </summary>
        public TimeSpan? FindDrugOrderTime => invoiceDrugOrderProvider?.StopWatch.Elapsed;
    }
}
