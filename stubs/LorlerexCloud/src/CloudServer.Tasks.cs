// Stand-in for the Lorlerex cloud API server (tasks: v3 and v4 shapes, roles, register), for builds and tests here.
// Tasks are kept in the v3 shape (TaskWithNotes: Form = field values, Notes = comments, Approvals per step);
// v4 answers are built from it.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace LorlerexCloud
{
    public sealed partial class CloudServer
    {
        public const string NothingToUpdateMessage = "Nothing to update.\r\n  Param name: comment";

        private static readonly string[] ApprovalChoices = { "Waiting", "Approved", "Rejected", "Revoked", "Acknowledged" };
        private static readonly string[] ActivityActions = { "None", "Complete", "MarkAsDuplicate", "MarkAsIrrelevant", "Reopen" };

        /// <summary>FieldTypeId (as the service names or numbers it) -> (v3 value type, v4 type).</summary>
        private static (string V3, string V4) FieldKind(JToken fieldType)
        {
            var name = fieldType?.Type == JTokenType.Integer ? NumberedFieldType((int)fieldType) : (string)fieldType ?? "String";
            switch (name)
            {
                case "Number": return ("Number", "number");
                case "Money": return ("Decimal", "money");
                case "Date": return ("Date", "date");
                case "DateTime": case "TaskDueDate": return ("DueDate", "due_date_time");
                case "CreateTaskDate": return ("CreationDate", "creation_date");
                case "Checkmark": return ("Checkmark", "checkmark");
                case "Files": return ("Files", "file");
                case "Email": return ("Email", "email");
                case "Phone": return ("Phone", "phone");
                case "Note": return ("Note", "note");
                case "Time": return ("Time", "time");
                case "Title": return ("Title", "title");
                case "Flag": return ("Flag", "flag");
                case "UserId": return ("Person", "person");
                case "CreateTaskUser": return ("Author", "author");
                case "TaskStep": return ("ApprovalStep", "step");
                case "Catalog": return ("Catalog", "catalog");
                case "RadioButton": return ("RadioButton", "multiple_choice");
                case "FormLink": return ("FormLink", "form_link");
                case "Table": return ("Table", "table");
                default: return ("Text", "text");
            }
        }

        private static string NumberedFieldType(int value)
        {
            var names = new Dictionary<int, string>
            {
                [0] = "String", [1] = "Flag", [2] = "Number", [3] = "Money", [4] = "DateTime", [6] = "UserId", [7] = "Date", [8] = "Title",
                [9] = "CreateTaskDate", [10] = "TaskDueDate", [14] = "CreateTaskUser", [17] = "Time", [18] = "Note", [19] = "Checkmark",
                [20] = "Phone", [21] = "TaskStep", [22] = "Files", [24] = "Email", [26] = "Catalog", [32] = "RadioButton", [33] = "FormLink"
            };
            return names.TryGetValue(value, out var name) ? name : "String";
        }

        private JObject FieldMeta(int? formId, int fieldId) =>
            formId != null && _forms.TryGetValue(formId.Value, out var form)
                ? (form["fields"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(f => (int?)f["LocalId"] == fieldId)
                : null;

        private JObject FieldMetaByCode(int? formId, string code) =>
            formId != null && _forms.TryGetValue(formId.Value, out var form)
                ? (form["fields"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(f => (string)f["Code"] == code || (string)f["Name"] == code)
                : null;

        private static string EnumName(JToken token, string[] names) =>
            token == null || token.Type == JTokenType.Null ? names[0]
            : token.Type == JTokenType.Integer ? names[Math.Min((int)token, names.Length - 1)] : (string)token;

        #region v3 tasks

        private JObject NewTask(int? formId, JObject user, string text, string subject)
        {
            var now = DateTime.UtcNow;
            var steps = formId != null && _forms.TryGetValue(formId.Value, out var form) ? (form["steps"] as JArray)?.Count ?? 0 : 0;
            var task = new JObject
            {
                ["Id"] = NextId(), ["Author"] = PersonOf(user), ["Text"] = text, ["Subject"] = subject,
                ["CreateDate"] = now, ["ModifiedDate"] = now, ["CloseDate"] = null, ["FormTemplateId"] = formId,
                ["CurrentStep"] = formId != null ? (int?)1 : null, ["Form"] = new JArray(), ["Notes"] = new JArray(),
                ["Approvals"] = new JArray(Enumerable.Range(0, steps).Select(_ => new JArray())), ["Subscribers"] = new JArray()
            };
            _tasks[(int)task["Id"]] = task;
            return task;
        }

        /// <summary>
        /// Writes FormFieldValue changes into the task's field values (replacing the value of the same
        /// field and row); returns the values written, or an error text.
        /// </summary>
        private string ApplyChanges(JObject task, JArray changes, out JArray written)
        {
            written = new JArray();
            var formId = (int?)task["FormTemplateId"];
            var values = (JArray)task["Form"];
            foreach (var change in (changes ?? new JArray()).OfType<JObject>())
            {
                var fieldId = (int?)change["FieldId"] ?? 0;
                var meta = FieldMeta(formId, fieldId);
                if (formId != null && meta == null)
                    return $"Field {fieldId} not found in form {formId}.";
                var kind = FieldKind(meta?["FieldType"]);
                var value = new JObject
                {
                    ["Field"] = new JObject { ["Id"] = fieldId, ["Type"] = kind.V3, ["Name"] = meta?["Name"], ["Code"] = meta?["Code"] },
                    ["RowId"] = change["RowId"]
                };
                if (change["Text"] != null) value["Text"] = change["Text"];
                if (change["Number"] != null) { value["Number"] = change["Number"]; value["DecimalNumber"] = change["Number"]; }
                if (change["Amount"] != null) value["Decimal"] = change["Amount"];
                if (change["Date"] != null) value[kind.V3 == "DueDate" ? "DueDate" : "Date"] = change["Date"];
                if (change["DueDate"] != null) value["DueDate"] = change["DueDate"];
                if (change["CheckMark"] != null) value["Checkmark"] = change["CheckMark"].Type == JTokenType.Integer ? ((int)change["CheckMark"] == 1 ? "Checked" : "Unchecked") : change["CheckMark"];
                if (change["Phone"] != null) value["Phone"] = change["Phone"];
                if (change["TaskIds"] != null) value["TaskIds"] = change["TaskIds"];
                if (change["Rows"] != null) value["Rows"] = change["Rows"];
                if (change["PersonId"] != null) value["Person"] = FindPerson((int?)change["PersonId"]);
                if (change["CatalogItem"] != null)
                {
                    var itemId = (long)change["CatalogItem"];
                    var catalog = _catalogs.Values.FirstOrDefault(c => (c["Items"] as JArray ?? new JArray()).Any(i => (long)i["Id"] == itemId));
                    if (catalog == null)
                        return $"Catalog item {itemId} not found.";
                    var item = ((JArray)catalog["Items"]).First(i => (long)i["Id"] == itemId);
                    value["CatalogHeaders"] = catalog["Columns"];
                    value["CatalogItemValues"] = item["Values"];
                    value["CatalogItemId"] = itemId;
                }
                if (change["Files"] is JArray files)
                {
                    var attachments = new JArray();
                    foreach (var file in files.OfType<JObject>())
                    {
                        var attachment = Attachment((string)file["Guid"]) ?? ExistingAttachment((int?)file["ExistingId"]);
                        if (attachment == null)
                            return $"File {file["Guid"] ?? file["ExistingId"]} not found.";
                        attachments.Add(attachment);
                    }
                    value["Files"] = attachments;
                }
                values.Where(v => (int?)v["Field"]?["Id"] == fieldId && (int?)v["RowId"] == (int?)change["RowId"]).ToList().ForEach(v => v.Remove());
                values.Add(value);
                written.Add(value);
            }
            return null;
        }

        private JObject ExistingAttachment(int? id) => id == null ? null
            : _files.Values.Where(f => (int)f["Id"] == id).Select(f => Attachment((string)f["Guid"])).FirstOrDefault();

        private Reply TaskReply(JObject task) => Json(new JObject { ["TaskWithNotes"] = task });

        private Reply AddFormTask(JObject body, JObject user)
        {
            var formId = (int?)body["FormId"];
            if (formId == null || !_forms.ContainsKey(formId.Value))
                return V3Error("FormNotFound", $"Form {formId} not found.");
            var task = NewTask(formId, user, null, null);
            var error = ApplyChanges(task, body["Fields"] as JArray, out _);
            if (error != null)
            {
                _tasks.Remove((int)task["Id"]);
                return V3Error("InvalidField", error);
            }
            return TaskReply(task);
        }

        /// <summary>
        /// Field values keyed by code in the v4 client shape ({"code", "value"}) -> FormFieldValue
        /// changes of the task's form.
        /// </summary>
        private string FieldsByCode(int? formId, IEnumerable<JObject> fields, out JArray changes)
        {
            changes = new JArray();
            foreach (var field in fields)
            {
                var code = (string)field["code"] ?? (string)field["Code"];
                var meta = (int?)field["id"] != null ? FieldMeta(formId, (int)field["id"]) : FieldMetaByCode(formId, code);
                if (meta == null)
                    return $"Field '{code ?? (string)field["id"]}' not found in form {formId}.";
                var value = field["value"];
                var change = new JObject { ["FieldId"] = meta["LocalId"] };
                switch (FieldKind(meta["FieldType"]).V3)
                {
                    case "Number": change["Number"] = value; break;
                    case "Decimal": change["Amount"] = value; break;
                    case "Date": change["Date"] = value; break;
                    case "Files": change["Files"] = new JArray((value as JArray ?? new JArray()).Select(f => new JObject { ["Guid"] = f["guid"] ?? f["Guid"] })); break;
                    default: change["Text"] = value?.ToString(); break;
                }
                changes.Add(change);
            }
            return null;
        }

        private Reply AddTask(JObject body, JObject user)
        {
            var formId = (int?)body["FormId"];
            if (formId != null && !_forms.ContainsKey(formId.Value))
                return V3Error("FormNotFound", $"Form {formId} not found.");
            var error = FieldsByCode(formId, (body["Fields"] as JObject)?.Properties().Select(p => p.Value as JObject).Where(v => v != null) ?? Enumerable.Empty<JObject>(), out var changes);
            if (error != null)
                return V3Error("InvalidField", error);
            var task = NewTask(formId, user, (string)body["FormattedText"] ?? (string)body["Text"], (string)body["Subject"]);
            ApplyChanges(task, changes, out _);
            task["Responsible"] = FindPerson((int?)body["ResponsibleId"]);
            task["ParentTaskId"] = body["ParentTaskId"];
            AddNote(task, user, (string)task["Text"], null, null, body["AttachmentIds"] as JArray, null);
            return TaskReply(task);
        }

        private JObject AddNote(JObject task, JObject user, string text, string action, string choice, JArray attachmentIds, JArray formValues)
        {
            var note = new JObject
            {
                ["Id"] = NextId(), ["CreateDate"] = DateTime.UtcNow, ["Author"] = PersonOf(user), ["Text"] = text,
                ["ActivityAction"] = action ?? "None", ["ApprovalChoice"] = choice ?? "Waiting",
                ["Attachments"] = new JArray((attachmentIds ?? new JArray()).Select(a => Attachment((string)a)).Where(a => a != null)),
                ["Form"] = formValues ?? new JArray()
            };
            ((JArray)task["Notes"]).Add(note);
            task["ModifiedDate"] = note["CreateDate"];
            return note;
        }

        /// <summary>
        /// A comment must change something; it writes field changes, closes/reopens, records the
        /// author's approval choice on the current step (all approvers approved -> next step).
        /// </summary>
        private Reply AddComment(JObject body, JObject user)
        {
            var taskId = (int?)body["TaskId"] ?? 0;
            if (!_tasks.TryGetValue(taskId, out var task))
                return V3Error("TaskNotFound", $"Task {taskId} not found (невалидный id задачи).");
            var action = EnumName(body["ActivityAction"], ActivityActions);
            var choice = EnumName(body["ApprovalChoice"], ApprovalChoices);
            var changes = body["FormChanges"] as JArray;
            var attachments = body["AttachmentIds"] as JArray;
            bool HasItems(string key) => body[key] is JArray a && a.Count > 0;
            if (string.IsNullOrEmpty((string)body["Text"]) && (changes?.Count ?? 0) == 0 && (attachments?.Count ?? 0) == 0
                && action == "None" && choice == "Waiting" && body["ResponsibleId"] == null && body["DueDate"] == null
                && !HasItems("AddedApprovals") && !HasItems("RemovedApprovals") && !HasItems("RerequestedApprovals"))
                return V3Error("NothingToUpdate", NothingToUpdateMessage);

            var error = ApplyChanges(task, changes, out var written);
            if (error != null)
                return V3Error("InvalidField", error);
            if (action == "Complete") task["CloseDate"] = DateTime.UtcNow;
            if (action == "Reopen") task["CloseDate"] = null;
            if (body["ResponsibleId"] != null) task["Responsible"] = FindPerson((int?)body["ResponsibleId"]);
            ChangeApprovals(task, body["AddedApprovals"] as JArray, body["RemovedApprovals"] as JArray, body["RerequestedApprovals"] as JArray);
            if (choice != "Waiting")
                Approve(task, user, choice);
            AddNote(task, user, (string)body["Text"], action, choice, attachments, written);
            return TaskReply(task);
        }

        private static JArray Step(JObject task, int index)
        {
            var approvals = (JArray)task["Approvals"];
            while (approvals.Count <= index) approvals.Add(new JArray());
            return (JArray)approvals[index];
        }

        private void ChangeApprovals(JObject task, JArray added, JArray removed, JArray rerequested)
        {
            for (var i = 0; added != null && i < added.Count; i++)
                foreach (var id in added[i] as JArray ?? new JArray())
                    if (!Step(task, i).Any(a => (int?)a["Person"]?["Id"] == (int)id))
                        Step(task, i).Add(new JObject { ["Person"] = FindPerson((int)id), ["Choice"] = "Waiting" });
            for (var i = 0; removed != null && i < removed.Count; i++)
                foreach (var id in removed[i] as JArray ?? new JArray())
                    Step(task, i).Where(a => (int?)a["Person"]?["Id"] == (int)id).ToList().ForEach(a => a.Remove());
            for (var i = 0; rerequested != null && i < rerequested.Count; i++)
                foreach (var id in rerequested[i] as JArray ?? new JArray())
                    foreach (var a in Step(task, i).Where(a => (int?)a["Person"]?["Id"] == (int)id))
                        a["Choice"] = "Waiting";
        }

        private void Approve(JObject task, JObject user, string choice)
        {
            var step = ((int?)task["CurrentStep"] ?? 1) - 1;
            var approvals = Step(task, step);
            var mine = approvals.OfType<JObject>().FirstOrDefault(a => (int?)a["Person"]?["Id"] == (int)user["id"]);
            if (mine == null)
                approvals.Add(mine = new JObject { ["Person"] = PersonOf(user) });
            mine["Choice"] = choice;
            var steps = ((JArray)task["Approvals"]).Count;
            if (choice == "Approved" && approvals.All(a => (string)a["Choice"] == "Approved") && step + 1 < steps)
                task["CurrentStep"] = step + 2;
            else if (choice == "Rejected" && step > 0)
                task["CurrentStep"] = step;
        }

        private Reply GetTaskV3(int id) =>
            _tasks.TryGetValue(id, out var task) ? TaskReply(task) : V3Error("TaskNotFound", $"Task {id} not found (невалидный id задачи).");

        private Reply SearchTasks(JObject body)
        {
            var formId = (int?)body["FormId"];
            var text = (string)body["SearchString"] ?? "";
            var found = _tasks.Values.Where(t => (int?)t["FormTemplateId"] == formId && ((JArray)t["Form"]).Any(v =>
                    new[] { (string)v["Text"], (string)v["Number"], (string)v["Decimal"] }
                        .Concat((v["CatalogItemValues"] as JArray ?? new JArray()).Select(x => (string)x))
                        .Any(s => s != null && s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)))
                .ToArray();
            return Json(new JObject { ["TaskList"] = new JObject { ["Tasks"] = new JArray(found) }, ["HasMore"] = false });
        }

        private const int BackupBatchSize = 50;

        private Reply TaskBatch(int offset)
        {
            var all = _tasks.Values.OrderBy(t => (int)t["Id"]).ToArray();
            var batch = all.Skip(offset).Take(BackupBatchSize).ToArray();
            return Json(new JObject
            {
                ["TasksWithNotes"] = new JArray(batch), ["HasMore"] = offset + batch.Length < all.Length,
                ["TotalCount"] = all.Length, ["BatchSize"] = batch.Length
            });
        }

        #endregion
    }
}
