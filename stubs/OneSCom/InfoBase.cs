// Stand-in for the 1C:Enterprise COM connector and its infobase, for builds and tests here.
// InfoBase: the stored content of one infobase (catalogs, documents, charts of accounts, information
// registers, enumerations, registry data by INN), read from and written back to a JSON data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OneSCom
{
    public sealed class Record
    {
        internal Record(Table table, Guid id)
        {
            Table = table;
            Id = id;
            Fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public Table Table { get; }
        public Guid Id { get; }
        public Dictionary<string, object> Fields { get; }
        V8Ref reference;
        public V8Ref Ref => reference ?? (reference = new V8Ref(Table, this));
    }

    public sealed class Table
    {
        internal Table(InfoBase infoBase, string kind, string name)
        {
            InfoBase = infoBase;
            Kind = kind;
            Name = name;
        }

        public InfoBase InfoBase { get; }
        /// <summary>Справочники, Документы, ПланыСчетов or РегистрыСведений.</summary>
        public string Kind { get; }
        public string Name { get; }
        public List<Record> Rows { get; } = new List<Record>();
        public bool IsDocument => Kind == "Документы";
        V8Ref emptyRef;
        public V8Ref EmptyRef => emptyRef ?? (emptyRef = new V8Ref(this, null));

        public Record Add(Guid? id = null)
        {
            var record = new Record(this, id ?? Guid.NewGuid());
            Rows.Add(record);
            return record;
        }

        /// <summary>The value a field holds before anything is written to it.</summary>
        public object DefaultOf(string field)
        {
            return FieldKinds.DefaultOf(InfoBase, this, field);
        }
    }

    public sealed class InfoBase
    {
        static readonly string[] StoredKinds = { "Справочники", "Документы", "ПланыСчетов", "РегистрыСведений" };

        readonly Dictionary<string, Table> tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, V8EnumManager> enums = new Dictionary<string, V8EnumManager>(StringComparer.OrdinalIgnoreCase);

        public string FilePath { get; }

        /// <summary>Data of the unified state registers by INN (what КонтрагентыФормы answers from).</summary>
        public JObject Registry { get; private set; } = new JObject();

        InfoBase(string filePath)
        {
            FilePath = filePath;
            foreach (var e in FieldKinds.Enumerations)
                enums[e.Key] = new V8EnumManager(e.Key, e.Value);
        }

        public Table GetTable(string kind, string name)
        {
            var key = kind + "." + name;
            // Any kind and name gets a table, made empty on first use, whereas 1C raises an error
            // for a catalog, document, chart of accounts or register that its configuration does
            // not have.
            if (!tables.TryGetValue(key, out var table))
                tables[key] = table = new Table(this, kind, name);
            return table;
        }

        public bool HasTable(string kind, string name) => tables.ContainsKey(kind + "." + name);

        public V8EnumManager GetEnum(string name)
        {
            if (!enums.TryGetValue(name, out var manager))
                throw V8Error.Create("Перечисление не обнаружено (" + name + ")");
            return manager;
        }

        public bool HasEnum(string name) => enums.ContainsKey(name);

        #region Load and save

        static readonly Dictionary<string, InfoBase> Opened = new Dictionary<string, InfoBase>(StringComparer.Ordinal);
        DateTime stamp;

        /// <summary>
        /// Connections of one process share the infobase, as 1C sessions see each other's writes; it is
        /// read again when another process has written the data file since.
        /// </summary>
        public static InfoBase Open(string filePath)
        {
            var fullPath = Path.GetFullPath(filePath);
            lock (Opened)
            {
                if (Opened.TryGetValue(fullPath, out var cached) && cached.stamp == File.GetLastWriteTimeUtc(fullPath))
                    return cached;
                var infoBase = Load(fullPath);
                infoBase.stamp = File.GetLastWriteTimeUtc(fullPath);
                return Opened[fullPath] = infoBase;
            }
        }

        static InfoBase Load(string filePath)
        {
            var infoBase = new InfoBase(filePath);
            JObject root;
            using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(filePath))) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                root = JObject.Load(reader);
            if (root["Перечисления"] is JObject enumsJson)
            {
                foreach (var e in enumsJson.Properties())
                    infoBase.enums[e.Name] = new V8EnumManager(e.Name, ((JArray)e.Value).Select(v => v.Type == JTokenType.Object
                        ? new[] { (string)v["Имя"], (string)v["Синоним"] ?? (string)v["Имя"] }
                        : new[] { (string)v, (string)v }).ToArray());
            }
            if (root["ГосРеестр"] is JObject registry)
                infoBase.Registry = registry;

            var pending = new List<(Dictionary<string, object> target, string field, JToken value, Table table)>();
            foreach (var kind in StoredKinds)
            {
                if (!(root[kind] is JObject kindJson)) continue;
                foreach (var tableJson in kindJson.Properties())
                {
                    var table = infoBase.GetTable(kind, tableJson.Name);
                    var index = 0;
                    foreach (JObject rowJson in (JArray)tableJson.Value)
                    {
                        // A row written without an id gets one derived from its place, so its reference stays the same between reads.
                        var id = rowJson["_id"] != null ? Guid.Parse((string)rowJson["_id"]) : StableId(kind + "." + tableJson.Name + "#" + index);
                        index++;
                        var record = table.Add(id);
                        ReadFields(rowJson, record.Fields, table, pending);
                    }
                }
            }
            // Plain values first, references last, so a reference finds its record by code wherever its table is in the file.
            foreach (var p in pending.OrderBy(x => x.value.Type == JTokenType.String && ((string)x.value).StartsWith("@")))
                p.target[p.field] = infoBase.ReadValue(p.value, p.table, p.field);
            return infoBase;
        }

        static Guid StableId(string key)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key)));
        }

        static void ReadFields(JObject json, Dictionary<string, object> target, Table table, List<(Dictionary<string, object>, string, JToken, Table)> pending)
        {
            foreach (var property in json.Properties())
            {
                if (property.Name == "_id") continue;
                if (property.Value is JArray rows && FieldKinds.IsTabular(property.Name))
                {
                    var list = new List<Dictionary<string, object>>();
                    foreach (JObject rowJson in rows)
                    {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        ReadFields(rowJson, row, table, pending);
                        list.Add(row);
                    }
                    target[property.Name] = list;
                }
                else
                {
                    // References are resolved once every record is loaded.
                    pending.Add((target, property.Name, property.Value, table));
                }
            }
        }

        object ReadValue(JToken token, Table table, string field)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return table.DefaultOf(field);
                case JTokenType.Boolean:
                    return (bool)token;
                case JTokenType.Integer:
                    var number = (long)token;
                    return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : (decimal)number;
                case JTokenType.Float:
                    return (decimal)token;
                case JTokenType.Date:
                    return (DateTime)token;
            }
            var text = (string)token;
            if (text.StartsWith("@"))
                return ResolveReference(text.Substring(1));
            if (FieldKinds.KindOf(field) == FieldKind.Date)
                return string.IsNullOrEmpty(text) ? FieldKinds.EmptyDate : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return text;
        }

        /// <summary>"Справочники.Банки/044525225" (by id, code, number or name) or "Перечисления.СтавкиНДС/НДС20".</summary>
        object ResolveReference(string text)
        {
            var slash = text.IndexOf('/');
            var path = slash < 0 ? text : text.Substring(0, slash);
            var key = slash < 0 ? "" : text.Substring(slash + 1);
            var dot = path.IndexOf('.');
            var kind = path.Substring(0, dot);
            var name = path.Substring(dot + 1);
            if (kind.Equals("Перечисления", StringComparison.OrdinalIgnoreCase))
                return key.Length == 0 ? GetEnum(name).ПустаяСсылка() : GetEnum(name).ValueByName(key);
            var table = GetTable(kind, name);
            if (key.Length == 0) return table.EmptyRef;
            var record = (Guid.TryParse(key, out var id) ? table.Rows.FirstOrDefault(r => r.Id == id) : null)
                         ?? table.Rows.FirstOrDefault(r => FieldKinds.SameText(r.Fields, "Код", key))
                         ?? table.Rows.FirstOrDefault(r => FieldKinds.SameText(r.Fields, "Номер", key))
                         ?? table.Rows.FirstOrDefault(r => FieldKinds.SameText(r.Fields, "Наименование", key));
            return record?.Ref ?? table.EmptyRef;
        }

        /// <summary>Writes the whole infobase back to its data file (a temp file first, then moved over).</summary>
        public void Save()
        {
            // Each call rewrites every stored table, the enumerations and the registry data as one
            // JSON file, unlike 1C, where writing an object stores only that object.
            var root = new JObject();
            foreach (var kind in StoredKinds)
            {
                var kindJson = new JObject();
                foreach (var table in tables.Values.Where(t => t.Kind == kind && t.Rows.Count > 0))
                    kindJson[table.Name] = new JArray(table.Rows.Select(r =>
                    {
                        var json = new JObject { ["_id"] = r.Id.ToString() };
                        WriteFields(r.Fields, json);
                        return json;
                    }));
                root[kind] = kindJson;
            }
            var enumsJson = new JObject();
            foreach (var e in enums.Values)
                enumsJson[e.Name] = new JArray(e.Values.Select(v => new JObject { ["Имя"] = v.Имя, ["Синоним"] = v.Синоним }));
            root["Перечисления"] = enumsJson;
            root["ГосРеестр"] = Registry;
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, root.ToString(Formatting.Indented));
            File.Copy(temp, FilePath, true);
            File.Delete(temp);
            stamp = File.GetLastWriteTimeUtc(FilePath);
        }

        static void WriteFields(Dictionary<string, object> fields, JObject json)
        {
            foreach (var field in fields)
            {
                if (field.Value is List<Dictionary<string, object>> rows)
                {
                    json[field.Key] = new JArray(rows.Select(row =>
                    {
                        var rowJson = new JObject();
                        WriteFields(row, rowJson);
                        return rowJson;
                    }));
                    continue;
                }
                json[field.Key] = WriteValue(field.Value);
            }
        }

        static JToken WriteValue(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case V8Ref r: return r.Record == null ? "@" + r.Table.Kind + "." + r.Table.Name : "@" + r.Table.Kind + "." + r.Table.Name + "/" + r.Record.Id;
                case V8EnumValue e: return "@Перечисления." + e.Manager.Name + (e.Index < 0 ? "" : "/" + e.Имя);
                case DateTime d: return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                case bool b: return b;
                case string s: return s;
                case int i: return i;
                case long l: return l;
                case decimal m: return m;
                case double f: return f;
                default: return value.ToString();
            }
        }

        #endregion
    }
}
