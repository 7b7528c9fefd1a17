/*
 * Turns a task's form values into QuickBooks timesheet records and queues them on a service client
 * as one export request. ExportTaskAsync fills the request from the sync settings, picks the
 * company file, and builds a field mapping if none is saved. It then calls CreateTimesheets, which
 * takes the single-activity path for format 1 and the weekly path otherwise. The single-activity
 * path yields one timesheet from header fields or one per row of a single mapped table; the weekly
 * path yields one per table row, with durations spread over a seven-day span. The pending-task
 * registry on the container keeps the same task from being sent twice while one export is
 * outstanding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
    public class QBTimesheetExportProvider : QBExportProvider
    {
        public QBTimesheetExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form,
            ExportSettings settings, ApiCommunicator api, SyncItemsContainerManager containerManager,
            IWorkerLogger logger, bool isRealTime, IQBExporterFactory exporterFactory, bool isCheckingDuplicateOnly = false)
            : base(formId, form, settings, api, containerManager, logger, isRealTime, exporterFactory)
        {
        }

        /// <summary>
        /// Every path that returns gives false, including after a successful queue; failures other
        /// than an aborted channel propagate after the pending mark is removed.
        /// </summary>
        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTask, task.Id);
            // The dictionary is keyed by field id, and its value is the enclosing table's
            // metadata; later code reads that value's LocalId as the table id.
            var parentDic = FormHelper.GetTableDic(Form);
            var request = new QBExportRequest
            {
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

            // With a data source configured, both the company file name and the company name come
            // from the data source field. Otherwise only the file name is resolved, from the
            // form's value codes.
            if (Settings.QBDataSourceId != null)
            {
                string fileName, secondPart;
                QBHelper.GetCompanyFileNameForFormWithDataSource(Form, task, Settings.QBDataSourceId,
                    Settings.QBDataSourceFieldId, Container, out fileName, out secondPart);
                request.FileName = fileName;
                request.CompanyName = secondPart;
            }
            else
            {
                request.FileName = QBHelper.GetCompanyFileNameFromForm(
                    FormHelper.GetFormValueCodes(parentDic, Form, task), Settings);
                // The log entry is written only when the resolved file differs from the settings
                // database.
                if (request.FileName != Settings.Database)
                    Logger.Log($"Export task #{request.TaskId} using '{request.FileName}' company file.");
            }

            // With no saved mapping, one is built from the form fields with the timesheet fields of
            // the format and stored on the settings, so later tasks reuse it.
            if (Settings.QBMapping == null) Settings.QBMapping = BaseSettings.BuildMappingForFormFields(Form,
                Settings.TimesheetFormat == 1 ? QBFields.Timesheet_SingleActivity_Fields : QBFields.Timesheet_Weekly_Fields);
            request.ExportType = QBExportType.QBExportTimesheet;
            request.Timesheets = CreateTimesheets(Form, task, parentDic, Settings.QBMapping, Settings.TimesheetFormat);

            var serviceClient = _exporterFactory.GetServiceClientCallback();
            // The && short-circuits, so with no service client nothing is marked pending and
            // nothing is sent. A task already pending is skipped silently.
            if (serviceClient != null && Container.PendingTasks.AddIfNotPending(FormId, task.Id))
            {
                try
                {
                    serviceClient.DoQuickBooksExport(request);
                }
                catch (System.ServiceModel.CommunicationObjectAbortedException)
                {
                    Container.PendingTasks.Remove(FormId, task.Id);
                    _exporterFactory.ClearServiceClientCallback();
                    return Task.FromResult(false);
                }
                catch (Exception)
                {
                    Container.PendingTasks.Remove(FormId, task.Id);
                    throw;
                }
                Logger.Log($"Task {task.Id} queued for timesheet export to QuickBooks.");
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Format 1 means single activity; any other value, including null, takes the weekly path.
        /// </summary>
        protected QBTimesheetAdd[] CreateTimesheets(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task,
            Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping, int? format)
        {
            return format == 1
                ? CreateTimesheetsFromPlainFormat(form, task, parentDic, mapping)
                : CreateTimesheetsFromWeeklyFormat(form, task, parentDic, mapping);
        }

        private QBTimesheetAdd[] CreateTimesheetsFromPlainFormat(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task,
            Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            // Collects the distinct table ids of mapped fields that live inside a table; header
            // fields and unknown field ids drop out. For example, mappings to fields 5 and 6 in
            // table 3 plus header field 7 give [3].
            var tables = mapping.Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : null)
                .Where(m => m.HasValue).Distinct().ToArray();
            // With no table fields a single timesheet comes from the header, one table gives a
            // timesheet per row, and two or more tables are rejected.
            if (tables.Length == 0) return new[] { CreateSingleTimeSheetFromTask(form, task, parentDic, mapping) };
            if (tables.Length == 1) return CreateTimesheetsFromArray(form, task, parentDic, mapping, tables[0].Value);
            throw new InvalidOperationException("Timesheet entries should be from a single table.");
        }

        private QBTimesheetAdd CreateSingleTimeSheetFromTask(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task,
            Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            // The time is taken once so every token template in this timesheet resolves against
            // the same moment.
            var dt = DateTime.Now;
            var values = FormHelper.GetFormValues(parentDic, task);
            // A TxnDate mapping with an empty Table must exist or GetDateValue throws; a mapping
            // whose value is absent fails on the next line instead.
            var startDate = GetDateValue(form, mapping, "TxnDate", values);
            if (!startDate.HasValue) throw new InvalidOperationException("Date of activity is empty.");
            // A single activity covers one day, so the start date and end date are the same.
            var timesheet = new QBTimesheetAdd { StartDate = startDate.Value, EndDate = startDate.Value };
            // Table-bound mappings are skipped here, and Duration and TxnDate are handled
            // separately.
            foreach (var map in mapping.Where(m => string.IsNullOrWhiteSpace(m.Table) && m.TableField != "Duration" && m.TableField != "TxnDate"))
            {
                FillTimesheetFromHeaderField(form, task, dt, values, timesheet, map);
            }
            var duration = GetDurationValue(form, mapping, "Duration", values);
            if (!duration.HasValue) throw new InvalidOperationException("Duration is empty.");
            timesheet.DateDurations = new[] { new DateDuration { Date = startDate, Duration = duration } };
            return timesheet;
        }

        private QBTimesheetAdd[] CreateTimesheetsFromArray(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task,
            Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping, int tableId)
        {
            var headerValues = FormHelper.GetFormValues(parentDic, task);
            // The table's own entry in the header values carries its rows; a missing entry or null
            // Rows stops the whole export.
            if (!headerValues.TryGetValue(tableId, out var arrayValue) || arrayValue?.Rows == null)
                throw new InvalidOperationException("Time entry table is not found or empty.");
            var result = new List<QBTimesheetAdd>();
            foreach (var tableRow in arrayValue.Rows)
            {
                var rowValues = FormHelper.GetFormValues(parentDic, task, tableId, tableRow.Id);
                // Each row sees both header and row values, so header fields repeat on every row's
                // timesheet.
                result.Add(CreateTimeSheetFromRow(form, headerValues, rowValues, mapping));
            }
            return result.ToArray();
        }

        private QBTimesheetAdd CreateTimeSheetFromRow(IReadOnlyCollection<FieldMetaData> form,
            Dictionary<int, FormValue> headerValues, Dictionary<int, FormValue> rowValues, ExternalSourceMapping[] mapping)
        {
            // The date may come from the header or from the row, with the header value winning
            // when both hold the field id.
            var startDate = GetDateValue(form, mapping, "TxnDate", headerValues, rowValues);
            if (!startDate.HasValue) throw new InvalidOperationException("Date of activity is empty.");
            var timesheet = new QBTimesheetAdd {StartDate = startDate.Value, EndDate = startDate.Value};
            // Unlike the header-only path, mappings are not filtered by Table here, and constant
            // values are used literally with no token substitution.
            foreach (var map in mapping.Where(m => m.TableField != "Duration" && m.TableField != "TxnDate"))
            {
                // A field id of 0 marks a constant mapping; any other id must exist on the form or
                // GetFieldMetaData throws.
                var field = map.FieldId == 0 ? null : GetFieldMetaData(form, map.FieldId);
                var value = GetFieldValue(map.FieldId, headerValues, rowValues);
                if (value != null) FillTimesheetField(timesheet, map.TableField, field?.FieldType ?? FieldTypeId.Text, value);
                else if (map.FieldId == 0 && map.ConstantValue != null) FillTimesheetField(timesheet, map.TableField,
                    FieldTypeId.Text, new FormValue {Field = new FormField {Type = FormFieldType.Text}, Text = map.ConstantValue});
            }

            // Only the row values are searched for the duration, so a duration field mapped to the
            // header yields null and throws.
            var duration = GetDurationValue(form, mapping, "Duration", rowValues);
            if (!duration.HasValue) throw new InvalidOperationException("Duration is empty.");
            timesheet.DateDurations = new[] {new DateDuration {Date = startDate, Duration = duration}};
            return timesheet;
        }

        /// <summary>
        /// A mapped field fills the timesheet only when it is on the form and has a value.
        /// Otherwise a constant mapping (field id 0) is expanded as a token template against the
        /// task and the given time, and anything else is left unset.
        /// </summary>
        private void FillTimesheetFromHeaderField(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task, DateTime dt,
            Dictionary<int, FormValue> values, QBTimesheetAdd timesheet, ExternalSourceMapping map)
        {
            var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
            if (field != null && values.ContainsKey(map.FieldId))
                FillTimesheetField(timesheet, map.TableField, field.FieldType, values[map.FieldId]);
            else if (map.FieldId == 0 && map.ConstantValue != null)
            {
                var constantValue = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, dt);
                FillTimesheetField(timesheet, map.TableField, FieldTypeId.Text, 
                    new FormValue {Field = new FormField {Type = FormFieldType.Text}, Text = constantValue});
            }
        }

        private QBTimesheetAdd[] CreateTimesheetsFromWeeklyFormat(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task,
            Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            // Only mappings whose Table is "Durations" decide the source table, and exactly one
            // distinct table must result.
            var tables = mapping.Where(m => m.Table == "Durations").Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : null)
                .Where(m => m.HasValue).Distinct().ToArray();
            if (tables.Length != 1) throw new InvalidOperationException("Weekly timesheet can be assembled from only one table.");
            var dt = DateTime.Now;
            var values = FormHelper.GetFormValues(parentDic, task);
            var tableId = tables.First().Value;

            // The rows are looked up directly in the task's form by table field id rather than
            // through the header values.
            var arrayValue = task.Form.FirstOrDefault(f => f.Field?.Id == tableId);
            if (arrayValue?.Rows == null) throw new InvalidOperationException("Time entry table is not found or empty.");
            var startDate = GetDateValue(form, mapping, "TxnDate", values);
            if (!startDate.HasValue) throw new InvalidOperationException("Start date is empty.");
            Logger.Log(string.Format("Week starts from {0}, {1:d}.", startDate.Value.DayOfWeek, startDate.Value));
            // The span covers seven days: a start on day 1 ends on day 7.
            var endDate = startDate.Value.AddDays(6);
            var result = new List<QBTimesheetAdd>();
            foreach (var tableRow in arrayValue.Rows)
            {
                // Each row becomes its own timesheet over the same week, and header mappings are
                // reapplied to every row.
                var timesheet = new QBTimesheetAdd { StartDate = startDate.Value, EndDate = endDate };
                foreach (var map in mapping.Where(m => string.IsNullOrWhiteSpace(m.Table)))
                {
                    FillTimesheetFromHeaderField(form, task, dt, values, timesheet, map);
                }
                var rowValues = FormHelper.GetFormValues(parentDic, task, tableId, tableRow.Id);
                // "TimeEntry" mappings read per-row values such as customer or item; their
                // constants are used literally.
                foreach (var map in mapping.Where(m => m.Table == "TimeEntry"))
                {
                    var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                    if (field != null && rowValues.ContainsKey(map.FieldId)) FillTimesheetField(timesheet, map.TableField, field.FieldType, rowValues[map.FieldId]);
                    else if (map.FieldId == 0 && map.ConstantValue != null) FillTimesheetField(timesheet, map.TableField,
                        FieldTypeId.Text, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = map.ConstantValue });
                }

                var durations = new List<DateDuration>();
                // The first character of TableField is the day offset from the start date, so a
                // TableField beginning with "3" puts that duration on start plus three days. Only
                // one digit is read, and a non-digit makes int.Parse throw. Days whose field has
                // no value are skipped, so the array can hold fewer than seven entries.
                foreach (var map in mapping.Where(m => m.Table == "Durations"))
                {
                    var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                    if (field != null && rowValues.ContainsKey(map.FieldId))
                    {
                        durations.Add(new DateDuration
                        {
                            Date = startDate.Value.AddDays(int.Parse(map.TableField.Substring(0, 1))),
                            Duration = FormHelper.ConvertToDecimal(rowValues[map.FieldId].GetObject(2))
                        });
                    }
                }
                timesheet.DateDurations = durations.ToArray();
                result.Add(timesheet);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Throws rather than returning null, so a mapping to a field removed from the form fails
        /// the export.
        /// </summary>
        private static FieldMetaData GetFieldMetaData(IReadOnlyCollection<FieldMetaData> form, int fieldId)
        {
            var field = form.FirstOrDefault(f => f.LocalId == fieldId);
            if (field == null) throw new InvalidOperationException($"Field with {fieldId} not found on the form.");
            return field;
        }

        /// <summary>
        /// Header values take precedence over row values; the result is null when neither holds the
        /// id or rowValues is null.
        /// </summary>
        private static FormValue GetFieldValue(int fieldId, Dictionary<int, FormValue> headerValues, Dictionary<int, FormValue> rowValues)
        {
            return headerValues.TryGetValue(fieldId, out var headerFormValue) ? headerFormValue
                : rowValues != null && rowValues.TryGetValue(fieldId, out var rowFormValue) ? rowFormValue : null;
        }

        /// <summary>
        /// Only a mapping with an empty Table whose TableField matches the name case-insensitively
        /// counts. A missing mapping throws, while a missing value returns null for the caller to
        /// reject.
        /// </summary>
        private static decimal? GetDurationValue(IReadOnlyCollection<FieldMetaData> form, ExternalSourceMapping[] mapping,
            string fieldName, Dictionary<int, FormValue> headerValues, Dictionary<int, FormValue> rowValues = null)
        {
            var map = mapping.FirstOrDefault(m => string.IsNullOrWhiteSpace(m.Table)
                && m.TableField.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
            if (map == null) throw new InvalidOperationException("No mapping for Duration.");
            var value = GetFieldValue(map.FieldId, headerValues, rowValues);
            return value == null ? (decimal?)null : FormHelper.ConvertToDecimal(value.GetObject(2));
        }

        /// <summary>
        /// Uses the same lookup rules as GetDurationValue: an absent mapping throws and an absent
        /// value gives null.
        /// </summary>
        private static DateTime? GetDateValue(IReadOnlyCollection<FieldMetaData> form, ExternalSourceMapping[] mapping,
            string fieldName, Dictionary<int, FormValue> headerValues, Dictionary<int, FormValue> rowValues = null)
        {
            var map = mapping.FirstOrDefault(m => string.IsNullOrWhiteSpace(m.Table)
                && m.TableField.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
            if (map == null) throw new InvalidOperationException("No mapping for Activity date.");
            var value = GetFieldValue(map.FieldId, headerValues, rowValues);
            return value == null ? (DateTime?)null : FormHelper.ConvertToDate(value.GetObject(null));
        }

        /// <summary>
        /// Names are matched case-sensitively, and unrecognized names are ignored. IsBillable is
        /// set only from a checkmark field, so a constant mapping, which arrives as Text, never
        /// sets it.
        /// </summary>
        private void FillTimesheetField(QBTimesheetAdd timesheet, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null) return;
            switch (name)
            {
                case "EmployeeRef":
                    timesheet.EmployeeId = GetEmployeeId(value);
                    break;
                case "CustomerRef":
                    // Catalog references take the "Id" column of the first selected catalog row,
                    // then strip the company suffix from the key.
                    timesheet.CustomerId = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, 0, new[] { "Id" }));
                    break;
                case "ItemServiceRef":
                    timesheet.ItemServiceId = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, 0, new[] { "Id" }));
                    break;
                case "PayrollItemWageRef":
                    timesheet.PayrollItemWageId = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, 0, new[] { "Id" }));
                    break;
                case "Note":
                    timesheet.Note = value.GetText();
                    break;
                case "IsBillable":
                    if (fieldType == FieldTypeId.Checkmark) timesheet.IsBillable = FormHelper.CheckmarkToBool(value);
                    break;
            }
        }

        /// <summary>
        /// Resolves the employee the same way as the other catalog references: the first row's "Id"
        /// column with the company suffix removed.
        /// </summary>
        private string GetEmployeeId(FormValue formValue)
            => QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(formValue, 0, new[] { "Id" }));
    }
}
