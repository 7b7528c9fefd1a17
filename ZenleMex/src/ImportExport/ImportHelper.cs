/*
 * Writes import results back into tasks as ApiCommunicator comments. FinishImportWithErrorAsync
 * and UpdateTaskFormAsync each build an AddCommentParams and send it through UpdateTaskAsync,
 * which retries with a filler comment when the API reports nothing to update. FillMappedFields
 * turns external-source mappings into FormFieldValue changes, one set per imported line for table
 * fields. FillFormFieldValue stores a raw value in the property matching the field type, and
 * FieldValuesAreEqual compares a stored form value with a pending change.
 */
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    public static class ImportHelper
    {
        public static async Task FinishImportWithErrorAsync(ApiCommunicator api, TaskWithNotes task, string message,
            int? currentStep, // with single approval step - null, first step - 1, second step - 2, ...
            int? errorApprovalPerson,
            int? returnStepOnError,
            bool skipOtherStepsRerequest,
            string[] attachments = null,
            FormFieldValue[] changes = null)
        {
            if (task == null)
                return; // task is deleted

            // The approvals array covers at least every existing step and at least currentStep,
            // with null counted as 1; for example, 2 existing steps and currentStep 3 give 3
            // entries.
            var approvalStepsCount = Math.Max(task?.Approvals?.Length ?? 0, currentStep ?? 1); // from 1 to N
            var approvals = new int[approvalStepsCount][];
            var approvalChoice = ApprovalChoice.Waiting; // ApprovalChoice.Rejected has bad side effects
            int? approvalStage = null;

            // Without a return step, the task stays on currentStep as Approved, and a positive
            // errorApprovalPerson becomes the only added approver at index currentStep-1 (index 0
            // when currentStep is null).
            if (!returnStepOnError.HasValue)
            {
                if (errorApprovalPerson.HasValue && errorApprovalPerson > 0 && approvals.Length > 0)
                    approvals[(currentStep ?? 1) - 1] = new[] { errorApprovalPerson.Value };

                approvalChoice = ApprovalChoice.Approved; // keep current step
                approvalStage = currentStep;
            }
            else
            {
                // The return step is 1-based and is turned into a 0-based index, clamped at 0:
                // returnStepOnError 2 gives index 1, and 0 or less gives 0.
                var errorReturnStep = Math.Max(0, returnStepOnError.Value - 1);

                if (skipOtherStepsRerequest)
                {
                    // rerequest for selected approval and reject all other
                    approvals = new int[errorReturnStep + 1][];
                    // The array is cut to end at the return step, so later steps get no approvals
                    // and earlier entries stay null; a null person compares as not greater than 0.
                    if (errorApprovalPerson > 0)
                        approvals[errorReturnStep] = new[] { errorApprovalPerson.Value };
                }
                else
                {
                    // try to keep previous approvals
                    for (var i = errorReturnStep; i < approvals.Length; i++)
                    {
                        // From the return step onward, each step re-requests every person who
                        // already made a non-Waiting choice; the hash set drops duplicates when
                        // the error person is added on the return step.
                        var stepPersonApprovals = new List<PersonApproval>(task.Approvals?.ElementAtOrDefault(i) ?? new PersonApproval[0]);
                        var stepRequestAppovals = stepPersonApprovals
                                .Where(m => m.Choice != ApprovalChoice.Waiting)
                                .Select(m => m.Person.Id)
                                .ToHashSet();
                        if (errorApprovalPerson > 0 && returnStepOnError.Value - 1 == i)
                            stepRequestAppovals.Add(errorApprovalPerson.Value);

                        approvals[i] = stepRequestAppovals.ToArray();
                    }
                }
            }

            // The same array is sent as both added and re-requested approvals, and attachments are
            // uploaded before the comment is posted; in the return-step branch the choice stays
            // Waiting and the stage stays null.
            await UpdateTaskAsync(api, new AddCommentParams
            {
                TaskId = task.Id,
                ApprovalChoice = approvalChoice,
                ApprovalStage = approvalStage,
                AddedApprovals = approvals,
                RerequestedApprovals = approvals,
                Text = message,
                AttachmentIds = await ApiHelpers.UploadFilesWithRetryAsync(api, attachments),
                FormChanges = changes,
            });
        }

        public static Task UpdateTaskFormAsync(ApiCommunicator api, int taskId, string message,
            FormFieldValue[] changes, ApprovalChoice approvalChoice = ApprovalChoice.Approved, bool closeAfterImport = false)
        {
            // closeAfterImport maps to ActivityAction.CloseTask, otherwise ActivityAction.None.
            return UpdateTaskAsync(api, new AddCommentParams
            {
                TaskId = taskId,
                ApprovalChoice = approvalChoice,
                ActivityAction = closeAfterImport ? ActivityAction.CloseTask : ActivityAction.None,
                Text = message,
                FormChanges = changes,
            });
        }

        private static async Task UpdateTaskAsync(ApiCommunicator api, AddCommentParams commentParams)
        {
            AddTaskResponse taskUpdateResponse;
            try
            {
                taskUpdateResponse = await api.CommentTaskAsync(commentParams);
            }
            catch (Exception e)
            {
                // Only this exact message, raised when the params carry no change, triggers the
                // fallback: a comment whose text is a random number; a null fallback response
                // throws with the original message, and any other exception is rethrown unchanged.
                if (e.Message == "Nothing to update.\r\n  Param name: comment")
                {
                    // make dummy API request to update timestamp
                    taskUpdateResponse = await api.CommentTaskAsync(new AddCommentParams
                    {
                        TaskId = commentParams.TaskId,
                        Text = new Random().Next().ToString(),
                    });
                    if (taskUpdateResponse == null)
                        throw new Exception(e.Message + " (fallback failed)");
                }
                else
                    throw;
            }

            // A null response from the first call is also treated as a failure.
            if (taskUpdateResponse == null)
                throw new Exception("Failed to update the task");
        }

        public static void FillMappedFields(List<FormFieldValue> changes, List<FieldMetaData> form, TaskWithNotes task, ExternalSourceMapping[] mappings, int linesCount, Func<FieldMetaData, ExternalSourceMapping, int?, int?, FormFieldValue> buildFormFieldValue)
        {
            // With no mappings nothing is added and changes is left as it was.
            if (mappings == null)
                return;

            // get mapped form fields
            var mappedFormFields = form.Where(f => mappings.Any(m => m.FieldId == f.LocalId)).GroupBy(f => ToParentTable(form, f.ParentId)).ToArray();
            // Groups are keyed by the parent table id, or by null when a field has no parent or
            // its parent is not a table.
            foreach (var mappedFormFieldGroup in mappedFormFields)
            {
                // Non-table fields use only mappings with an empty Table and get no row or line
                // index; null results from buildFormFieldValue are dropped, so empty values add no
                // change.
                if (!mappedFormFieldGroup.Key.HasValue) // primary fields or columns added without table
                {
                    // only update primary fields if value isn't empty
                    var values = mappedFormFieldGroup.Select(f => buildFormFieldValue(f, mappings.FirstOrDefault(m => m.FieldId == f.LocalId && m.Table == ""), null, null)).ToArray();
                    changes.AddRange(values.Where(v => v != null));
                }
                else
                {
                    // Row ids come from the task's current value of this table field; a table with
                    // no current value starts from an empty list.
                    var table = task.Form.FirstOrDefault(f => f.Field.Id == mappedFormFieldGroup.Key.Value);
                    var rows = table?.Rows?.Select(m => new RowInfo
                    {
                        Id = m.Id,
                    }).ToList();
                    if (rows == null)
                    {
                        rows = new List<RowInfo>(); // new table
                    }
                    // Existing rows are reused in order and new ids continue from the last one
                    // used; existing ids 5 and 7 with linesCount 4 give rowIds 5, 7, 8, 9, and
                    // with no existing rows the first id is 0.
                    var rowId = -1;
                    for (var i = 0; i < linesCount; i++)
                    {
                        if (i < rows.Count)
                            rowId = rows[i].Id;
                        else
                            rows.Add(new RowInfo { Id = ++rowId }); // new row

                        // Table columns take the first mapping for the field whatever its Table,
                        // and buildFormFieldValue receives both the row id and the line index.
                        var values = mappedFormFieldGroup.Select(f => buildFormFieldValue(f, mappings.FirstOrDefault(m => m.FieldId == f.LocalId), rowId, i)).ToArray();
                        changes.AddRange(values.Where(v => v != null));
                    }
                    // Keeping rows with ids up to the last used rowId trims existing rows past the
                    // imported count: rows 5, 7, 9 with linesCount 2 keep 5 and 7; with linesCount
                    // 0, rowId stays -1.
                    changes.Add(new FormFieldValue
                    {
                        FieldId = mappedFormFieldGroup.Key.Value,
                        Rows = rows.Where(m => m.Id <= rowId).ToArray(), // cut off superfluous rows if importing less rows
                    });
                }
            }
        }

        static int? ToParentTable(List<FieldMetaData> form, int? parentId)
        {
            if (parentId == null)
                return null;

            // A parent id missing from the form counts as no table, so its fields are handled as
            // primary fields.
            return (form.FirstOrDefault(f => f.LocalId == parentId.Value)?.IsTable ?? false) ? parentId : null;
        }

        public static void FillFormFieldValue(FormFieldValue result, FieldTypeId fieldType, string fieldName, object value)
        {
            try
            {
                switch (fieldType)
                {
                    // Date, DateTime and Print all fill Date; a null value leaves the property
                    // null, and Convert.ToDateTime parses strings with the current culture.
                    case FieldTypeId.Date:
                    case FieldTypeId.DateTime:
                    case FieldTypeId.Print:
                        result.Date = value == null ? new DateTime?() : Convert.ToDateTime(value);
                        break;

                    case FieldTypeId.Price:
                        result.Amount = value == null ? new decimal?() : Convert.ToDecimal(value);
                        break;

                    case FieldTypeId.Number:
                        result.Number = value == null ? new decimal?() : Convert.ToDecimal(value);
                        break;

                    case FieldTypeId.DueDate:
                        result.DueDate = value == null ? new DateTime?() : Convert.ToDateTime(value);
                        break;

                    // A numeric value above 0 is checked; when ConvertToInt yields no value, the
                    // text is compared to "yes" or "true" ignoring case, so "True" is checked and
                    // "no" is not.
                    case FieldTypeId.CheckMark:
                        var valueInt = FormHelper.ConvertToInt(value);
                        if (valueInt.HasValue)
                            result.CheckMark = (valueInt > 0).ToCheckmark();
                        else
                        {
                            // backward compatibility when CheckMark field was saved as "true"/"false"
                            var trueValues = new[] { "yes", "true" };
                            var stringValue = value.ToString().Trim();
                            result.CheckMark = trueValues.Any(m => m.Equals(stringValue, StringComparison.OrdinalIgnoreCase)).ToCheckmark();
                        }
                        break;

                    // Other field types store the value's string form, and a null value stays
                    // null.
                    default:
                        result.Text = value?.ToString();
                        break;
                }
            }
            catch (Exception e)
            {
                // Any conversion error is rethrown as a new Exception carrying the value, field
                // name, type and the original message, but not the original exception as its inner
                // exception.
                throw new Exception(string.Format("Failed to convert '{0}' to '{1}' field ({2}) value: {3}",
                    value?.ToString() ?? "(null)", fieldName ?? "", fieldType.ToString(), e.Message));
            }
        }

        #region Fields value extensions

        public static bool FieldValuesAreEqual(FormValue value, FormFieldValue fieldValue)
        {
            // Only value must be non-null; a null fieldValue compares as null, so Text, for
            // example, matches only when value.Text is also null.
            if (value == null)
                throw new System.ArgumentNullException("value");

            switch (value.Field.Type)
            {
                case FormFieldType.Text:
                    return value.Text == fieldValue?.Text;

                case FormFieldType.CheckMark:
                    return value.Checkmark == fieldValue?.CheckMark;

                case FormFieldType.Number:
                    return value.Decimal == fieldValue?.Number;

                case FormFieldType.Price:
                    return value.Decimal == fieldValue?.Amount;

                // Dates match when both are missing or both are present and equal; if only one is
                // present they differ.
                case FormFieldType.Date:
                    return value.Date.HasValue == (fieldValue?.Date).HasValue
                        ? value.Date.HasValue
                            ? value.Date.Value == fieldValue.Date.Value
                            : true
                        : false;

                case FormFieldType.Time:
                    // Time fields compare only the time of day, so the same time on different
                    // dates is equal.
                    var valueTime = value.Date?.TimeOfDay;
                    var fieldValueTime = fieldValue?.Date?.TimeOfDay;
                    return valueTime.HasValue == fieldValueTime.HasValue
                        ? valueTime.HasValue
                            ? valueTime.Value == fieldValueTime.Value
                            : true
                        : false;

                // Any other field type is never reported as equal.
                default:
                    return false;
            }
        }
        #endregion
    }
}
