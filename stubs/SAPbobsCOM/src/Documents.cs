// Stand-in for the SAP Business One DI API (SAPbobsCOM) marketing documents, for builds and tests here: a document
// is a header row and line rows in the company's tables for its object type (OPCH/PCH1, OPOR/POR1, ...). Add checks
// the business partner, items or accounts and base lines, numbers the document and draws down the open quantities
// of the lines it is based on; GetByKey reads it back.
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace SAPbobsCOM
{
    public class Documents
    {
        /// <summary>
        /// Only these seven document types have tables in this stub, while the DI API supports many
        /// more marketing documents, such as sales orders and deliveries.
        /// </summary>
        internal static readonly Dictionary<BoObjectTypes, (string Header, string Lines)> Tables = new Dictionary<BoObjectTypes, (string, string)>
        {
            [BoObjectTypes.oInvoices] = ("OINV", "INV1"),
            [BoObjectTypes.oCreditNotes] = ("ORIN", "RIN1"),
            [BoObjectTypes.oPurchaseInvoices] = ("OPCH", "PCH1"),
            [BoObjectTypes.oPurchaseCreditNotes] = ("ORPC", "RPC1"),
            [BoObjectTypes.oPurchaseDeliveryNotes] = ("OPDN", "PDN1"),
            [BoObjectTypes.oPurchaseOrders] = ("OPOR", "POR1"),
            [BoObjectTypes.oInventoryGenEntry] = ("OIGN", "IGN1"),
        };

        private readonly Company company;
        private readonly (string Header, string Lines) table;

        internal Documents(Company company, BoObjectTypes type)
        {
            if (!Tables.TryGetValue(type, out table))
                throw new NotSupportedException($"Object type {type} is not a document.");
            this.company = company;
            DocObjectCode = type;
            Lines = new Document_Lines(UserFieldNames());
        }

        public BoObjectTypes DocObjectCode { get; }
        public Document_Lines Lines { get; private set; }
        public int DocEntry { get; private set; }
        public int DocNum { get; set; }
        public string CardCode { get; set; }
        public string CardName { get; set; }
        public string NumAtCard { get; set; }
        public DateTime DocDate { get; set; }
        public DateTime DocDueDate { get; set; }
        public DateTime TaxDate { get; set; }
        public DateTime CreationDate { get; private set; }
        public BoDocumentTypes DocType { get; set; }
        public BoYesNoEnum HandWritten { get; set; }
        public string Comments { get; set; }
        public string JournalMemo { get; set; }
        public string Reference2 { get; set; }
        public int SalesPersonCode { get; set; } = -1;
        public double DiscountPercent { get; set; }
        public double DocTotal { get; set; }
        public double TotalDiscount { get; private set; }
        public int BPL_IDAssignedToInvoice { get; set; }
        public string BPLName { get; private set; }
        public BoStatus DocumentStatus { get; private set; }
        public BoYesNoEnum Cancelled { get; private set; }

        private bool IsSales => DocObjectCode == BoObjectTypes.oInvoices || DocObjectCode == BoObjectTypes.oCreditNotes;

        private List<string> UserFieldNames()
        {
            var names = new List<string>();
            using (var cmd = new SqliteCommand($"pragma table_info({table.Lines})", company.Connection))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    if (r.GetString(1).StartsWith("U_"))
                        names.Add(r.GetString(1));
            return names;
        }

        private object Scalar(string sql, params object[] values)
        {
            using (var cmd = new SqliteCommand(sql, company.Connection))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                var v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        private static string Date(DateTime d) => d == default ? null : d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Every failure returns -5 here, and GetLastErrorDescription gives the message. The DI API
        /// returns error codes that vary by cause.
        /// </summary>
        public int Add()
        {
            using (var tx = company.Connection.BeginTransaction())
            {
                try
                {
                    AddDocument();
                    tx.Commit();
                    return 0;
                }
                catch (InvalidOperationException e)
                {
                    tx.Rollback();
                    return company.Fail(e.Message);
                }
            }
        }

        private void AddDocument()
        {
            var lines = Lines.All.Where(l => l.IsSet).ToList();
            if (DocObjectCode != BoObjectTypes.oInventoryGenEntry)
            {
                CardName = (string)Scalar("select CardName from OCRD where CardCode = @p0 and CardType = @p1", CardCode, IsSales ? "C" : "S")
                    ?? throw new InvalidOperationException($"Invalid BP code '{CardCode}'.");
            }
            if (lines.Count == 0)
                throw new InvalidOperationException("The document has no lines.");
            if (BPL_IDAssignedToInvoice > 0)
                BPLName = (string)Scalar("select BPLName from OBPL where BPLId = @p0", BPL_IDAssignedToInvoice)
                    ?? throw new InvalidOperationException($"Invalid branch {BPL_IDAssignedToInvoice}.");

            foreach (var l in lines)
            {
                if (l.Get<int>("BaseType") != 0)
                    TakeFromBaseLine(l);
                if (DocType == BoDocumentTypes.dDocument_Service && DocObjectCode != BoObjectTypes.oInventoryGenEntry)
                {
                    if (Scalar("select 1 from OACT where AcctCode = @p0", l.Get<string>("AccountCode")) == null)
                        throw new InvalidOperationException($"Invalid G/L account '{l.Get<string>("AccountCode")}'.");
                }
                else if (Scalar("select 1 from OITM where ItemCode = @p0", l.Get<string>("ItemCode")) == null)
                    throw new InvalidOperationException($"Invalid item code '{l.Get<string>("ItemCode")}'.");
                // Price and UnitPrice are made equal when one is unset, and no line discount or
                // tax is applied. So DocTotal is the line totals less the header discount only.
                // The DI API computes tax from the tax codes and fills TaxTotal, which this stub
                // never sets.
                var price = l.Has("Price") ? l.Get<double>("Price") : l.Get<double>("UnitPrice");
                l.Values["Price"] = price;
                if (!l.Has("UnitPrice")) l.Values["UnitPrice"] = price;
                if (!l.Has("LineTotal")) l.Values["LineTotal"] = Math.Round(price * l.Get<double>("Quantity"), 6);
            }

            var gross = lines.Sum(l => l.Get<double>("LineTotal"));
            TotalDiscount = Math.Round(gross * DiscountPercent / 100, 6);
            if (DocTotal == 0)
                DocTotal = gross - TotalDiscount;
            // DocNum is always the table's highest plus one, even for a HandWritten document and
            // even when the caller set it. The DI API takes it from the numbering series, or keeps
            // the given number for a manual one.
            DocEntry = Convert.ToInt32(Scalar($"select coalesce(max(DocEntry), 0) + 1 from {table.Header}"));
            DocNum = Convert.ToInt32(Scalar($"select coalesce(max(DocNum), 0) + 1 from {table.Header}"));
            CreationDate = DateTime.Now.Date;
            if (DocDate == default) DocDate = CreationDate;
            if (TaxDate == default) TaxDate = DocDate;
            DocumentStatus = BoStatus.bost_Open;
            Cancelled = BoYesNoEnum.tNO;

            Insert(table.Header, new Dictionary<string, object>
            {
                ["DocEntry"] = DocEntry, ["DocNum"] = DocNum, ["ObjType"] = (int)DocObjectCode, ["CardCode"] = CardCode, ["CardName"] = CardName,
                ["NumAtCard"] = NumAtCard, ["DocDate"] = Date(DocDate), ["DocDueDate"] = Date(DocDueDate), ["TaxDate"] = Date(TaxDate),
                ["CreationDate"] = Date(CreationDate), ["DocType"] = DocType == BoDocumentTypes.dDocument_Service ? "S" : "I",
                ["HandWritten"] = HandWritten == BoYesNoEnum.tYES ? "Y" : "N", ["Comments"] = Comments, ["JournalMemo"] = JournalMemo,
                ["Reference2"] = Reference2, ["SalesPersonCode"] = SalesPersonCode, ["DiscountPercent"] = DiscountPercent, ["DocTotal"] = DocTotal,
                ["TotalDiscount"] = TotalDiscount, ["BPL_IDAssignedToInvoice"] = BPL_IDAssignedToInvoice > 0 ? (object)BPL_IDAssignedToInvoice : null,
                ["BPLName"] = BPLName, ["DocumentStatus"] = "O", ["Cancelled"] = "N",
            });

            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                var qty = l.Get<double>("Quantity");
                var row = new Dictionary<string, object>(l.Values) { ["DocEntry"] = DocEntry, ["LineNum"] = i, ["LineStatus"] = "O", ["OpenQty"] = qty, ["RemainingOpenQuantity"] = qty };
                if (DocObjectCode == BoObjectTypes.oPurchaseDeliveryNotes)
                    row["OpenInvQty"] = qty;
                for (int u = 0; u < Lines.UserFieldNames.Count; u++)
                    row[Lines.UserFieldNames[u]] = l.UserValues[u];
                Insert(table.Lines, row);
                foreach (var b in l.Batches.Where(b => !string.IsNullOrEmpty(b.BatchNumber) || b.Quantity != 0).Select((b, n) => (b, n)))
                    Insert("DocumentBatches", new Dictionary<string, object> { ["ObjType"] = (int)DocObjectCode, ["DocEntry"] = DocEntry, ["LineNum"] = i, ["Seq"] = b.n, ["BatchNumber"] = b.b.BatchNumber, ["Quantity"] = b.b.Quantity });
                // Goods coming in or going out move the stock of the item.
                var stock = DocObjectCode == BoObjectTypes.oInventoryGenEntry || DocObjectCode == BoObjectTypes.oPurchaseDeliveryNotes || DocObjectCode == BoObjectTypes.oCreditNotes ? qty
                    : DocObjectCode == BoObjectTypes.oInvoices ? -qty : 0;
                // Only the item's OnHand moves here, with no warehouse, and purchase invoices and
                // purchase credit notes leave stock unchanged. In SAP Business One, a purchase
                // invoice that is not based on a goods receipt raises stock and a purchase credit
                // note lowers it, per warehouse.
                if (stock != 0 && DocType == BoDocumentTypes.dDocument_Items)
                    Scalar("update OITM set OnHand = coalesce(OnHand, 0) + @p0 where ItemCode = @p1", stock, l.Get<string>("ItemCode"));
            }
            company.SetNewObjectCode(DocEntry.ToString(CultureInfo.InvariantCulture));
        }

        // A line based on an order or a goods receipt line takes what it leaves unset from that line and draws down
        // its open quantity (to order: OpenQty; to invoice: OpenInvQty).
        private void TakeFromBaseLine(DocLine l)
        {
            var baseType = (BoObjectTypes)l.Get<int>("BaseType");
            // Only purchase orders and goods receipts can be a base here, while the DI API also
            // accepts other base documents, such as sales orders for invoices.
            if (baseType != BoObjectTypes.oPurchaseOrders && baseType != BoObjectTypes.oPurchaseDeliveryNotes)
                throw new InvalidOperationException($"Base document type {(int)baseType} is not supported.");
            var (header, linesTable) = Tables[baseType];
            var openColumn = baseType == BoObjectTypes.oPurchaseOrders ? "OpenQty" : "OpenInvQty";
            var rs = new Recordset(company);
            rs.Load($"select l.ItemCode, l.ItemDescription, l.AccountCode, l.Price, l.{openColumn}, l.LineStatus, h.CardCode from {linesTable} l join {header} h on h.DocEntry = l.DocEntry where l.DocEntry = @e and l.LineNum = @n",
                new Dictionary<string, object> { ["@e"] = l.Get<int>("BaseEntry"), ["@n"] = l.Get<int>("BaseLine") });
            if (rs.EoF)
                throw new InvalidOperationException($"Base document line {l.Get<int>("BaseEntry")}/{l.Get<int>("BaseLine")} of type {(int)baseType} not found.");
            if (rs.Fields.Item(6).Value as string != CardCode)
                throw new InvalidOperationException($"Base document {l.Get<int>("BaseEntry")} belongs to another business partner.");
            var open = Convert.ToDouble(rs.Fields.Item(4).Value ?? 0.0);
            if (rs.Fields.Item(5).Value as string == "C" || open <= 0)
                throw new InvalidOperationException($"Base document line {l.Get<int>("BaseEntry")}/{l.Get<int>("BaseLine")} is closed.");
            foreach (var (column, index) in new[] { ("ItemCode", 0), ("ItemDescription", 1), ("AccountCode", 2), ("Price", 3) })
                if (!l.Has(column) && rs.Fields.Item(index).Value != null)
                    l.Values[column] = rs.Fields.Item(index).Value;
            if (!l.Has("Quantity"))
                l.Values["Quantity"] = open;
            var qty = l.Get<double>("Quantity");
            if (qty > open + 1e-9)
                throw new InvalidOperationException($"Quantity {qty} exceeds the open quantity {open} of base document line {l.Get<int>("BaseEntry")}/{l.Get<int>("BaseLine")}.");
            // Only the base line is closed here, and the base header keeps DocumentStatus 'O' even
            // when all its lines are closed. In SAP Business One, the document closes with its
            // last open line.
            Scalar($"update {linesTable} set {openColumn} = {openColumn} - @p0, LineStatus = case when {openColumn} - @p0 <= 0 then 'C' else LineStatus end where DocEntry = @p1 and LineNum = @p2",
                qty, l.Get<int>("BaseEntry"), l.Get<int>("BaseLine"));
        }

        private void Insert(string tableName, Dictionary<string, object> values)
        {
            var cols = values.Keys.ToList();
            using (var cmd = new SqliteCommand($"insert into {tableName} ({string.Join(", ", cols)}) values ({string.Join(", ", cols.Select((c, i) => "@v" + i))})", company.Connection))
            {
                for (int i = 0; i < cols.Count; i++)
                    cmd.Parameters.AddWithValue("@v" + i, values[cols[i]] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        public bool GetByKey(int docEntry)
        {
            var h = new Recordset(company);
            h.Load($"select * from {table.Header} where DocEntry = @e", new Dictionary<string, object> { ["@e"] = docEntry });
            if (h.EoF)
                return false;
            object H(string name) => h.Fields.Item(name).Value;
            DateTime D(object v) => v == null ? default : DateTime.ParseExact((string)v, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            DocEntry = docEntry;
            DocNum = Convert.ToInt32(H("DocNum"));
            CardCode = H("CardCode") as string;
            CardName = H("CardName") as string;
            NumAtCard = H("NumAtCard") as string;
            DocDate = D(H("DocDate"));
            DocDueDate = D(H("DocDueDate"));
            TaxDate = D(H("TaxDate"));
            CreationDate = D(H("CreationDate"));
            DocType = H("DocType") as string == "S" ? BoDocumentTypes.dDocument_Service : BoDocumentTypes.dDocument_Items;
            HandWritten = H("HandWritten") as string == "Y" ? BoYesNoEnum.tYES : BoYesNoEnum.tNO;
            Comments = H("Comments") as string;
            JournalMemo = H("JournalMemo") as string;
            Reference2 = H("Reference2") as string;
            SalesPersonCode = Convert.ToInt32(H("SalesPersonCode") ?? -1);
            DiscountPercent = Convert.ToDouble(H("DiscountPercent") ?? 0.0);
            DocTotal = Convert.ToDouble(H("DocTotal") ?? 0.0);
            TotalDiscount = Convert.ToDouble(H("TotalDiscount") ?? 0.0);
            BPL_IDAssignedToInvoice = Convert.ToInt32(H("BPL_IDAssignedToInvoice") ?? 0);
            BPLName = H("BPLName") as string;
            DocumentStatus = H("DocumentStatus") as string == "C" ? BoStatus.bost_Close : BoStatus.bost_Open;
            Cancelled = H("Cancelled") as string == "Y" ? BoYesNoEnum.tYES : BoYesNoEnum.tNO;

            Lines = new Document_Lines(UserFieldNames(), empty: true);
            var rows = new Recordset(company);
            rows.Load($"select * from {table.Lines} where DocEntry = @e order by LineNum", new Dictionary<string, object> { ["@e"] = docEntry });
            for (; !rows.EoF; rows.MoveNext())
            {
                var line = new DocLine(Lines.UserFieldNames.Count);
                for (int i = 0; i < rows.Fields.Count; i++)
                {
                    var f = rows.Fields.Item(i);
                    var u = Lines.UserFieldNames.IndexOf(f.Name);
                    if (u >= 0) line.UserValues[u] = f.Value;
                    else if (f.Value != null) line.Values[f.Name] = f.Value;
                }
                line.Batches.Clear();
                var batches = new Recordset(company);
                batches.Load("select BatchNumber, Quantity from DocumentBatches where ObjType = @t and DocEntry = @e and LineNum = @n order by Seq",
                    new Dictionary<string, object> { ["@t"] = (int)DocObjectCode, ["@e"] = docEntry, ["@n"] = line.Get<int>("LineNum") });
                for (; !batches.EoF; batches.MoveNext())
                    line.Batches.Add(new Batch { BatchNumber = batches.Fields.Item(0).Value as string, Quantity = Convert.ToDouble(batches.Fields.Item(1).Value ?? 0.0) });
                Lines.All.Add(line);
            }
            return true;
        }

        /// <summary>
        /// SaveXML writes this stub's own short XML: a Document element with a few header fields,
        /// then Line elements. This is not the DI API's business object XML.
        /// </summary>
        public void SaveXML(ref string fileName)
        {
            using (var w = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
            {
                w.WriteStartElement("Document");
                w.WriteAttributeString("ObjType", ((int)DocObjectCode).ToString());
                foreach (var (name, value) in new (string, object)[] { ("CardCode", CardCode), ("NumAtCard", NumAtCard), ("DocDate", Date(DocDate)),
                    ("DocDueDate", Date(DocDueDate)), ("DocType", DocType), ("Comments", Comments), ("DiscountPercent", DiscountPercent), ("DocTotal", DocTotal) })
                    if (value != null) w.WriteElementString(name, Convert.ToString(value, CultureInfo.InvariantCulture));
                foreach (var l in Lines.All.Where(l => l.IsSet))
                {
                    w.WriteStartElement("Line");
                    foreach (var v in l.Values)
                        w.WriteElementString(v.Key, Convert.ToString(v.Value, CultureInfo.InvariantCulture));
                    foreach (var b in l.Batches.Where(b => b.BatchNumber != null))
                        w.WriteElementString("BatchNumber", b.BatchNumber);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }
    }

    internal class Batch
    {
        public string BatchNumber;
        public double Quantity;
    }

    internal class DocLine
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public readonly List<Batch> Batches = new List<Batch> { new Batch() };
        public readonly object[] UserValues;
        public DocLine(int userFieldCount) { UserValues = new object[userFieldCount]; }
        public bool IsSet => Values.Count > 0 || UserValues.Any(v => v != null);
        public bool Has(string name) => Values.ContainsKey(name);
        public T Get<T>(string name) => Values.TryGetValue(name, out var v) && v != null ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : default;
    }

    public class Document_Lines
    {
        internal readonly List<DocLine> All = new List<DocLine>();
        internal readonly List<string> UserFieldNames;
        private int current;

        internal Document_Lines(List<string> userFieldNames, bool empty = false)
        {
            UserFieldNames = userFieldNames;
            if (!empty) All.Add(new DocLine(userFieldNames.Count));
        }

        private DocLine Cur => All[current];
        private T Get<T>(string name) => Cur.Get<T>(name);
        private void Set(string name, object value) => Cur.Values[name] = value;

        public int Count => All.Count;
        public void SetCurrentLine(int lineNum)
        {
            if (lineNum < 0 || lineNum >= All.Count)
                throw new ArgumentOutOfRangeException(nameof(lineNum));
            current = lineNum;
        }
        public void Add()
        {
            All.Add(new DocLine(UserFieldNames.Count));
            current = All.Count - 1;
        }

        public int LineNum => Get<int>("LineNum");
        public int DocEntry => Get<int>("DocEntry");
        public string ItemCode { get => Get<string>("ItemCode"); set => Set("ItemCode", value); }
        public string ItemDescription { get => Get<string>("ItemDescription"); set => Set("ItemDescription", value); }
        public string AccountCode { get => Get<string>("AccountCode"); set => Set("AccountCode", value); }
        public string WarehouseCode { get => Get<string>("WarehouseCode"); set => Set("WarehouseCode", value); }
        public string TaxCode { get => Get<string>("TaxCode"); set => Set("TaxCode", value); }
        public string ProjectCode { get => Get<string>("ProjectCode"); set => Set("ProjectCode", value); }
        public double Price { get => Get<double>("Price"); set => Set("Price", value); }
        public double UnitPrice { get => Get<double>("UnitPrice"); set => Set("UnitPrice", value); }
        public double Quantity { get => Get<double>("Quantity"); set => Set("Quantity", value); }
        public double LineTotal { get => Get<double>("LineTotal"); set => Set("LineTotal", value); }
        public double TaxTotal => Get<double>("TaxTotal");
        // The DI API's name for the line's OpenQty column, which postings based on the line reduce.
        public double RemainingOpenQuantity => Get<double>("OpenQty");
        public double UnitsOfMeasurment { get => Cur.Has("UnitsOfMeasurment") ? Get<double>("UnitsOfMeasurment") : 1; set => Set("UnitsOfMeasurment", value); }
        public int BaseEntry { get => Get<int>("BaseEntry"); set => Set("BaseEntry", value); }
        public int BaseLine { get => Get<int>("BaseLine"); set => Set("BaseLine", value); }
        public int BaseType { get => Get<int>("BaseType"); set => Set("BaseType", value); }
        public BoStatus LineStatus => Get<string>("LineStatus") == "C" ? BoStatus.bost_Close : BoStatus.bost_Open;
        public BatchNumbers BatchNumbers => new BatchNumbers(Cur);
        public UserFields UserFields => new UserFields(Recordset.OfRow(UserFieldNames, Cur.UserValues));
    }

    public class BatchNumbers
    {
        private readonly DocLine line;
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DocLine, object> cursors = new System.Runtime.CompilerServices.ConditionalWeakTable<DocLine, object>();
        internal BatchNumbers(DocLine line) { this.line = line; }

        private int Current
        {
            get => cursors.TryGetValue(line, out var c) ? (int)c : 0;
            set { cursors.Remove(line); cursors.Add(line, value); }
        }

        public int Count => line.Batches.Count;
        public void SetCurrentLine(int index)
        {
            if (index < 0 || index >= line.Batches.Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            Current = index;
        }
        public void Add()
        {
            line.Batches.Add(new Batch());
            Current = line.Batches.Count - 1;
        }
        public string BatchNumber { get => line.Batches[Current].BatchNumber; set => line.Batches[Current].BatchNumber = value; }
        public double Quantity { get => line.Batches[Current].Quantity; set => line.Batches[Current].Quantity = value; }
    }

    public class UserFields
    {
        internal UserFields(Recordset row) { Fields = new Fields(row); }
        public Fields Fields { get; }
    }
}
