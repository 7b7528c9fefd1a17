/*
 * Turns one task into a QuickBooks bill or vendor credit request and hands it to the desktop
 * client's callback. ExportTaskAsync fills the request from the sync settings and resolves the
 * company file name. CreateBill then builds the bill from the field mappings, and the vendor check
 * and export type follow. The pending-task list in Container is shared with the code that handles
 * results: a task goes on it before the callback is called and comes off again if the call throws.
 * ExportTaskAsync returns false on every path that returns; a failure while building the bill, or
 * an unexpected callback error, is thrown instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Sync;
using TalraVan.Utils;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Exports a task as a QuickBooks bill (or vendor credit when its total is negative) through
    /// the desktop client's callback; the result arrives later through QuickBooksExportResult.
    /// With isCheckingDuplicateOnly the client only looks for the same bill in QuickBooks.
    /// </summary>
    public class QBBillExportProvider : QBExportProvider
    {
        /// <summary>
        /// Chooses between a real export and a duplicate-only lookup for both the bill and the
        /// vendor credit kinds.
        /// </summary>
        private readonly bool _isCheckingDuplicateOnly;

        public QBBillExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings,
            ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime,
            IQBExporterFactory exporterFactory, bool isCheckingDuplicateOnly)
            : base(formId, form, settings, api, containerManager, logger, isRealTime, exporterFactory)
        {
            _isCheckingDuplicateOnly = isCheckingDuplicateOnly;
        }

        protected override async Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTask, task.Id);

            // CreateBill reads this dictionary as field id → the table field that encloses it.
            var tableDic = FormHelper.GetTableDic(Form);
            var formValues = FormHelper.GetFormValueCodes(tableDic, Form, task);
            var exportRequest = new QBExportRequest
            {
                ResultTxnIDFieldId = Settings.ResultTxnIDFieldId,
                ResultRefNumberFieldId = Settings.ResultRefNumberFieldId,
                TaskId = task.Id,
                FormId = FormId,
                FormName = Settings.Name,
                SyncId = Settings.Id,
                CloseAfterExport = Settings.CloseAfterExport,
                ApproveAfterExport = Settings.ApproveAfterExport,
                StepFieldValue = Settings.StepFieldValue,
                ErrorApprovalPerson = Settings.ErrorApprovalPerson,
                ReturnStepOnError = Settings.ReturnStepOnError,
                SkipOtherStepsRerequest = Settings.SkipOtherStepsRerequest
            };

            // With a data source configured, both the file and company name come from it;
            // otherwise only the file name is taken from the form values.
            if (Settings.QBDataSourceId != null)
            {
                QBHelper.GetCompanyFileNameForFormWithDataSource(Form, task, Settings.QBDataSourceId,
                    Settings.QBDataSourceFieldId, Container, out string fileName, out string companyName);
                exportRequest.FileName = fileName;
                exportRequest.CompanyName = companyName;
            }
            else
                exportRequest.FileName = QBHelper.GetCompanyFileNameFromForm(formValues, Settings);

            // A null mapping gives an empty bill, which then fails the vendor check below.
            var bill = CreateBill(Form, task, tableDic, Settings.QBMapping ?? Array.Empty<ExternalSourceMapping>());
            // The memo is built only when no mapping filled it; an unset memo type defaults to 1.
            if (string.IsNullOrEmpty(bill.Memo))
                bill.Memo = await GetMemo((QBBuildMemoType)(Settings.QBBuildMemoType ?? 1), tableDic, Form, task);
            // Either the vendor id or the vendor name is enough; with neither, nothing is queued
            // and the task fails with details.
            if (string.IsNullOrEmpty(bill.VendorId) && string.IsNullOrEmpty(bill.VendorName))
                throw new DetailsException(SyncText.QBCannotCreateInvoice, "Vendor is required.");

            var isCredit = bill.IsCreditMemo();
            // For example, a credit in duplicate-only mode gives VendorCreditDuplicate, and a
            // normal bill in export mode gives Bill.
            exportRequest.ExportType = isCredit
                ? (_isCheckingDuplicateOnly ? QBExportType.VendorCreditDuplicate : QBExportType.VendorCredit)
                : (_isCheckingDuplicateOnly ? QBExportType.BillDuplicate : QBExportType.Bill);
            exportRequest.Bill = bill;
            exportRequest.IsCheckDuplicate = true;
            // With IsUniqueCheck the since date is null; otherwise it is the current time minus
            // CheckDuplicateInterval, so with a seven-day interval the check covers the last seven
            // days.
            exportRequest.CheckDuplicateSinceModifiedDate = Settings.IsUniqueCheck ? (DateTime?)null : DateTime.Now.Add(-CheckDuplicateInterval);

            // A null callback means no desktop client is connected; the task is skipped and false
            // is returned.
            var exporterCallback = _exporterFactory.GetServiceClientCallback();
            // A task is queued once while an earlier export is still waiting for its result.
            if (exporterCallback != null && Container.PendingTasks.AddIfNotPending(FormId, task.Id))
            {
                try
                {
                    exporterCallback.DoQuickBooksExport(exportRequest);
                }
                catch (Exception ex)
                {
                    // The pending mark is removed on any failure, so the task can be queued again
                    // on a later run.
                    Container.PendingTasks.Remove(FormId, task.Id);
                    // An aborted channel drops the cached callback, so the next call gets a new
                    // one, and ends this task without an error; other exceptions are rethrown.
                    if (ex is CommunicationObjectAbortedException)
                    {
                        _exporterFactory.ClearServiceClientCallback();
                        return false;
                    }
                    throw;
                }
                Logger.Log($"Task {task.Id} queued for bill export to QuickBooks.");
            }

            // The export result comes later through the callback.
            return false;
        }

        /// <summary>
        /// Header mappings have an empty Table; "Expense" mappings make one expense line and
        /// "Item" mappings one item line per row of the tables they sit in (or one line from
        /// fields outside tables). Empty lines are dropped.
        /// </summary>
        protected QBBillAdd CreateBill(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task,
            Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            // One timestamp is shared by every constant template, so the header and all lines
            // render the same date.
            var date = DateTime.Now;
            // Values of fields outside tables, used by the header mappings and by the single-line
            // case.
            var values = FormHelper.GetFormValues(parentDic, task);
            var bill = new QBBillAdd();

            // FieldId 0 with a ConstantValue yields a synthetic Title value rendered from the
            // template for this row. Otherwise the value is looked up in the given set, and a
            // missing field gives null, which the Fill methods skip.
            FormValue Value(ExternalSourceMapping map, Dictionary<int, FormValue> from, int? rowId) =>
                map.FieldId == 0 && map.ConstantValue != null
                    ? new FormValue { Field = new FormField { Type = FormFieldType.Title }, Text = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, date, rowId) }
                    : from.ContainsKey(map.FieldId) ? from[map.FieldId] : null;
            // Constants and field ids missing from the form default to Title, so RefId gives null
            // and RefName gives the value's text.
            FieldTypeId TypeOf(ExternalSourceMapping map) =>
                form.FirstOrDefault(f => f.LocalId == map.FieldId)?.FieldType ?? FieldTypeId.Title;

            // An empty Table marks header mappings (the same "" as
            // ConfigHelper.MainTemplateTitle); each one sets one bill field.
            foreach (var map in mapping.Where(m => m.Table == ""))
                FillBillField(bill, map.TableField, TypeOf(map), Value(map, values, null));

            // Expense lines are built before item lines; a group with no mappings adds no lines.
            foreach (var group in new[] { "Expense", QBFields.ItemTableName })
            {
                var maps = mapping.Where(m => m.Table == group).ToArray();
                if (!maps.Any())
                    continue;
                // Table ids that enclose the mapped fields; for example, fields 11 and 12 in table
                // 10 plus field 5 outside any table give {10}, and field 5 does not add a table.
                var tables = maps.Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : null)
                    .Where(id => id.HasValue).ToHashSet();
                var rows = new List<(Dictionary<int, FormValue> values, int? rowId)>();
                // Each row of each such table adds one candidate line, with its row id passed on
                // for constant templates.
                foreach (var table in form.Where(f => f.IsTable && tables.Contains(f.LocalId)))
                    foreach (var row in task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId)?.Rows ?? Enumerable.Empty<TableRow>())
                        rows.Add((FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id), row.Id));
                // Only when no mapped field sits in a table is a single line built from the values
                // outside tables.
                if (!tables.Any())
                    rows.Add((values, null));

                foreach (var (rowValues, rowId) in rows)
                {
                    if (group == "Expense")
                    {
                        var line = new QBBillExpenseLine();
                        foreach (var map in maps)
                            FillExpenseField(line, map.TableField, TypeOf(map), Value(map, rowValues, rowId));
                        // A line that no mapping filled is dropped rather than sent to QuickBooks
                        // empty.
                        if (!line.IsEmpty())
                            bill.Expenses.Add(line);
                    }
                    else
                    {
                        var line = new QBBillItemLine();
                        foreach (var map in maps)
                            FillItemField(line, map.TableField, TypeOf(map), Value(map, rowValues, rowId));
                        if (!line.IsEmpty())
                            bill.Items.Add(line);
                    }
                }
            }
            return bill;
        }

        /// <summary>
        /// Only catalog fields carry an id: column 0 or the "Id" column, with the company suffix
        /// stripped; other field types give null.
        /// </summary>
        private static string RefId(FieldTypeId type, FormValue value) =>
            type == FieldTypeId.Catalog ? QBCatalogKey.StripCompanySuffix(value.GetCatalogColumnValue(0, "Id")) : null;

        /// <summary>
        /// Catalog fields give column 1 or the "Full name"/"Name" column; any other field type
        /// gives its text.
        /// </summary>
        private static string RefName(FieldTypeId type, FormValue value) =>
            type == FieldTypeId.Catalog ? value.GetCatalogColumnValue(1, "Full name", "Name") : value.GetText();

        private static void FillBillField(QBBillAdd bill, string name, FieldTypeId type, FormValue value)
        {
            // A null value leaves the bill field unset; unknown names fall through the switch
            // unchanged, and a later mapping with the same name overwrites an earlier one.
            if (value == null)
                return;
            switch (name)
            {
                // A text vendor field sets only the name, leaving the id null; the vendor check
                // accepts either.
                case "VendorRef": bill.VendorId = RefId(type, value); bill.VendorName = RefName(type, value); break;
                case "APAccountRef": bill.APAccountId = RefId(type, value); bill.APAccountName = RefName(type, value); break;
                case QBFields.TransactionDateName: bill.Date = value.GetObject().ConvertToDate(); break;
                case "DueDate": bill.DueDate = value.GetObject().ConvertToDate(); break;
                case "RefNumber": bill.RefNumber = value.GetText(); break;
                case "TermsRef": bill.Terms = FormHelper.GetCatalogColumnOrTextValue(type, value, 0, "Full name", "Name"); break;
                case "Memo": bill.Memo = value.GetText(); break;
                case "IsTaxIncluded": bill.IsTaxIncluded = FormHelper.ConvertToBoolean(value.GetObject()); break;
                case "SalesTaxCodeRef": bill.SalesTaxCode = RefName(type, value); break;
                case "PoReference": bill.POTransactionReference = value.GetText(); break;
                case "TotalAmount": bill.TotalAmount = value.GetObject().ConvertToDecimal(); break;
                case "TxnID": bill.TxnID = value.GetText(); break;
            }
        }

        /// <summary>
        /// Same rules as FillBillField, applied to one expense line; the "Memo" mapping fills the
        /// line's description.
        /// </summary>
        private static void FillExpenseField(QBBillExpenseLine line, string name, FieldTypeId type, FormValue value)
        {
            if (value == null)
                return;
            switch (name)
            {
                case "AccountRef": line.AccountId = RefId(type, value); line.AccountName = RefName(type, value); break;
                case "Amount": line.Amount = value.GetObject().ConvertToDecimal(); break;
                case "Memo": line.Description = value.GetText(); break;
                case "CustomerRef": line.CustomerId = RefId(type, value); line.CustomerFullName = RefName(type, value); break;
                case "ClassRef": line.ClassId = RefId(type, value); line.ClassFullName = RefName(type, value); break;
                case "SalesTaxCodeRef": line.SalesTaxCode = RefName(type, value); break;
                case "BillableStatus": line.Billable = FormHelper.ConvertToBoolean(value.GetObject()); break;
                case "SalesRepRef": line.SalesRep = RefName(type, value); break;
            }
        }

        /// <summary>
        /// Same rules applied to one item line; Cost and Amount are filled independently and are
        /// not derived from each other.
        /// </summary>
        private static void FillItemField(QBBillItemLine line, string name, FieldTypeId type, FormValue value)
        {
            if (value == null)
                return;
            switch (name)
            {
                case "ItemRef": line.ItemId = RefId(type, value); line.ItemFullName = RefName(type, value); break;
                case "InventorySiteRef": line.InventorySiteFullName = RefName(type, value); break;
                case "InventorySiteLocationRef": line.InventorySiteLocationFullName = RefName(type, value); break;
                case "SerialNumber": line.SerialNumber = value.GetText(); break;
                case "Desc": line.Description = value.GetText(); break;
                case "Quantity": line.Quantity = value.GetObject().ConvertToDecimal(); break;
                case "UnitOfMeasure": line.UnitOfMeasure = RefName(type, value); break;
                case "Cost": line.Cost = value.GetObject().ConvertToDecimal(); break;
                case "Amount": line.Amount = value.GetObject().ConvertToDecimal(); break;
                case "CustomerRef": line.CustomerId = RefId(type, value); line.CustomerFullName = RefName(type, value); break;
                case "ClassRef": line.ClassId = RefId(type, value); line.ClassFullName = RefName(type, value); break;
                case "SalesTaxCodeRef": line.SalesTaxCode = RefName(type, value); break;
                case "BillableStatus": line.Billable = FormHelper.ConvertToBoolean(value.GetObject()); break;
                case "SalesRepRef": line.SalesRep = RefName(type, value); break;
                case "LinkToTxn": line.LinkToTxn = value.GetText(); break;
            }
        }
    }
}
