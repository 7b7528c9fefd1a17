// Stand-in for the 1C:Enterprise COM connector and its infobase, for builds and tests here.
// Print forms: УправлениеПечатью, the spreadsheet document (ТабличныйДокумент) a document's Печать
// fills, its drawings, and writing it as PDF.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace OneSCom
{
    public sealed class V8PrintManagement : V8Dynamic
    {
        /// <summary>A collection with one row per form name (comma separated): ИмяМакета, ТабличныйДокумент, Экземпляров.</summary>
        public V8PrintForms ПодготовитьКоллекциюПечатныхФорм(object names)
        {
            // Only the ИмяМакета, ТабличныйДокумент and Экземпляров columns are filled here, while
            // the library's collection is a value table with further columns such as СинонимМакета
            // and ИмяФайлаПечатнойФормы, which callers reading them will not find in this stub.
            var forms = new V8PrintForms();
            foreach (var name in Convert.ToString(names).Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
            {
                var row = new V8Structure();
                row.Вставить("ИмяМакета", name);
                row.Вставить("ТабличныйДокумент", null);
                row.Вставить("Экземпляров", 1);
                forms.Rows.Add(row);
            }
            return forms;
        }

        public V8Structure ПодготовитьСтруктуруПараметровВывода()
        {
            var parameters = new V8Structure();
            parameters.Вставить("ДоступнаПечатьПоКомплектно", false);
            return parameters;
        }
    }

    public sealed class V8PrintForms : V8Dynamic, IEnumerable
    {
        internal List<V8Structure> Rows { get; } = new List<V8Structure>();

        public int Количество() => Rows.Count;

        public IEnumerator GetEnumerator() => Rows.ToList().GetEnumerator();
    }

    static class PrintForms
    {
        public const string UpdTemplate = "УниверсальныйПередаточныйДокументКомплект";

        /// <summary>The form's lines for each document; an unknown template prints nothing (empty document).</summary>
        public static V8SpreadsheetDocument Build(Table table, string template, List<V8Ref> refs)
        {
            var document = new V8SpreadsheetDocument();
            if (!template.StartsWith("УниверсальныйПередаточныйДокумент", StringComparison.OrdinalIgnoreCase) || table.Name != "РеализацияТоваровУслуг")
                return document;
            foreach (dynamic doc in refs)
            {
                var universal = (bool)doc.ЭтоУниверсальныйДокумент;
                document.Lines.Add("Универсальный передаточный документ");
                document.Lines.Add("Статус: " + (universal ? "1" : "2"));
                document.Lines.Add($"Счет-фактура № {(string)doc.Номер} от {(DateTime)doc.Дата:dd.MM.yyyy}");
                document.Lines.Add($"Продавец: {(string)doc.Организация.Наименование}, ИНН {(string)doc.Организация.ИНН}");
                document.Lines.Add($"Покупатель: {(string)doc.Контрагент.Наименование}, ИНН {(string)doc.Контрагент.ИНН}");
                int line = 0;
                decimal total = 0;
                foreach (dynamic item in doc.Услуги)
                {
                    line++;
                    total += Convert.ToDecimal(item.Сумма);
                    document.Lines.Add($"{line}. {(string)item.Содержание} | {item.Количество} x {item.Цена} = {item.Сумма} | {item.СтавкаНДС.Синоним} {item.СуммаНДС}");
                }
                document.Lines.Add("Всего к оплате: " + total.ToString(CultureInfo.InvariantCulture));
                // The template carries the facsimile placeholders of the seller's stamp and signature.
                document.Drawings.Add(new V8Drawing("ФаксимилеПечать"));
                document.Drawings.Add(new V8Drawing("ФаксимилеРуководителя"));
                document.Drawings.Add(new V8Drawing("Логотип"));
            }
            return document;
        }
    }

    public sealed class V8SpreadsheetDocument : V8Dynamic
    {
        internal List<string> Lines { get; } = new List<string>();
        internal List<V8Drawing> Drawings { get; } = new List<V8Drawing>();

        public int ВысотаТаблицы => Lines.Count;
        public bool ОтображатьСетку { get; set; } = true;
        public bool ОтображатьЗаголовки { get; set; } = true;
        public V8Drawings Рисунки => new V8Drawings(Drawings);

        /// <summary>Writes the document to a file; PDF is the only file type the stand-in renders.</summary>
        public void Записать(object path, object fileType = null)
        {
            // The platform writes MXL when the type is omitted and writes the other spreadsheet
            // types too, while this stub throws for every type but PDF, including the MXL value
            // that V8SpreadsheetFileTypes offers.
            var type = fileType is V8FileType t ? t.Name : Convert.ToString(fileType);
            if (!string.Equals(type, "PDF", StringComparison.OrdinalIgnoreCase))
                throw V8Error.Create("Тип файла табличного документа не поддерживается: " + type);
            File.WriteAllBytes(Convert.ToString(path), Pdf.Render(Lines, Drawings.Select(d => d.Имя).ToList()));
        }
    }

    public sealed class V8Drawings : V8Dynamic
    {
        readonly List<V8Drawing> drawings;

        internal V8Drawings(List<V8Drawing> drawings)
        {
            this.drawings = drawings;
        }

        public int Количество() => drawings.Count;

        public V8Drawing Получить(object index) => drawings[Convert.ToInt32(index)];

        public void Удалить(object drawing)
        {
            if (drawing is V8Drawing d) drawings.Remove(d);
            else drawings.RemoveAt(Convert.ToInt32(drawing));
        }
    }

    public sealed class V8Drawing : V8Dynamic
    {
        internal V8Drawing(string name)
        {
            Имя = name;
        }

        public string Имя { get; }
    }

    public sealed class V8FileType
    {
        internal V8FileType(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    public sealed class V8SpreadsheetFileTypes : V8Dynamic
    {
        public object PDF { get; } = new V8FileType("PDF");
        public object MXL { get; } = new V8FileType("MXL");
    }

    /// <summary>A one-page-per-60-lines PDF of text lines (Cyrillic transliterated for the built-in font).</summary>
    static class Pdf
    {
        public static byte[] Render(List<string> lines, List<string> drawings)
        {
            var all = lines.Concat(drawings.Select(d => "[" + d + "]")).ToList();
            var pages = Enumerable.Range(0, Math.Max(1, (all.Count + 59) / 60)).Select(p => all.Skip(p * 60).Take(60).ToList()).ToList();
            var objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + i * 2) + " 0 R")) + "] /Count " + pages.Count + " >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            foreach (var page in pages)
            {
                var content = new StringBuilder("BT /F1 10 Tf 40 800 Td 12 TL\n");
                foreach (var line in page)
                    content.Append("(").Append(Escape(Translit(line))).Append(") Tj T*\n");
                content.Append("ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count + 2) + " 0 R >>");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        static string Escape(string text) => text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        static string Translit(string text)
        {
            const string ru = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
            string[] en = { "a", "b", "v", "g", "d", "e", "e", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "y", "", "e", "yu", "ya" };
            var result = new StringBuilder();
            foreach (var c in text)
            {
                var i = ru.IndexOf(char.ToLowerInvariant(c));
                if (i < 0) result.Append(c < 128 ? c : '?');
                else result.Append(char.IsUpper(c) && en[i].Length > 0 ? char.ToUpperInvariant(en[i][0]) + en[i].Substring(1) : en[i]);
            }
            return result.ToString();
        }
    }
}
