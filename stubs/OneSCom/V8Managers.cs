// Stand-in for the 1C:Enterprise COM connector and its infobase, for builds and tests here.
// Managers (Справочники.X, Документы.X, ПланыСчетов.X, РегистрыСведений.X, Перечисления.X), their
// collections, and the metadata the callers read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OneSCom
{
    public class V8CatalogManager : V8Dynamic
    {
        /// <summary>Predefined items of the configuration, created on first use: table → name → (Наименование, Тип).</summary>
        static readonly Dictionary<string, Dictionary<string, string>> PredefinedItems = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["ВидыКонтактнойИнформации"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ЮрАдресКонтрагента"] = "Юридический адрес",
                ["ЮрАдресОрганизации"] = "Юридический адрес организации",
                ["АдресПоПропискеФизическиеЛица"] = "Адрес по прописке",
            },
        };

        internal V8CatalogManager(Table table)
        {
            Table = table;
        }

        internal Table Table { get; }

        IEnumerable<Record> Items => Table.Rows;

        /// <summary>
        /// Takes only parent and owner. 1C's Выбрать also accepts a filter and an order, and a call
        /// that passes them fails here with "Метод объекта не обнаружен".
        /// </summary>
        public V8Selection Выбрать(object parent = null, object owner = null)
        {
            var rows = Items;
            if (parent is V8Ref parentRef)
                rows = rows.Where(r => FieldKinds.SameValue(V8Data.Stored(Table, "Родитель", r.Fields), parentRef));
            if (owner is V8Ref ownerRef)
                rows = rows.Where(r => FieldKinds.SameValue(r.Fields.TryGetValue("Владелец", out var o) ? o : null, ownerRef));
            return new V8Selection(Table, rows.OrderBy(r => Convert.ToString(r.Fields.TryGetValue("Код", out var c) ? c : ""), StringComparer.Ordinal));
        }

        public V8Ref НайтиПоКоду(object code)
        {
            var text = Convert.ToString(code)?.Trim() ?? "";
            return Items.FirstOrDefault(r => FieldKinds.SameText(r.Fields, "Код", text))?.Ref ?? Table.EmptyRef;
        }

        /// <summary>Exact match when asked, otherwise the first item whose name starts with the text (case ignored).</summary>
        public V8Ref НайтиПоНаименованию(object name, object exact = null)
        {
            var text = Convert.ToString(name) ?? "";
            if (text.Length == 0) return Table.EmptyRef;
            bool isExact = exact is bool b && b;
            return Items.FirstOrDefault(r => r.Fields.TryGetValue("Наименование", out var n) && n is string s
                                             && (isExact ? string.Equals(s.TrimEnd(), text.TrimEnd(), StringComparison.OrdinalIgnoreCase)
                                                         : s.StartsWith(text, StringComparison.OrdinalIgnoreCase)))?.Ref ?? Table.EmptyRef;
        }

        public V8Ref НайтиПоРеквизиту(object attribute, object value)
        {
            var name = Convert.ToString(attribute);
            if (value == null) return Table.EmptyRef;
            return Items.FirstOrDefault(r => FieldKinds.SameValue(V8Data.Stored(Table, name, r.Fields), value))?.Ref ?? Table.EmptyRef;
        }

        public V8Object СоздатьЭлемент() => new V8Object(Table, null);

        public V8Ref ПустаяСсылка() => Table.EmptyRef;

        /// <summary>Predefined items are reached by name (Справочники.ВидыКонтактнойИнформации.ЮрАдресКонтрагента).</summary>
        protected override bool TryGetField(string name, out object value)
        {
            value = Predefined(name);
            return value != null;
        }

        protected V8Ref Predefined(string name)
        {
            var record = Items.FirstOrDefault(r => FieldKinds.SameText(r.Fields, "ИмяПредопределенныхДанных", name));
            // Predefined items are created in the table on first access, only for the names listed
            // in PredefinedItems, and each gets Тип set to the Адрес value. In 1C, predefined
            // items come from the configuration and exist before any access.
            if (record == null && PredefinedItems.TryGetValue(Table.Name, out var items) && items.TryGetValue(name, out var description))
            {
                record = Table.Add();
                record.Fields["ИмяПредопределенныхДанных"] = name;
                record.Fields["Код"] = Numbering.Next(Table, "Код", r => true, "", 9);
                record.Fields["Наименование"] = description;
                record.Fields["Тип"] = Table.InfoBase.GetEnum("ТипыКонтактнойИнформации").ValueByName("Адрес");
            }
            return record?.Ref;
        }
    }

    public sealed class V8ContactKindsManager : V8CatalogManager
    {
        internal V8ContactKindsManager(Table table) : base(table) { }

        public object ЮрАдресКонтрагента => Predefined(nameof(ЮрАдресКонтрагента));
        public object ЮрАдресОрганизации => Predefined(nameof(ЮрАдресОрганизации));
    }

    public sealed class V8DocumentManager : V8Dynamic
    {
        internal V8DocumentManager(Table table)
        {
            Table = table;
        }

        internal Table Table { get; }

        public V8Object СоздатьДокумент() => new V8Object(Table, null);

        public V8Selection Выбрать() => new V8Selection(Table, Table.Rows.OrderBy(r => V8Data.Stored(Table, "Дата", r.Fields)));

        /// <summary>Document numbers are unique within a year: the year of the date given.</summary>
        public V8Ref НайтиПоНомеру(object number, object date = null)
        {
            // The numbering period is always the calendar year here. In 1C it is set per document
            // in the configuration and may be none, a quarter, a month or a day.
            var text = Convert.ToString(number)?.Trim() ?? "";
            var year = date is DateTime d && d > FieldKinds.EmptyDate ? d.Year : (int?)null;
            return Table.Rows.FirstOrDefault(r => FieldKinds.SameText(r.Fields, "Номер", text)
                                                  && (year == null || V8Data.Stored(Table, "Дата", r.Fields) is DateTime rd && rd.Year == year))?.Ref
                   ?? Table.EmptyRef;
        }

        public V8Ref НайтиПоРеквизиту(object attribute, object value)
        {
            var name = Convert.ToString(attribute);
            return Table.Rows.FirstOrDefault(r => FieldKinds.SameValue(V8Data.Stored(Table, name, r.Fields), value))?.Ref ?? Table.EmptyRef;
        }

        public V8Ref ПустаяСсылка() => Table.EmptyRef;

        /// <summary>Fills each print form of the collection with a spreadsheet built from the documents.</summary>
        public void Печать(object references, object outputInfo, object printForms, object printObjects, object parameters)
        {
            var refs = ((V8Array)references).Items.OfType<V8Ref>().Where(r => r.Record != null).ToList();
            foreach (V8Structure form in (V8PrintForms)printForms)
            {
                var document = PrintForms.Build(Table, Convert.ToString(form.Get("ИмяМакета")), refs);
                form.Set("ТабличныйДокумент", document);
                if (printObjects is V8ValueList list)
                    foreach (var r in refs) list.Добавить(r, Convert.ToString(form.Get("ИмяМакета")));
            }
        }
    }

    public sealed class V8RegisterManager : V8Dynamic
    {
        readonly Table table;

        internal V8RegisterManager(Table table)
        {
            this.table = table;
        }

        /// <summary>
        /// Takes no filter or order, unlike 1C's information register Выбрать, and returns the rows
        /// in the order of Table.Rows.
        /// </summary>
        public V8Selection Выбрать() => new V8Selection(table, table.Rows);
    }

    /// <summary>Справочники, Документы, ПланыСчетов, РегистрыСведений: a manager per name.</summary>
    public class V8Managers : V8Dynamic
    {
        readonly InfoBase infoBase;
        readonly string kind;
        readonly Dictionary<string, V8Dynamic> managers = new Dictionary<string, V8Dynamic>(StringComparer.OrdinalIgnoreCase);

        internal V8Managers(InfoBase infoBase, string kind)
        {
            this.infoBase = infoBase;
            this.kind = kind;
        }

        protected V8Dynamic Manager(string name)
        {
            if (!managers.TryGetValue(name, out var manager))
            {
                var table = infoBase.GetTable(kind, name);
                switch (kind)
                {
                    case "Документы": manager = new V8DocumentManager(table); break;
                    case "РегистрыСведений": manager = new V8RegisterManager(table); break;
                    default: manager = name.Equals("ВидыКонтактнойИнформации", StringComparison.OrdinalIgnoreCase) ? new V8ContactKindsManager(table) : new V8CatalogManager(table); break;
                }
                managers[name] = manager;
            }
            return manager;
        }

        protected override bool TryGetField(string name, out object value)
        {
            // Any name yields a manager over a table of this kind. 1C raises an error for an
            // object that the configuration does not have.
            value = Manager(name);
            return true;
        }
    }

    public sealed class V8Catalogs : V8Managers
    {
        internal V8Catalogs(InfoBase infoBase) : base(infoBase, "Справочники") { }

        public object Контрагенты => Manager(nameof(Контрагенты));
        public object ВидыКонтактнойИнформации => Manager(nameof(ВидыКонтактнойИнформации));
    }

    public sealed class V8Documents : V8Managers
    {
        internal V8Documents(InfoBase infoBase) : base(infoBase, "Документы") { }

        public object РеализацияТоваровУслуг => Manager(nameof(РеализацияТоваровУслуг));
        public object СчетФактураВыданный => Manager(nameof(СчетФактураВыданный));
    }

    public sealed class V8Enums : V8Dynamic
    {
        readonly InfoBase infoBase;

        internal V8Enums(InfoBase infoBase)
        {
            this.infoBase = infoBase;
        }

        public object ЮридическоеФизическоеЛицо => infoBase.GetEnum(nameof(ЮридическоеФизическоеЛицо));

        protected override bool TryGetField(string name, out object value)
        {
            value = infoBase.HasEnum(name) ? infoBase.GetEnum(name) : null;
            return value != null;
        }
    }

    #region Enumerations

    public class V8EnumManager : V8Dynamic
    {
        internal V8EnumManager(string name, string[][] values)
        {
            Name = name;
            Values = values.Select((v, i) => new V8EnumValue(this, i, v[0], v.Length > 1 ? v[1] : v[0])).ToList();
            Empty = new V8EnumValue(this, -1, "", "");
        }

        public string Name { get; }
        internal List<V8EnumValue> Values { get; }
        internal V8EnumValue Empty { get; }

        internal V8EnumValue ValueByName(string name)
        {
            return Values.FirstOrDefault(v => v.Имя.Equals(name, StringComparison.OrdinalIgnoreCase))
                   ?? throw V8Error.Create("Значение перечисления не найдено (" + Name + "." + name + ")");
        }

        public V8EnumValue ПустаяСсылка() => Empty;

        public V8EnumValue Получить(object index) => Values[Convert.ToInt32(index)];

        public int Индекс(object value) => value is V8EnumValue e ? e.Index : -1;

        public object ЮридическоеЛицо => ValueByName(nameof(ЮридическоеЛицо));
        public object ФизическоеЛицо => ValueByName(nameof(ФизическоеЛицо));

        protected override bool TryGetField(string name, out object value)
        {
            value = ValueByName(name);
            return true;
        }
    }

    public sealed class V8EnumValue : V8Dynamic
    {
        internal V8EnumValue(V8EnumManager manager, int index, string name, string synonym)
        {
            Manager = manager;
            Index = index;
            Имя = name;
            Синоним = synonym;
        }

        public V8EnumManager Manager { get; }
        public int Index { get; }
        public string Имя { get; }
        public string Синоним { get; }

        public bool Пустая() => Index < 0;

        public V8EnumMetadata Метаданные() => new V8EnumMetadata(Manager);

        public override string ToString() => Синоним;
    }

    public sealed class V8EnumMetadata : V8Dynamic
    {
        internal V8EnumMetadata(V8EnumManager manager)
        {
            ЗначенияПеречисления = new V8EnumValuesMetadata(manager);
        }

        public V8EnumValuesMetadata ЗначенияПеречисления { get; }
    }

    public sealed class V8EnumValuesMetadata : V8Dynamic
    {
        readonly V8EnumManager manager;

        internal V8EnumValuesMetadata(V8EnumManager manager)
        {
            this.manager = manager;
        }

        /// <summary>The metadata object of the value with that name, or Неопределено.</summary>
        public object Найти(object name)
        {
            var index = manager.Values.FindIndex(v => v.Имя.Equals(Convert.ToString(name), StringComparison.OrdinalIgnoreCase));
            return index < 0 ? null : Получить(index);
        }

        public int Индекс(object item) => item is V8EnumValueMetadata m ? m.Index : -1;

        public int Количество() => manager.Values.Count;

        public V8EnumValueMetadata Получить(object index)
        {
            var value = manager.Values[Convert.ToInt32(index)];
            return new V8EnumValueMetadata(value.Index, value.Имя, value.Синоним);
        }
    }

    public sealed class V8EnumValueMetadata : V8Dynamic
    {
        internal V8EnumValueMetadata(int index, string name, string synonym)
        {
            Index = index;
            Имя = name;
            Синоним = synonym;
        }

        internal int Index { get; }
        public string Имя { get; }
        public string Синоним { get; }
    }

    #endregion

    #region Metadata

    public sealed class V8Metadata : V8Dynamic
    {
        public V8MetadataCatalogs Справочники { get; } = new V8MetadataCatalogs();
    }

    public sealed class V8MetadataCatalogs : V8Dynamic
    {
        public V8CatalogMetadata Контрагенты => new V8CatalogMetadata(nameof(Контрагенты));

        protected override bool TryGetField(string name, out object value)
        {
            // Any name yields catalog metadata, with no attributes when FieldKinds lists none for
            // it. 1C raises an error for a catalog that does not exist.
            value = new V8CatalogMetadata(name);
            return true;
        }
    }

    public sealed class V8CatalogMetadata : V8Dynamic
    {
        internal V8CatalogMetadata(string name)
        {
            Имя = name;
            Реквизиты = new V8AttributesMetadata(FieldKinds.CatalogAttributes.TryGetValue(name, out var attributes) ? attributes : new string[0]);
        }

        public string Имя { get; }
        public V8AttributesMetadata Реквизиты { get; }
    }

    public sealed class V8AttributesMetadata : V8Dynamic
    {
        readonly string[] names;

        internal V8AttributesMetadata(string[] names)
        {
            this.names = names;
        }

        /// <summary>The attribute's metadata (its name) or Неопределено.</summary>
        public object Найти(object name)
        {
            var found = names.FirstOrDefault(n => n.Equals(Convert.ToString(name), StringComparison.OrdinalIgnoreCase));
            // The attribute's metadata here carries only its name, given as both Имя and Синоним,
            // and its position. 1C's attribute metadata also has its type and a synonym set in the
            // configuration.
            return found == null ? null : new V8EnumValueMetadata(Array.IndexOf(names, found), found, found);
        }

        public int Количество() => names.Length;
    }

    #endregion
}
