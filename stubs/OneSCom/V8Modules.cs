// Stand-in for the 1C:Enterprise COM connector and its infobase, for builds and tests here.
// Common modules the callers use: contact information, registry data by INN, vacation balances and
// EDO documents.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace OneSCom
{
    /// <summary>УправлениеКонтактнойИнформацией.</summary>
    public sealed class V8ContactInfoModule : V8Dynamic
    {
        readonly InfoBase infoBase;

        internal V8ContactInfoModule(InfoBase infoBase)
        {
            this.infoBase = infoBase;
        }

        /// <summary>
        /// Sets the object's contact information of that kind: a JSON value is kept as the value and its
        /// "value" text becomes the presentation; plain text is kept as the presentation only.
        /// </summary>
        public void ДобавитьКонтактнуюИнформацию(object owner, object valueOrPresentation, object kind)
        {
            var text = Convert.ToString(valueOrPresentation) ?? "";
            var rows = (V8Tabular)((dynamic)owner).КонтактнаяИнформация;
            foreach (V8Row existing in rows)
                if (FieldKinds.SameValue(existing.Fields.TryGetValue("Вид", out var k) ? k : null, kind))
                    rows.Удалить(existing);
            dynamic row = rows.Добавить();
            row.Вид = kind;
            // Тип is always set to Адрес here, whatever kind is passed, while the library module
            // takes the type from the kind itself.
            row.Тип = infoBase.GetEnum("ТипыКонтактнойИнформации").ValueByName("Адрес");
            if (text.TrimStart().StartsWith("{"))
            {
                var json = JObject.Parse(text);
                row.Значение = text;
                row.Представление = (string)json["value"] ?? "";
            }
            else
            {
                row.Значение = "";
                row.Представление = text;
            }
            row.ЗначенияПолей = "";
            row.ДействуетС = DateTime.Today;
        }
    }

    /// <summary>КонтрагентыФормы: data of the unified state registers, answered from the infobase's ГосРеестр section.</summary>
    public sealed class V8ContractorsModule : V8Dynamic
    {
        readonly InfoBase infoBase;
        readonly V8Connection connection;

        internal V8ContractorsModule(InfoBase infoBase, V8Connection connection)
        {
            this.infoBase = infoBase;
            this.connection = connection;
        }

        public V8Structure ДанныеЕдиныхГосРеестровПоИНН(object inn, object fillAddress = null)
        {
            var text = Convert.ToString(inn)?.Trim() ?? "";
            var result = new V8Structure();
            result.Вставить("ОписаниеОшибки", "");
            result.Вставить("НаименованиеКонтрагента", "");
            result.Вставить("АдресРеквизитовКонтрагента", "");
            if (!Regex.IsMatch(text, "^(\\d{10}|\\d{12})$"))
            {
                result.Вставить("ОписаниеОшибки", "ИНН " + text + " задан неверно");
                return result;
            }
            if (!(infoBase.Registry[text] is JObject data))
            {
                result.Вставить("ОписаниеОшибки", "Сведения по ИНН " + text + " не найдены в ЕГРЮЛ/ЕГРИП");
                return result;
            }
            var details = new V8Structure();
            details.Вставить("НаименованиеПолное", (string)data["НаименованиеПолное"] ?? "");
            details.Вставить("НаименованиеСокращенное", (string)data["НаименованиеСокращенное"] ?? "");
            var address = new V8Structure();
            address.Вставить("Представление", (string)data["ЮридическийАдрес"]?["Представление"] ?? "");
            address.Вставить("КонтактнаяИнформация", (string)data["ЮридическийАдрес"]?["КонтактнаяИнформация"] ?? "");
            details.Вставить("ЮридическийАдрес", address);
            result.Вставить("НаименованиеКонтрагента", (string)data["НаименованиеКонтрагента"] ?? (string)data["НаименованиеСокращенное"] ?? "");
            result.Вставить("АдресРеквизитовКонтрагента", connection.PutToTempStorage(details));
            return result;
        }
    }

    /// <summary>ОстаткиОтпусков: balances from НачальныеОстаткиОтпусков plus 28 days a year accrued since.</summary>
    public sealed class V8VacationModule : V8Dynamic
    {
        const decimal DaysPerYear = 28m;
        readonly InfoBase infoBase;

        internal V8VacationModule(InfoBase infoBase)
        {
            this.infoBase = infoBase;
        }

        public V8Array ОстаткиОтпусковСотрудниковНаДату(object employees, object date)
        {
            var onDate = Convert.ToDateTime(date);
            var staff = infoBase.GetTable("РегистрыСведений", "ТекущиеКадровыеДанныеСотрудников");
            var initial = infoBase.GetTable("РегистрыСведений", "НачальныеОстаткиОтпусков");
            var refs = employees is V8Array array && array.Количество() > 0
                ? array.Items.OfType<V8Ref>().Where(r => r.Record != null).Distinct().ToList()
                : staff.Rows.Select(r => V8Data.Stored(staff, "Сотрудник", r.Fields)).OfType<V8Ref>().Where(r => r.Record != null).Distinct().ToList();
            var result = new V8Array();
            foreach (var employee in refs)
            {
                var hired = staff.Rows.Where(r => FieldKinds.SameValue(V8Data.Stored(staff, "Сотрудник", r.Fields), employee))
                                 .Select(r => (DateTime)V8Data.Stored(staff, "ДатаПриема", r.Fields)).DefaultIfEmpty(FieldKinds.EmptyDate).Max();
                var start = initial.Rows.Where(r => FieldKinds.SameValue(V8Data.Stored(initial, "Сотрудник", r.Fields), employee)
                                                    && (DateTime)V8Data.Stored(initial, "ДатаОстатка", r.Fields) <= onDate)
                                   .OrderBy(r => (DateTime)V8Data.Stored(initial, "ДатаОстатка", r.Fields)).LastOrDefault();
                var fromDate = start != null ? (DateTime)V8Data.Stored(initial, "ДатаОстатка", start.Fields) : hired;
                if (fromDate <= FieldKinds.EmptyDate || fromDate > onDate) continue;
                var days = (start != null ? Convert.ToDecimal(V8Data.Stored(initial, "КоличествоДней", start.Fields)) : 0m)
                           + Math.Round(DaysPerYear * (decimal)(onDate - fromDate).TotalDays / 365m, 2);
                var yearStart = hired > FieldKinds.EmptyDate ? hired : (DateTime)V8Data.Stored(initial, "РабочийГодНачало", start.Fields);
                while (yearStart.AddYears(1) <= onDate) yearStart = yearStart.AddYears(1);
                var row = new V8Structure();
                row.Вставить("Сотрудник", employee);
                row.Вставить("РабочийГодС", yearStart);
                row.Вставить("РабочийГодПо", yearStart.AddYears(1).AddDays(-1));
                row.Вставить("КоличествоДней", days);
                result.Добавить(row);
            }
            return result;
        }
    }

    /// <summary>ИнтерфейсДокументовЭДО: builds the electronic document (XML in a zip package) of each sale.</summary>
    public sealed class V8EdoModule : V8Dynamic
    {
        readonly InfoBase infoBase;

        internal V8EdoModule(InfoBase infoBase)
        {
            this.infoBase = infoBase;
        }

        public V8Structure ПодготовитьДанныеДляЗаполненияДокументов(object parameters)
        {
            var refs = ((V8Array)((V8Structure)parameters).Get("МассивСсылокНаОбъект")).Items.OfType<V8Ref>().ToList();
            var table = new V8Array();
            var errors = new List<string>();
            foreach (var act in refs.Where(r => r.Record != null))
            {
                dynamic doc = act;
                string buyerAddress = LegalAddress(doc.Контрагент, "ЮрАдресКонтрагента");
                string sellerAddress = LegalAddress(doc.Организация, "ЮрАдресОрганизации");
                if (string.IsNullOrWhiteSpace(buyerAddress)) { errors.Add("Не заполнен адрес покупателя " + (string)doc.Контрагент.Наименование + "."); continue; }
                if (string.IsNullOrWhiteSpace(sellerAddress)) { errors.Add("Не заполнен адрес продавца " + (string)doc.Организация.Наименование + "."); continue; }
                var fileId = "ON_NSCHFDOPPR_" + (string)doc.Контрагент.ИНН + "_" + (string)doc.Организация.ИНН + "_" + ((DateTime)doc.Дата).ToString("yyyyMMdd") + "_" + act.Record.Id.ToString("N");
                var xml = BuildXml(doc, fileId, sellerAddress, buyerAddress);
                var xmlBytes = Encoding.GetEncoding(1251).GetBytes(xml);
                byte[] package;
                using (var stream = new MemoryStream())
                {
                    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    using (var entry = zip.CreateEntry(fileId + ".xml").Open())
                        entry.Write(xmlBytes, 0, xmlBytes.Length);
                    package = stream.ToArray();
                }
                var row = new V8Structure();
                row.Вставить("ДвоичныеДанныеПакета", new V8Binary(package));
                row.Вставить("ДвоичныеДанныеФайла", new V8Binary(xmlBytes));
                table.Добавить(row);
            }
            var result = new V8Structure();
            result.Вставить("ТаблицаЭД", table);
            result.Вставить("ТекстОшибки", string.Join(" ", errors));
            return result;
        }

        static string LegalAddress(dynamic owner, string kindName)
        {
            if (owner.Пустая()) return null;
            foreach (dynamic row in owner.КонтактнаяИнформация)
            {
                dynamic kind = row.Вид;
                if (!kind.Пустая() && ((string)kind.ИмяПредопределенныхДанных == kindName || (string)kind.Наименование == "Юридический адрес"))
                    return (string)row.Представление;
            }
            return null;
        }

        static string BuildXml(dynamic doc, string fileId, string sellerAddress, string buyerAddress)
        {
            string E(object value) => SecurityElement.Escape(Convert.ToString(value) ?? "");
            var universal = (bool)doc.ЭтоУниверсальныйДокумент;
            var xml = new StringBuilder();
            xml.Append("<?xml version=\"1.0\" encoding=\"windows-1251\"?>\r\n");
            xml.Append($"<Файл ИдФайл=\"{E(fileId)}\" ВерсФорм=\"5.01\">\r\n");
            xml.Append($"<Документ КНД=\"1115131\" Функция=\"{(universal ? "СЧФДОП" : "ДОП")}\" ДатаИнфПр=\"{DateTime.Now:dd.MM.yyyy}\">\r\n");
            xml.Append($"<СвСчФакт НомерДок=\"{E(doc.Номер)}\" ДатаДок=\"{(DateTime)doc.Дата:dd.MM.yyyy}\" КодОКВ=\"643\">\r\n");
            xml.Append($"<СвПрод><ИдСв><СвЮЛУч НаимОрг=\"{E(doc.Организация.Наименование)}\" ИННЮЛ=\"{E(doc.Организация.ИНН)}\"/></ИдСв><Адрес><АдрИнф КодСтр=\"643\" АдрТекст=\"{E(sellerAddress)}\"/></Адрес></СвПрод>\r\n");
            xml.Append($"<СвПокуп><ИдСв><СвЮЛУч НаимОрг=\"{E(doc.Контрагент.Наименование)}\" ИННЮЛ=\"{E(doc.Контрагент.ИНН)}\" КПП=\"{E(doc.Контрагент.КПП)}\"/></ИдСв><Адрес><АдрИнф КодСтр=\"643\" АдрТекст=\"{E(buyerAddress)}\"/></Адрес></СвПокуп>\r\n");
            xml.Append("</СвСчФакт>\r\n<ТаблСчФакт>\r\n");
            int line = 0;
            decimal total = 0, vat = 0;
            foreach (dynamic item in doc.Услуги)
            {
                line++;
                total += (decimal)Convert.ToDecimal(item.Сумма);
                vat += (decimal)Convert.ToDecimal(item.СуммаНДС);
                xml.Append($"<СведТов НомСтр=\"{line}\" НаимТов=\"{E(item.Содержание)}\" КолТов=\"{E(item.Количество)}\" ЦенаТов=\"{E(item.Цена)}\" НалСт=\"{E(item.СтавкаНДС.Синоним)}\" СтТовУчНал=\"{E(item.Сумма)}\"><СумНал><СумНал>{E(item.СуммаНДС)}</СумНал></СумНал></СведТов>\r\n");
            }
            xml.Append($"<ВсегоОпл СтТовУчНалВсего=\"{total}\"><СумНалВсего><СумНал>{vat}</СумНал></СумНалВсего></ВсегоОпл>\r\n");
            xml.Append("</ТаблСчФакт>\r\n</Документ>\r\n</Файл>\r\n");
            return xml.ToString();
        }
    }
}
