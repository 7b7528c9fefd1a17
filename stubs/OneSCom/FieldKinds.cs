// Stand-in for the 1C:Enterprise COM connector and its infobase, for builds and tests here.
// FieldKinds: the stand-in's configuration: the type of each attribute it knows (so an unfilled
// attribute reads as 1C would give it: false, an empty date, 0, an empty reference, an empty enum
// value or an empty string) and the enumerations with their values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OneSCom
{
    public enum FieldKind { String, Bool, Date, Number, Ref, Enum, Tabular }

    public static class FieldKinds
    {
        /// <summary>1C's empty date (0001-01-01).</summary>
        public static readonly DateTime EmptyDate = new DateTime(1, 1, 1);

        static readonly HashSet<string> Bools = Set("ПометкаУдаления", "ЭтоГруппа", "ОбособленноеПодразделение", "ГосударственныйОрган",
            "ИндивидуальныйПредприниматель", "ВАрхиве", "ОсновноеРабочееМестоВОрганизации", "ОформленПоТрудовомуДоговору",
            "ЯвляетсяДокументомУдостоверяющимЛичность", "ЭтоУниверсальныйДокумент", "СуммаВключаетНДС", "Проведен");

        static readonly HashSet<string> Dates = Set("Дата", "ДатаРождения", "ДатаУвольнения", "ДатаПриема", "Начало", "Окончание", "ДатаВыдачи",
            "СрокДействия", "Период", "ДатаОстатка", "РабочийГодНачало", "РабочийГодОкончание", "ДействуетС");

        static readonly HashSet<string> Numbers = Set("СуммаДокумента", "СуммаНДС", "Сумма", "Количество", "КоличествоДней", "Цена",
            "ОчередностьПлатежа", "КодСпособаВыставления");

        static readonly HashSet<string> Tabulars = Set("КонтактнаяИнформация", "Услуги", "Товары");

        /// <summary>Reference attributes and the catalog (kind.name) they point to; "" = the object's own table.</summary>
        static readonly Dictionary<string, string> Refs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Родитель"] = "",
            ["Организация"] = "Справочники.Организации", ["ТекущаяОрганизация"] = "Справочники.Организации",
            ["Контрагент"] = "Справочники.Контрагенты",
            ["СчетОрганизации"] = "Справочники.БанковскиеСчета", ["СчетКонтрагента"] = "Справочники.БанковскиеСчета",
            ["ОсновнойБанковскийСчет"] = "Справочники.БанковскиеСчета", ["БанковскийСчетОрганизации"] = "Справочники.БанковскиеСчета",
            ["ВалютаДокумента"] = "Справочники.Валюты", ["ВалютаДенежныхСредств"] = "Справочники.Валюты", ["ВалютаВзаиморасчетов"] = "Справочники.Валюты",
            ["Банк"] = "Справочники.Банки",
            ["Сотрудник"] = "Справочники.Сотрудники",
            ["ФизическоеЛицо"] = "Справочники.ФизическиеЛица", ["Физлицо"] = "Справочники.ФизическиеЛица", ["Руководитель"] = "Справочники.ФизическиеЛица",
            ["ТекущееПодразделение"] = "Справочники.ПодразделенияОрганизаций", ["Подразделение"] = "Справочники.ПодразделенияОрганизаций",
            ["ТекущаяДолжность"] = "Справочники.Должности", ["Должность"] = "Справочники.Должности", ["ДолжностьРуководителя"] = "Справочники.Должности",
            ["ДолжностьПоШтатномуРасписанию"] = "Справочники.ШтатноеРасписание",
            ["ГрафикРаботы"] = "Справочники.ГрафикиРаботыСотрудников",
            ["ПроизводственныйКалендарь"] = "Справочники.ПроизводственныеКалендари",
            ["ДоговорКонтрагента"] = "Справочники.ДоговорыКонтрагентов",
            ["Номенклатура"] = "Справочники.Номенклатура",
            ["Субконто"] = "Справочники.НоменклатурныеГруппы",
            ["Вид"] = "Справочники.ВидыКонтактнойИнформации",
            ["СчетУчетаРасчетовСКонтрагентом"] = "ПланыСчетов.Хозрасчетный", ["СчетУчетаРасчетовПоАвансам"] = "ПланыСчетов.Хозрасчетный",
            ["СчетДоходов"] = "ПланыСчетов.Хозрасчетный", ["СчетРасходов"] = "ПланыСчетов.Хозрасчетный", ["СчетУчетаНДСПоРеализации"] = "ПланыСчетов.Хозрасчетный",
            ["ДокументОснование"] = "Документы.РеализацияТоваровУслуг",
        };

        /// <summary>Enumeration attributes and their enumeration.</summary>
        static readonly Dictionary<string, string> EnumFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["СтавкаНДС"] = "СтавкиНДС",
            ["СпособЗачетаАвансов"] = "СпособыЗачетаАвансов",
            ["ЮридическоеФизическоеЛицо"] = "ЮридическоеФизическоеЛицо",
            ["ВидГосударственногоОргана"] = "ВидыГосударственныхОрганов",
            ["ВидДоговора"] = "ВидыДоговоровКонтрагентов",
            ["ПолРуководителяКонтрагента"] = "ПолФизическогоЛица",
            ["СпособВыставленияДокументов"] = "СпособыВыставленияДокументов",
            ["Тип"] = "ТипыКонтактнойИнформации",
        };

        /// <summary>ВидОперации depends on the document.</summary>
        static readonly Dictionary<string, string> OperationKinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ПлатежноеПоручение"] = "ВидыОперацийСписаниеДенежныхСредств",
            ["РеализацияТоваровУслуг"] = "ВидыОперацийРеализацияТоваров",
        };

        /// <summary>Enumerations of the configuration: name → (Имя, Синоним) of each value in order.</summary>
        public static readonly Dictionary<string, string[][]> Enumerations = new Dictionary<string, string[][]>(StringComparer.OrdinalIgnoreCase)
        {
            ["СтавкиНДС"] = Values("НДС20:20%", "НДС10:10%", "НДС0:0%", "БезНДС:Без НДС", "НДС20_120:20% / 120%", "НДС10_110:10% / 110%", "НДС18:18%"),
            ["ВидыОперацийСписаниеДенежныхСредств"] = Values("ОплатаПоставщику:Оплата поставщику", "ВозвратПокупателю:Возврат покупателю",
                "ПеречислениеНалога:Уплата налога", "ПрочееСписание:Прочее списание"),
            ["ВидыОперацийРеализацияТоваров"] = Values("Товары:Продажа, комиссия", "Услуги:Услуги", "ТоварыУслуги:Товары, услуги, комиссия"),
            ["СпособыЗачетаАвансов"] = Values("Автоматически:Автоматически", "НеЗачитывать:Не зачитывать", "ПоДокументу:По документу"),
            ["ПолФизическогоЛица"] = Values("Мужской:Мужской", "Женский:Женский"),
            ["ВидыДоговоровКонтрагентов"] = Values("СПоставщиком:С поставщиком", "СПокупателем:С покупателем", "Прочее:Прочее"),
            ["СпособыВыставленияДокументов"] = Values("Автоматически:Автоматически", "Вручную:Вручную"),
            ["ВидыГосударственныхОрганов"] = Values("НалоговыйОрган:Налоговый орган", "ОрганФСС:Орган ФСС", "ОрганПФР:Орган ПФР", "Прочий:Прочий"),
            ["ЮридическоеФизическоеЛицо"] = Values("ЮридическоеЛицо:Юридическое лицо", "ФизическоеЛицо:Физическое лицо"),
            ["ТипыКонтактнойИнформации"] = Values("Адрес:Адрес", "Телефон:Телефон", "АдресЭлектроннойПочты:Адрес электронной почты"),
        };

        /// <summary>Attributes of catalogs (Метаданные.Справочники.X.Реквизиты).</summary>
        public static readonly Dictionary<string, string[]> CatalogAttributes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Контрагенты"] = new[] { "НаименованиеПолное", "ИНН", "КПП", "РегистрационныйНомер", "ЮридическоеФизическоеЛицо", "ИндивидуальныйПредприниматель",
                "ОбособленноеПодразделение", "ГосударственныйОрган", "ВидГосударственногоОргана", "КодГосударственногоОргана", "ОсновнойБанковскийСчет" },
        };

        static string[][] Values(params string[] items) => items.Select(i => i.Split(':')).ToArray();

        static HashSet<string> Set(params string[] names) => new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

        public static bool IsTabular(string field) => Tabulars.Contains(field);

        public static FieldKind KindOf(string field)
        {
            if (Bools.Contains(field)) return FieldKind.Bool;
            if (Dates.Contains(field)) return FieldKind.Date;
            if (Numbers.Contains(field)) return FieldKind.Number;
            if (Tabulars.Contains(field)) return FieldKind.Tabular;
            if (Refs.ContainsKey(field)) return FieldKind.Ref;
            if (EnumFields.ContainsKey(field) || field.Equals("ВидОперации", StringComparison.OrdinalIgnoreCase)) return FieldKind.Enum;
            // A name found in none of these lists counts as a string attribute, so no attribute
            // name is refused here, unlike 1C, which raises an error for an attribute its
            // configuration does not define.
            return FieldKind.String;
        }

        public static object DefaultOf(InfoBase infoBase, Table table, string field)
        {
            switch (KindOf(field))
            {
                case FieldKind.Bool: return false;
                case FieldKind.Date: return EmptyDate;
                case FieldKind.Number: return 0;
                case FieldKind.Tabular: return new List<Dictionary<string, object>>();
                case FieldKind.Ref:
                    var target = Refs[field];
                    if (target.Length == 0) return table.EmptyRef;
                    var dot = target.IndexOf('.');
                    return infoBase.GetTable(target.Substring(0, dot), target.Substring(dot + 1)).EmptyRef;
                case FieldKind.Enum:
                    string enumName;
                    // An enumeration attribute whose enumeration is not listed here, such as
                    // ВидОперации of a document missing from OperationKinds, reads as null
                    // (Неопределено), whereas in 1C an enumeration-typed attribute starts as the
                    // empty value of its enumeration.
                    if (!EnumFields.TryGetValue(field, out enumName) && !OperationKinds.TryGetValue(table.Name, out enumName))
                        return null;
                    return infoBase.GetEnum(enumName).ПустаяСсылка();
                default:
                    // Владелец and other untyped attributes read as Неопределено; Код/Номер and the rest as "".
                    return field.Equals("Владелец", StringComparison.OrdinalIgnoreCase) ? null : "";
            }
        }

        public static bool SameText(Dictionary<string, object> fields, string field, string value)
        {
            return fields.TryGetValue(field, out var stored) && stored is string text
                   && string.Equals(text.Trim(), value?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Value equality as 1C compares attribute values: references and enum values by identity, strings trimmed.</summary>
        public static bool SameValue(object a, object b)
        {
            if (a is V8Ref ra && b is V8Ref rb)
                return ra.Record == rb.Record && (ra.Record != null || ra.Table == rb.Table);
            if (a is string sa && b is string sb)
                return string.Equals(sa.TrimEnd(), sb.TrimEnd(), StringComparison.Ordinal);
            if (a == null || b == null)
                return a == null && b == null || IsEmpty(a ?? b);
            if (IsNumber(a) && IsNumber(b))
                return Convert.ToDecimal(a) == Convert.ToDecimal(b);
            return Equals(a, b);
        }

        static bool IsEmpty(object value) => value is V8Ref r && r.Record == null || value is V8EnumValue e && e.Index < 0;

        static bool IsNumber(object value) => value is int || value is long || value is decimal || value is double;
    }
}
