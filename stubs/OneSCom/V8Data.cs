// Stand-in for the 1C:Enterprise COM connector and its infobase, for builds and tests here.
// References, objects, selections and tabular-section rows: everything that has attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OneSCom
{
    /// <summary>Anything with attributes. The real properties serve callers that use reflection (Type.InvokeMember).</summary>
    public abstract class V8Data : V8Dynamic
    {
        protected abstract object ReadField(string name);

        protected abstract void WriteField(string name, object value);

        /// <summary>
        /// Always reports success and hands any name to ReadField; here, unlike 1C, nothing checks
        /// that the object has such an attribute.
        /// </summary>
        protected override bool TryGetField(string name, out object value)
        {
            value = ReadField(Canonical(name));
            return true;
        }

        /// <summary>
        /// Likewise, any name goes to WriteField without checking that the attribute exists.
        /// </summary>
        protected override bool TrySetField(string name, object value)
        {
            WriteField(Canonical(name), value);
            return true;
        }

        /// <summary>English names of the standard attributes.</summary>
        internal static string Canonical(string name)
        {
            // Only these six English names are translated. 1C also accepts English names for its
            // other standard attributes, but here those names pass through unchanged.
            switch (name.ToLowerInvariant())
            {
                case "code": return "Код";
                case "description": return "Наименование";
                case "number": return "Номер";
                case "date": return "Дата";
                case "ref": return "Ссылка";
                case "deletionmark": return "ПометкаУдаления";
                default: return name;
            }
        }

        public object ЭтоУниверсальныйДокумент { get => ReadField(nameof(ЭтоУниверсальныйДокумент)); set => WriteField(nameof(ЭтоУниверсальныйДокумент), value); }
        public object ПометкаУдаления { get => ReadField(nameof(ПометкаУдаления)); set => WriteField(nameof(ПометкаУдаления), value); }
        public object КодВидаОперации { get => ReadField(nameof(КодВидаОперации)); set => WriteField(nameof(КодВидаОперации), value); }
        public object КодСпособаВыставления { get => ReadField(nameof(КодСпособаВыставления)); set => WriteField(nameof(КодСпособаВыставления), value); }
        public object ЮридическоеФизическоеЛицо { get => ReadField(nameof(ЮридическоеФизическоеЛицо)); set => WriteField(nameof(ЮридическоеФизическоеЛицо), value); }
        public object ИндивидуальныйПредприниматель { get => ReadField(nameof(ИндивидуальныйПредприниматель)); set => WriteField(nameof(ИндивидуальныйПредприниматель), value); }

        internal static object Stored(Table table, string field, Dictionary<string, object> fields)
        {
            if (fields != null && fields.TryGetValue(field, out var value))
                return value is List<Dictionary<string, object>> rows ? new V8Tabular(table, rows, true) : value;
            var def = table.DefaultOf(field);
            return def is List<Dictionary<string, object>> empty ? new V8Tabular(table, empty, true) : def;
        }

        /// <summary>A value as it is stored in an attribute: Неопределено becomes the attribute's empty value.</summary>
        internal static object ToStored(Table table, string field, object value)
        {
            if (value == null) return table.DefaultOf(field);
            switch (FieldKinds.KindOf(field))
            {
                case FieldKind.Bool: return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case FieldKind.Number:
                    return value is int ? value : (object)Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                case FieldKind.String:
                    return value is string || value is V8Data || value is V8EnumValue ? value : Convert.ToString(value, CultureInfo.InvariantCulture);
                default: return value;
            }
        }
    }

    /// <summary>A reference (Ссылка) to a catalog item or document; the empty reference has no record.</summary>
    public sealed class V8Ref : V8Data
    {
        internal V8Ref(Table table, Record record)
        {
            Table = table;
            Record = record;
        }

        public Table Table { get; }
        public Record Record { get; }

        protected override object ReadField(string name)
        {
            if (name.Equals("Ссылка", StringComparison.OrdinalIgnoreCase)) return this;
            return Stored(Table, name, Record?.Fields);
        }

        protected override void WriteField(string name, object value)
        {
            throw V8Error.Create("Поле объекта недоступно для записи (" + name + ")");
        }

        public bool Пустая() => Record == null;

        public V8Object ПолучитьОбъект()
        {
            if (Record == null) throw V8Error.Create("Ссылка пустая: объект не может быть получен");
            return new V8Object(Table, Record);
        }

        public V8Uuid УникальныйИдентификатор() => new V8Uuid(Record?.Id ?? Guid.Empty);

        public override string ToString()
        {
            if (Record == null) return "";
            if (Table.IsDocument)
                return Table.Name + " " + ReadField("Номер") + " от " + ((DateTime)ReadField("Дата")).ToString("dd.MM.yyyy HH:mm:ss");
            return Convert.ToString(ReadField("Наименование"));
        }
    }

    /// <summary>A catalog item or document being edited (СоздатьЭлемент, СоздатьДокумент, ПолучитьОбъект).</summary>
    public sealed class V8Object : V8Data
    {
        readonly Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal V8Object(Table table, Record record)
        {
            Table = table;
            Record = record;
            if (record != null)
                foreach (var field in record.Fields)
                    fields[field.Key] = field.Value is List<Dictionary<string, object>> rows ? new V8Tabular(table, Copy(rows), false) : field.Value;
        }

        public Table Table { get; }
        public Record Record { get; private set; }

        protected override object ReadField(string name)
        {
            if (name.Equals("Ссылка", StringComparison.OrdinalIgnoreCase)) return Record?.Ref ?? Table.EmptyRef;
            if (fields.TryGetValue(name, out var value)) return value;
            if (FieldKinds.IsTabular(name))
                return fields[name] = new V8Tabular(Table, new List<Dictionary<string, object>>(), false);
            return Table.DefaultOf(name);
        }

        protected override void WriteField(string name, object value)
        {
            if (FieldKinds.IsTabular(name) || name.Equals("Ссылка", StringComparison.OrdinalIgnoreCase))
                throw V8Error.Create("Поле объекта недоступно для записи (" + name + ")");
            fields[name] = ToStored(Table, name, value);
        }

        /// <summary>Writes the object into the infobase: numbers/codes a new one, refuses a duplicate number or code.</summary>
        public void Записать()
        {
            var infoBase = Table.InfoBase;
            if (Table.IsDocument)
            {
                var date = fields.TryGetValue("Дата", out var d) && d is DateTime dt && dt > FieldKinds.EmptyDate ? dt : DateTime.Now;
                fields["Дата"] = date;
                var number = (fields.TryGetValue("Номер", out var n) ? Convert.ToString(n) : "")?.Trim();
                // Numbers are unique within a calendar year. A new number uses the default "0000-"
                // prefix and six digits when that year has no numbered document yet. In 1C, the
                // numbering period, length and prefix come from the document's configuration.
                if (string.IsNullOrEmpty(number))
                    fields["Номер"] = Numbering.Next(Table, "Номер", r => r.Fields.TryGetValue("Дата", out var rd) && rd is DateTime rdt && rdt.Year == date.Year, "0000-", 6);
                else if (Table.Rows.Any(r => r != Record && FieldKinds.SameText(r.Fields, "Номер", number)
                                             && r.Fields.TryGetValue("Дата", out var rd) && rd is DateTime rdt && rdt.Year == date.Year))
                    throw V8Error.Create($"Номер документа \"{number}\" не уникален! ({Table.Name})");
            }
            else if (Table.Kind == "Справочники" || Table.Kind == "ПланыСчетов")
            {
                var code = (fields.TryGetValue("Код", out var c) ? Convert.ToString(c) : "")?.Trim();
                // Codes are unique across the whole table and default to nine digits. In 1C, code
                // uniqueness, length and series (for example, per parent) are set in the
                // configuration.
                if (string.IsNullOrEmpty(code))
                    fields["Код"] = Numbering.Next(Table, "Код", r => true, "", 9);
                else if (Table.Rows.Any(r => r != Record && FieldKinds.SameText(r.Fields, "Код", code)))
                    throw V8Error.Create($"Значение поля \"Код\" не уникально! ({Table.Name}: {code})");
            }
            if (Record == null)
                Record = Table.Add();
            Record.Fields.Clear();
            foreach (var field in fields)
                Record.Fields[field.Key] = field.Value is V8Tabular tabular ? Copy(tabular.Rows) : field.Value;
            infoBase.Save();
        }

        /// <summary>Fills a new document from its basis (СчетФактураВыданный from a sale).</summary>
        public void Заполнить(object basis)
        {
            // Copies a fixed list of attributes, sums the basis's Услуги rows and always sets
            // КодВидаОперации to "01". 1C instead runs the configuration's ОбработкаЗаполнения
            // handler, which may also accept a basis that is not a reference, where this stub
            // throws.
            if (!(basis is V8Ref basisRef) || basisRef.Record == null)
                throw V8Error.Create("Не указан документ-основание");
            fields["ДокументОснование"] = basisRef;
            foreach (var name in new[] { "Организация", "Контрагент", "ДоговорКонтрагента", "ВалютаДокумента", "СуммаДокумента" })
                if (basisRef.Record.Fields.TryGetValue(name, out var value))
                    fields[name] = value;
            var services = basisRef.Record.Fields.TryGetValue("Услуги", out var rows) ? (List<Dictionary<string, object>>)rows : new List<Dictionary<string, object>>();
            fields["СуммаДокумента"] = services.Sum(r => r.TryGetValue("Сумма", out var s) ? Convert.ToDecimal(s) : 0m);
            fields["СуммаНДС"] = services.Sum(r => r.TryGetValue("СуммаНДС", out var s) ? Convert.ToDecimal(s) : 0m);
            fields["Дата"] = basisRef.Record.Fields.TryGetValue("Дата", out var date) ? date : DateTime.Now;
            fields["КодВидаОперации"] = "01";
        }

        internal static List<Dictionary<string, object>> Copy(List<Dictionary<string, object>> rows)
        {
            return rows.Select(r => new Dictionary<string, object>(r, StringComparer.OrdinalIgnoreCase)).ToList();
        }
    }

    static class Numbering
    {
        /// <summary>Next code or number: the highest numeric tail among the rows plus one, keeping the prefix.</summary>
        internal static string Next(Table table, string field, Func<Record, bool> scope, string defaultPrefix, int digits)
        {
            long max = 0;
            string prefix = defaultPrefix;
            foreach (var row in table.Rows.Where(scope))
            {
                var text = (row.Fields.TryGetValue(field, out var v) ? Convert.ToString(v) : "")?.Trim() ?? "";
                int i = text.Length;
                while (i > 0 && char.IsDigit(text[i - 1])) i--;
                if (i == text.Length || text.Length - i > 18) continue;
                var value = long.Parse(text.Substring(i), CultureInfo.InvariantCulture);
                if (value >= max)
                {
                    max = value;
                    prefix = text.Substring(0, i);
                    digits = text.Length - i;
                }
            }
            return prefix + (max + 1).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        }
    }

    /// <summary>Result of Выбрать(): Следующий() moves to the next row, attributes read the current one.</summary>
    public sealed class V8Selection : V8Data
    {
        readonly Table table;
        readonly List<Record> rows;
        int position = -1;

        internal V8Selection(Table table, IEnumerable<Record> rows)
        {
            this.table = table;
            this.rows = rows.ToList();
        }

        Record Current => position >= 0 && position < rows.Count ? rows[position] : throw V8Error.Create("Выборка не спозиционирована");

        public bool Следующий() => ++position < rows.Count;

        protected override object ReadField(string name)
        {
            if (name.Equals("Ссылка", StringComparison.OrdinalIgnoreCase)) return Current.Ref;
            return Stored(table, name, Current.Fields);
        }

        protected override void WriteField(string name, object value)
        {
            throw V8Error.Create("Поле выборки недоступно для записи (" + name + ")");
        }

        public V8Object ПолучитьОбъект() => new V8Object(table, Current);
    }

    /// <summary>A tabular section (КонтактнаяИнформация, Услуги).</summary>
    public sealed class V8Tabular : V8Dynamic, IEnumerable
    {
        readonly Table table;
        readonly bool readOnly;

        internal V8Tabular(Table table, List<Dictionary<string, object>> rows, bool readOnly)
        {
            this.table = table;
            Rows = rows;
            this.readOnly = readOnly;
        }

        internal List<Dictionary<string, object>> Rows { get; }

        public V8Row Добавить()
        {
            if (readOnly) throw V8Error.Create("Табличная часть недоступна для записи");
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Rows.Add(row);
            return new V8Row(table, row, false);
        }

        public int Количество() => Rows.Count;

        public V8Row Получить(object index) => new V8Row(table, Rows[Convert.ToInt32(index)], readOnly);

        public void Удалить(object row)
        {
            if (readOnly) throw V8Error.Create("Табличная часть недоступна для записи");
            if (row is V8Row r) Rows.Remove(r.Fields);
            else Rows.RemoveAt(Convert.ToInt32(row));
        }

        public IEnumerator GetEnumerator() => Rows.Select(r => new V8Row(table, r, readOnly)).ToList().GetEnumerator();
    }

    public sealed class V8Row : V8Data
    {
        readonly Table table;
        readonly bool readOnly;

        internal V8Row(Table table, Dictionary<string, object> fields, bool readOnly)
        {
            this.table = table;
            Fields = fields;
            this.readOnly = readOnly;
        }

        internal Dictionary<string, object> Fields { get; }

        /// <summary>
        /// НомерСтроки is not derived from the row's position here, as it is in 1C; it reads as
        /// whatever Stored finds for that name.
        /// </summary>
        protected override object ReadField(string name) => Stored(table, name, Fields);

        protected override void WriteField(string name, object value)
        {
            if (readOnly) throw V8Error.Create("Поле недоступно для записи (" + name + ")");
            Fields[name] = ToStored(table, name, value);
        }
    }

    public sealed class V8Uuid
    {
        public V8Uuid(Guid value) { Value = value; }
        public Guid Value { get; }
        public override string ToString() => Value.ToString();
    }

    public sealed class V8Binary
    {
        public V8Binary(byte[] data) { Data = data; }
        public byte[] Data { get; }
    }
}
