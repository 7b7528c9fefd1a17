// Stand-in for the Lorlerex cloud API server (v4 calls: tasks, forms, register, roles, catalog status, hrm), for builds and tests here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace LorlerexCloud
{
    public sealed partial class CloudServer
    {
        private Reply RouteV4(string method, string[] p, HttpListenerRequest request, byte[] body, JObject user)
        {
            var n = p.Length;
            if (n == 2 && p[0] == "tasks" && method == "GET")
                return _tasks.TryGetValue(int.Parse(p[1]), out var t) ? Json(new JObject { ["task"] = ToV4(t) }) : V4Error("not_found", $"Task {p[1]} not found.", 404);
            if (n == 1 && p[0] == "tasks" && method == "POST")
                return CreateTaskV4(ParseBody(body), user);
            if (n == 3 && p[0] == "tasks" && p[2] == "comments" && method == "POST")
                return CommentV4(int.Parse(p[1]), ParseBody(body), user);
            if (n == 2 && p[0] == "tasks" && method == "POST")
                return UpdateApprovals(int.Parse(p[1]), ParseBody(body));
            if (n == 2 && p[0] == "forms" && method == "GET")
                return _forms.TryGetValue(int.Parse(p[1]), out var f) ? Json(FormV4(f)) : V4Error("not_found", $"Form {p[1]} not found.", 404);
            if (n == 3 && p[0] == "forms" && p[2] == "register")
                return Register(int.Parse(p[1]), ParseBody(body));
            if (n == 1 && p[0] == "roles" && method == "GET")
            {
                // Pages of "limit" roles when the caller asks for them, else all roles.
                var limit = int.Parse(request.QueryString["limit"] ?? _roles.Count.ToString());
                var skip = (int.Parse(request.QueryString["page"] ?? "1") - 1) * limit;
                return Json(new JObject { ["roles"] = new JArray(_roles.Values.Skip(skip).Take(limit)) });
            }
            if (n == 2 && p[0] == "roles" && p[1] == "bulk")
                return CreateRoles(ParseBody(body));
            if (n == 2 && p[0] == "roles" && (method == "PUT" || method == "POST"))
                return UpdateRole(int.Parse(p[1]), ParseBody(body));
            if (n == 3 && p[0] == "catalogs" && p[2] == "status")
            {
                var id = int.Parse(p[1]);
                if (!_catalogs.ContainsKey(id)) return V4Error("not_found", $"Catalog {id} not found.", 404);
                var status = ParseBody(body);
                status["received"] = DateTime.UtcNow;
                _catalogStatus[id] = status;
                return Json(new JObject());
            }
            if (n == 2 && p[0] == "members" && p[1] == "hrm-update")
            {
                var update = ParseBody(body);
                _hrmUpdates.Add(update);
                return Json(new JObject { ["person_count"] = (update["persons"] as JArray)?.Count ?? 0, ["error_count"] = 0, ["skip_count"] = 0 });
            }
            return V4Error("not_found", $"No route for {method} v4/{string.Join("/", p)}.", 404);
        }

        private static JObject PersonV4(JToken person) => person == null || person.Type == JTokenType.Null ? null : new JObject
        {
            ["id"] = person["Id"], ["first_name"] = person["FirstName"], ["last_name"] = person["LastName"], ["email"] = person["Email"]
        };

        private JObject FormV4(JObject form) => new JObject
        {
            ["id"] = form["id"], ["name"] = form["name"], ["business_owners"] = form["businessOwners"] ?? new JArray(),
            ["fields"] = new JArray((form["fields"] as JArray ?? new JArray()).OfType<JObject>().Select(f => new JObject
            {
                ["id"] = f["LocalId"], ["name"] = f["Name"], ["type"] = FieldKind(f["FieldType"]).V4, ["parent_id"] = f["ParentId"],
                ["info"] = new JObject { ["code"] = f["Code"], ["catalog_id"] = f["CatalogId"] }
            }))
        };

        /// <summary>One field value (v3 shape) in the v4 client shape.</summary>
        private JObject FieldV4(JObject value, int? formId, IEnumerable<JObject> cells = null)
        {
            var id = (int?)value["Field"]?["Id"] ?? 0;
            var kind = FieldKind(FieldMeta(formId, id)?["FieldType"]);
            var field = new JObject { ["id"] = id, ["type"] = kind.V4, ["name"] = value["Field"]?["Name"], ["row_id"] = value["RowId"] };
            switch (kind.V4)
            {
                case "number": field["value"] = value["Number"]; break;
                case "money": field["value"] = value["Decimal"]; break;
                case "date": field["value"] = value["Date"]; break;
                case "due_date_time": field["value"] = value["DueDate"]; break;
                case "creation_date": field["value"] = value["CreationDate"]; break;
                case "checkmark": field["value"] = (string)value["Checkmark"] == "Checked" ? "checked" : "unchecked"; break;
                case "person": case "author": field["value"] = PersonV4(value["Person"]); break;
                case "step": field["value"] = value["ApprovalStep"]; break;
                case "file":
                    field["value"] = new JArray((value["Files"] as JArray ?? new JArray()).Select(a => new JObject
                        { ["id"] = a["Id"], ["name"] = a["Name"], ["size"] = a["Size"], ["url"] = a["DownloadUrl"], ["md5"] = a["MD5Hash"] }));
                    break;
                case "catalog":
                    field["value"] = new JObject
                    {
                        ["item_ids"] = value["CatalogItemId"] != null ? new JArray(value["CatalogItemId"]) : new JArray(),
                        ["headers"] = value["CatalogHeaders"], ["rows"] = value["CatalogItemValues"] != null ? new JArray(value["CatalogItemValues"]) : new JArray()
                    };
                    break;
                case "form_link": field["value"] = new JObject { ["task_ids"] = value["TaskIds"] }; break;
                case "table": field["value"] = new JArray((value["Rows"] as JArray ?? new JArray()).Select(r => new JObject { ["row_id"] = r["Id"], ["cells"] = new JArray(cells?.Where(c => (int?)c["RowId"] == (int?)r["Id"]).Select(c => FieldV4(c, formId))) })); break;
                default: field["value"] = value["Text"] ?? value["Phone"]?["Number"]; break;
            }
            return field;
        }

        /// <summary>
        /// A table's cells (values with a row of a table the task holds) go inside the table's rows, as the v4 API
        /// nests them; other values stay at the top level.
        /// </summary>
        private IEnumerable<JObject> TopLevelV4(JArray form, int? formId)
        {
            var values = form.OfType<JObject>().ToList();
            var tables = values.Where(v => FieldKind(FieldMeta(formId, (int?)v["Field"]?["Id"] ?? 0)?["FieldType"]).V4 == "table")
                .ToDictionary(v => (int)v["Field"]["Id"], v => v);
            int? TableOf(JObject v) => (int?)FieldMeta(formId, (int?)v["Field"]?["Id"] ?? 0)?["ParentId"] is int parent && tables.ContainsKey(parent) && v["RowId"]?.Type == JTokenType.Integer ? parent : (int?)null;
            foreach (var value in values.Where(v => TableOf(v) == null))
                yield return tables.ContainsValue(value) ? FieldV4(value, formId, values.Where(v => TableOf(v) == (int)value["Field"]["Id"])) : FieldV4(value, formId);
        }

        private JObject ToV4(JObject task)
        {
            var formId = (int?)task["FormTemplateId"];
            var approvals = (task["Approvals"] as JArray ?? new JArray()).SelectMany(s => s).OfType<JObject>();
            return new JObject
            {
                ["id"] = task["Id"], ["form_id"] = formId, ["subject"] = task["Subject"] ?? task["Text"],
                ["create_date"] = task["CreateDate"], ["last_modified_date"] = task["ModifiedDate"], ["close_date"] = task["CloseDate"],
                ["author"] = PersonV4(task["Author"]), ["current_step"] = task["CurrentStep"],
                ["fields"] = new JArray(TopLevelV4((JArray)task["Form"], formId)),
                ["comments"] = new JArray(((JArray)task["Notes"]).OfType<JObject>().Select(n => new JObject
                {
                    ["id"] = n["Id"], ["text"] = n["Text"], ["create_date"] = n["CreateDate"], ["author"] = PersonV4(n["Author"]),
                    ["approval_choice"] = (string)n["ApprovalChoice"] == "Waiting" ? null : ((string)n["ApprovalChoice"]).ToLowerInvariant()
                })),
                ["subscribers"] = new JArray(approvals.Concat((task["Subscribers"] as JArray ?? new JArray()).OfType<JObject>())
                    .GroupBy(a => (int?)a["Person"]?["Id"]).Select(g => g.First()).Select(a => new JObject
                    {
                        ["person"] = PersonV4(a["Person"]),
                        ["approval_choice"] = a["Choice"] == null || (string)a["Choice"] == "Waiting" ? null : ((string)a["Choice"]).ToLowerInvariant()
                    }))
            };
        }

        private Reply CreateTaskV4(JObject body, JObject user)
        {
            var formId = (int?)body["form_id"];
            if (formId != null && !_forms.ContainsKey(formId.Value))
                return V4Error("not_found", $"Form {formId} not found.", 404);
            var text = (string)body["formatted_text"] ?? (string)body["text"];
            if (formId == null && string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace((string)body["subject"]))
                return V4Error("invalid_request", "A task needs a text, a subject or a form.", 400);
            var error = FieldsByCode(formId, (body["fields"] as JArray ?? new JArray()).OfType<JObject>(), out var changes);
            if (error != null)
                return V4Error("invalid_request", error, 400);
            var task = NewTask(formId, user, text, (string)body["subject"]);
            ApplyChanges(task, changes, out _);
            task["Responsible"] = FindPerson((int?)body["responsible"]);
            task["ParentTaskId"] = body["parent_task_id"];
            AddNote(task, user, text, null, null, body["attachments"] as JArray, null);
            return Json(new JObject { ["task"] = ToV4(task) });
        }

        private Reply CommentV4(int taskId, JObject body, JObject user)
        {
            if (!_tasks.TryGetValue(taskId, out var task))
                return V4Error("not_found", $"Task {taskId} not found.", 404);
            var subscribers = (JArray)task["Subscribers"];
            foreach (var person in (body["subscribers_added"] as JArray ?? new JArray()))
                if (!subscribers.Any(s => (int?)s["Person"]?["Id"] == (int?)person["id"]))
                    subscribers.Add(new JObject { ["Person"] = FindPerson((int?)person["id"]), ["Choice"] = "Waiting" });
            foreach (var person in (body["subscribers_rerequested"] as JArray ?? new JArray()))
                foreach (var s in subscribers.Where(s => (int?)s["Person"]?["Id"] == (int?)person["id"]))
                    s["Choice"] = "Waiting";
            AddNote(task, user, (string)body["formatted_text"] ?? (string)body["text"], null, null, null, null);
            return Json(new JObject { ["task"] = ToV4(task) });
        }

        /// <summary>Replaces the approvers per step ({"Task_approvals": [[ids], ...]}).</summary>
        private Reply UpdateApprovals(int taskId, JObject body)
        {
            if (!_tasks.TryGetValue(taskId, out var task))
                return V3Error("TaskNotFound", $"Task {taskId} not found (невалидный id задачи).");
            var steps = body["Task_approvals"] as JArray ?? new JArray();
            var old = (JArray)task["Approvals"];
            task["Approvals"] = new JArray(steps.Select((ids, i) => new JArray((ids as JArray ?? new JArray()).Select(id =>
                (i < old.Count ? old[i].FirstOrDefault(a => (int?)a["Person"]?["Id"] == (int)id) : null)?.DeepClone()
                ?? new JObject { ["Person"] = FindPerson((int)id), ["Choice"] = "Waiting" }))));
            task["ModifiedDate"] = DateTime.UtcNow;
            return TaskReply(task);
        }

        /// <summary>
        /// Register of a form: open tasks (closed ones too with include_archived), within the
        /// modification dates and above task_id_greater_than; step filters (CurrentStep values) apply.
        /// </summary>
        private Reply Register(int formId, JObject body)
        {
            if (!_forms.ContainsKey(formId))
                return V4Error("not_found", $"Form {formId} not found.", 404);
            var includeArchived = (bool?)body["include_archived"] ?? false;
            var after = (DateTime?)body["modified_after"];
            var before = (DateTime?)body["modified_before"];
            var greater = (int?)body["task_id_greater_than"];
            var steps = (body["filters"] as JArray ?? new JArray()).SelectMany(f => f["Values"] as JArray ?? new JArray())
                .Select(v => (int?)v["CurrentStep"]).Where(s => s != null).ToArray();
            var tasks = _tasks.Values.Where(t => (int?)t["FormTemplateId"] == formId
                    && (includeArchived || t["CloseDate"] == null || t["CloseDate"].Type == JTokenType.Null)
                    && (after == null || (DateTime)t["ModifiedDate"] >= after) && (before == null || (DateTime)t["ModifiedDate"] <= before)
                    && (greater == null || (int)t["Id"] > greater)
                    && (steps.Length == 0 || steps.Contains((int?)t["CurrentStep"])))
                .OrderBy(t => (int)t["Id"]);
            var limited = (int?)body["item_count"] is int count ? tasks.Take(count) : tasks;
            return Json(new JObject { ["tasks"] = new JArray(limited.Select(ToV4)) });
        }

        private Reply CreateRoles(JObject body)
        {
            var created = new JArray();
            foreach (var role in (body["roles"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if (string.IsNullOrWhiteSpace((string)role["name"]))
                    return V4Error("invalid_request", "Role name is empty.", 400);
                var stored = new JObject { ["id"] = NextId(), ["name"] = role["name"], ["external_id"] = role["external_id"], ["banned"] = false, ["member_ids"] = role["member_add"] ?? new JArray() };
                _roles[(int)stored["id"]] = stored;
                created.Add(stored);
            }
            return Json(new JObject { ["roles"] = created });
        }

        private Reply UpdateRole(int id, JObject body)
        {
            if (!_roles.TryGetValue(id, out var role))
                return V4Error("not_found", $"Role {id} not found.", 404);
            if (body["name"] != null) role["name"] = body["name"];
            if (body["external_id"] != null) role["external_id"] = body["external_id"];
            if (body["banned"] != null) role["banned"] = body["banned"];
            var members = new HashSet<int>((role["member_ids"] as JArray ?? new JArray()).Select(m => (int)m));
            foreach (var m in body["member_add"] as JArray ?? new JArray()) members.Add((int)m);
            foreach (var m in body["member_remove"] as JArray ?? new JArray()) members.Remove((int)m);
            role["member_ids"] = new JArray(members.OrderBy(m => m));
            return Json(role);
        }
    }
}
