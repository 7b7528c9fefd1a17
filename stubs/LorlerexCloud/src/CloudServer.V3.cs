// Stand-in for the Lorlerex cloud API server (v3 "restapi" calls), for builds and tests here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace LorlerexCloud
{
    public sealed partial class CloudServer
    {
        private readonly Dictionary<int, JObject> _forms = new Dictionary<int, JObject>();
        private readonly Dictionary<int, JObject> _catalogs = new Dictionary<int, JObject>();
        private readonly Dictionary<int, JObject> _catalogStatus = new Dictionary<int, JObject>();
        private readonly Dictionary<int, JObject> _catalogSettings = new Dictionary<int, JObject>();
        private readonly Dictionary<int, JObject> _formSettings = new Dictionary<int, JObject>();
        private readonly Dictionary<int, JObject> _tasks = new Dictionary<int, JObject>();
        private readonly Dictionary<string, JObject> _files = new Dictionary<string, JObject>();
        private readonly Dictionary<string, byte[]> _fileData = new Dictionary<string, byte[]>();
        private readonly Dictionary<int, JObject> _roles = new Dictionary<int, JObject>();
        private readonly List<JObject> _members = new List<JObject>();
        private readonly JArray _syncResults = new JArray();
        private readonly JArray _logLines = new JArray();
        private readonly JArray _hrmUpdates = new JArray();
        private JObject _orgSettings;
        private int _nextId = 1000;

        private int NextId() => ++_nextId;

        private void LoadSeed()
        {
            foreach (var form in (_seed["forms"] as JArray ?? new JArray()).OfType<JObject>())
                _forms[(int)form["id"]] = form;
            foreach (var catalog in (_seed["catalogs"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var items = new JArray();
                foreach (var row in (catalog["Items"] as JArray ?? new JArray()))
                {
                    var values = row.Select(v => (string)v).ToArray();
                    items.Add(new JObject { ["Id"] = NextId(), ["Values"] = new JArray(values), ["Hash"] = Hash(values) });
                }
                catalog["Items"] = items;
                _catalogs[(int)catalog["Id"]] = catalog;
            }
            foreach (var user in Users)
                _members.Add(new JObject
                {
                    ["Id"] = user["id"], ["FirstName"] = user["firstName"], ["LastName"] = user["lastName"],
                    ["Email"] = user["email"] ?? user["login"], ["IsActive"] = true, ["IsFired"] = false
                });
            _nextId = Math.Max(_nextId, _forms.Keys.Concat(_catalogs.Keys).DefaultIfEmpty(0).Max());
        }

        /// <summary>Row hash as the service computes it: MD5 over (index, UTF-8 value) pairs, upper-case hex.</summary>
        private static string Hash(string[] values)
        {
            var bytes = new List<byte>();
            for (var i = 0; values != null && i < values.Length; i++)
            {
                bytes.AddRange(BitConverter.GetBytes(i));
                bytes.AddRange(Encoding.UTF8.GetBytes(values[i] ?? ""));
            }
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(bytes.ToArray()).Select(b => b.ToString("X2")));
        }

        private JObject State() => new JObject
        {
            ["Forms"] = new JArray(_forms.Values),
            ["Catalogs"] = new JArray(_catalogs.Values),
            ["CatalogStatus"] = JObject.FromObject(_catalogStatus.ToDictionary(p => p.Key.ToString(), p => p.Value)),
            ["OrganizationSettings"] = _orgSettings,
            ["CatalogSettings"] = new JArray(_catalogSettings.Values),
            ["FormSettings"] = new JArray(_formSettings.Values),
            ["Tasks"] = new JArray(_tasks.Values),
            ["Files"] = new JArray(_files.Values),
            ["Members"] = new JArray(_members),
            ["Roles"] = new JArray(_roles.Values),
            ["SyncProcessResults"] = _syncResults,
            ["Log"] = _logLines,
            ["HrmUpdates"] = _hrmUpdates
        };

        private Reply RouteV3(string method, string[] parts, HttpListenerRequest request, byte[] body, JObject user)
        {
            var name = parts.Length > 0 ? parts[0] : "";
            switch (name)
            {
                case "getsyncinfo": return GetSyncInfo(user);
                case "getforms": return Json(FormsInfo());
                case "contacts": return Json(new JObject { ["Organizations"] = new JArray(Organization()) });
                case "getsyncsettingsv2": return GetSettings(parts.Length > 1 ? int.Parse(parts[1]) : -1);
                case "setsyncsettingsv2": return SetSettings(ParseBody(body));
                case "orgmembers": return Json(new JObject { ["Members"] = new JArray(_members) });
                case "changeorgmembers": return ChangeMembers(ParseBody(body));
                case "catalog": return GetCatalog(int.Parse(parts[1]));
                case "addcatalog": return AddCatalog(ParseBody(body));
                case "catalogSync": return SyncCatalog(ParseBody(body));
                case "addform": return AddFormTask(ParseBody(body), user);
                case "addtask": return AddTask(ParseBody(body), user);
                case "addcomment": return AddComment(ParseBody(body), user);
                case "searchtasks": return SearchTasks(ParseBody(body));
                case "v3" when parts.Length == 3 && parts[1] == "task": return GetTaskV3(int.Parse(parts[2]));
                case "taskbatch": return TaskBatch(int.Parse(request.QueryString["offset"] ?? "0"));
                case "catalogUpdater": return Json(new JObject { ["Version"] = _seed["msiVersion"], ["Url"] = _seed["msiUrl"] });
                case "syncprocessresult": return SyncProcessResult(ParseBody(body));
                case "writelog":
                    foreach (var line in ParseBody(body)["Lines"] as JArray ?? new JArray())
                        _logLines.Add(line);
                    return Json(new JObject { ["Success"] = true });
                case "upload": return Upload(request, body);
            }
            return V3Error("NotFound", $"Unknown method {method} restapi/{string.Join("/", parts)}.", 404);
        }

        #region Sync info and settings

        private IEnumerable<JObject> Organization()
        {
            var org = _seed["organization"] as JObject ?? new JObject { ["id"] = 1, ["name"] = "Organization" };
            yield return new JObject { ["Id"] = org["id"], ["Name"] = org["name"], ["Persons"] = new JArray(Users.Select(PersonOf)) };
        }

        private JObject FormsInfo() => new JObject
        {
            ["Forms"] = JObject.FromObject(_forms.ToDictionary(p => p.Key.ToString(), p => (string)p.Value["name"])),
            ["FormsInfo"] = JObject.FromObject(_forms.ToDictionary(p => p.Key.ToString(),
                p => new JObject { ["StepNames"] = p.Value["steps"] ?? new JArray(), ["IsManager"] = true })),
            ["Fields"] = JObject.FromObject(_forms.ToDictionary(p => p.Key.ToString(), p => p.Value["fields"] ?? new JArray()))
        };

        private Reply GetSyncInfo(JObject user)
        {
            var result = FormsInfo();
            result["Catalogs"] = new JArray(_catalogs.Values.Select(c => new JObject
            {
                ["Id"] = c["Id"], ["Name"] = c["Name"], ["Columns"] = c["Columns"], ["Entries"] = (c["Items"] as JArray)?.Count ?? 0,
                ["CatalogType"] = c["CatalogType"], ["WorkflowColumnIds"] = c["WorkflowColumnIds"], ["SkipWorkflowColumns"] = c["SkipWorkflowColumns"]
            }));
            result["Profile"] = new JObject
            {
                ["Id"] = user["id"], ["FirstName"] = user["firstName"], ["LastName"] = user["lastName"],
                ["Email"] = user["email"] ?? user["login"], ["Locale"] = user["locale"] ?? "en",
                ["OrganizationId"] = (_seed["organization"] as JObject)?["id"] ?? 1,
                ["CanMakeBackup"] = true, ["CanSendLogs"] = true, ["CanSyncUsers"] = true, ["CanSyncCatalogs"] = true,
                ["CanSendADStructure"] = true, ["CanConfigureIntegrations"] = true
            };
            result["Organizations"] = new JArray(Organization());
            return Json(result);
        }

        /// <summary>Settings items whose version is above the one asked for (-1: all).</summary>
        private Reply GetSettings(int version) => Json(new JObject
        {
            ["OrganizationSettings"] = _orgSettings != null && (int)_orgSettings["Version"] > version ? _orgSettings : null,
            ["Catalogs"] = new JArray(_catalogSettings.Values.Where(s => (int)s["Version"] > version)),
            ["Forms"] = new JArray(_formSettings.Values.Where(s => (int)s["Version"] > version))
        });

        /// <summary>Stores each item sent under the version the service gave it, so a later read hands back no
        /// older copy over a change the service made meanwhile.</summary>
        private Reply SetSettings(JObject body)
        {
            if (body["NewOrgSettings"] is JObject org)
            {
                _orgSettings = org;
            }
            foreach (var item in (body["ChangedCatalogsSettings"] as JArray ?? new JArray()).OfType<JObject>())
            {
                _catalogSettings[(int)item["CatalogId"]] = item;
            }
            foreach (var item in (body["ChangedFormsSettings"] as JArray ?? new JArray()).OfType<JObject>())
            {
                _formSettings[(int)item["FormTemplateId"]] = item;
            }
            return Json(new JObject());
        }

        private Reply SyncProcessResult(JObject body)
        {
            body["Received"] = DateTime.UtcNow;
            _syncResults.Add(body);
            var errors = new JArray();
            foreach (var key in new[] { "ADUsersImport", "ADRolesImport" })
                if (body[key] is JObject result && (int?)result["ErrorCode"] > 0 && string.IsNullOrEmpty((string)result["ErrorMessage"]))
                    errors.Add($"{key}: error code {result["ErrorCode"]} without a message.");
            return Json(new JObject { ["IsSuccess"] = errors.Count == 0, ["Errors"] = errors });
        }

        /// <summary>Adds, changes (matched by Id or ExternalId) and blocks org members.</summary>
        private Reply ChangeMembers(JObject body)
        {
            var changed = new JArray();
            foreach (var member in (body["AddedMembers"] as JArray ?? new JArray()).OfType<JObject>())
            {
                member["Id"] = NextId();
                member["IsActive"] = true;
                _members.Add(member);
                changed.Add(member);
            }
            foreach (var member in (body["ChangedMembers"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var existing = FindMember(member);
                if (existing == null) continue;
                existing.Merge(member);
                changed.Add(existing);
            }
            foreach (var member in (body["BlockedMembers"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var existing = FindMember(member);
                if (existing == null) continue;
                existing["IsActive"] = false;
                changed.Add(existing);
            }
            return Json(new JObject { ["Members"] = changed, ["Errors"] = new JArray() });
        }

        private JObject FindMember(JObject member) => _members.FirstOrDefault(m =>
            ((int?)member["Id"] > 0 && (int?)m["Id"] == (int?)member["Id"])
            || (!string.IsNullOrEmpty((string)member["ExternalId"]) && (string)m["ExternalId"] == (string)member["ExternalId"]));

        #endregion

        #region Catalogs

        private Reply GetCatalog(int id)
        {
            if (!_catalogs.TryGetValue(id, out var catalog))
                return V3Error("CatalogNotFound", $"Catalog {id} not found.");
            // Each row carries its key: the value of the first (key) column.
            var data = new JArray(((JArray)catalog["Items"]).OfType<JObject>().Select(i =>
                new JObject(i) { ["Key"] = (i["Values"] as JArray)?.FirstOrDefault() }));
            return Json(new JObject { ["CatalogData"] = new JObject { ["CatalogId"] = id, ["Data"] = data } });
        }

        private Reply AddCatalog(JObject body)
        {
            var name = (string)body["Name"];
            if (string.IsNullOrWhiteSpace(name))
                return V3Error("InvalidCatalog", "Catalog name is empty.");
            var catalog = new JObject
            {
                ["Id"] = NextId(), ["Name"] = name, ["Columns"] = body["Columns"] ?? new JArray(),
                ["CatalogType"] = body["CatalogType"], ["CatalogVendor"] = body["CatalogVendor"], ["Items"] = new JArray()
            };
            _catalogs[(int)catalog["Id"]] = catalog;
            return Json(new JObject { ["Catalog"] = new JObject { ["Id"] = catalog["Id"], ["Name"] = name, ["Columns"] = catalog["Columns"] } });
        }

        /// <summary>Applies added, changed (by Id) and removed (by Id) rows; new headers replace the columns.</summary>
        private Reply SyncCatalog(JObject body)
        {
            var id = (int)body["CatalogId"];
            if (!_catalogs.TryGetValue(id, out var catalog))
                return V3Error("CatalogNotFound", $"Catalog {id} not found.");
            var items = (JArray)catalog["Items"];
            if (body["Headers"] is JArray headers && headers.Count > 0)
                catalog["Columns"] = headers;
            foreach (var removed in (body["Removed"] as JArray ?? new JArray()))
                items.Where(i => (long)i["Id"] == (long)removed["Id"]).ToList().ForEach(i => i.Remove());
            foreach (var change in (body["Changed"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var item = items.OfType<JObject>().FirstOrDefault(i => (long)i["Id"] == (long)change["Id"]);
                if (item == null)
                    return V3Error("CatalogItemNotFound", $"Catalog {id} has no item {change["Id"]}.");
                item["Values"] = change["Values"];
                item["Hash"] = change["Hash"];
            }
            foreach (var added in (body["Added"] as JArray ?? new JArray()).OfType<JObject>())
                items.Add(new JObject { ["Id"] = NextId(), ["Values"] = added["Values"], ["Hash"] = added["Hash"] });
            return Json(new JObject { ["Success"] = true, ["SyncTime"] = DateTime.UtcNow });
        }

        #endregion

        #region Files

        /// <summary>Stores the first part of a multipart upload (or the raw body) under a new guid.</summary>
        private Reply Upload(HttpListenerRequest request, byte[] body)
        {
            var fileName = "file";
            var data = body;
            var contentType = request.ContentType ?? "";
            var boundaryIndex = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (boundaryIndex >= 0)
            {
                var boundary = "--" + contentType.Substring(boundaryIndex + 9).Trim('"');
                var latin = Encoding.GetEncoding(28591);
                var text = latin.GetString(body);
                var start = text.IndexOf(boundary, StringComparison.Ordinal);
                var headerEnd = text.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                var end = text.IndexOf("\r\n" + boundary, headerEnd, StringComparison.Ordinal);
                if (start < 0 || headerEnd < 0 || end < 0)
                    return V3Error("InvalidUpload", "Malformed multipart body.");
                var headers = text.Substring(start, headerEnd - start);
                var nameIndex = headers.IndexOf("filename=\"", StringComparison.OrdinalIgnoreCase);
                if (nameIndex >= 0)
                {
                    var nameEnd = headers.IndexOf('"', nameIndex + 10);
                    fileName = Encoding.UTF8.GetString(latin.GetBytes(headers.Substring(nameIndex + 10, nameEnd - nameIndex - 10)));
                }
                data = latin.GetBytes(text.Substring(headerEnd + 4, end - headerEnd - 4));
            }
            var guid = Guid.NewGuid().ToString();
            string md5;
            using (var hash = MD5.Create())
                md5 = string.Concat(hash.ComputeHash(data).Select(b => b.ToString("x2")));
            _files[guid] = new JObject { ["Id"] = NextId(), ["Guid"] = guid, ["Name"] = fileName, ["Size"] = data.Length, ["MD5Hash"] = md5, ["DownloadUrl"] = BaseUrl + "files/" + guid };
            _fileData[guid] = data;
            return Json(new JObject { ["UploadedFile"] = new JObject { ["UploadedFileId"] = guid } });
        }

        private Reply DownloadFile(string id)
        {
            var key = _fileData.ContainsKey(id) ? id : _files.Values.FirstOrDefault(f => (string)f["Id"] == id)?["Guid"]?.ToString();
            if (key == null || !_fileData.TryGetValue(key, out var data))
                return V4Error("not_found", $"File {id} not found.", 404);
            return new Reply { ContentType = "application/octet-stream", Body = data };
        }

        /// <summary>Attachment (v3 shape) of an uploaded file.</summary>
        private JObject Attachment(string guid) =>
            _files.TryGetValue(guid ?? "", out var file)
                ? new JObject { ["Id"] = file["Id"], ["Name"] = file["Name"], ["Size"] = file["Size"], ["DownloadUrl"] = file["DownloadUrl"], ["MD5Hash"] = file["MD5Hash"] }
                : null;

        #endregion
    }
}
