// Stand-in for an SAP system's function modules, for builds and tests here: vendors (LFA1, LFB1, LFBK), projects and
// WBS elements (PROJ, PRPS, TCJ04), cost centers (CSKS, CSKT, TKA02), cost elements (CSKB, CSKU), purchase orders
// (EKKO, EKPO, EKKN, history in EKBE), tax conditions (A053 + KONP rates in percent) and logistics invoices (RBKP,
// RSEG). A posted invoice also gets its accounting document (BKPF/BSEG, same number) and its PO history (EKBE 'Q').
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SAP.Middleware.Connector
{
    internal partial class SapSystem
    {
        static string Text(object value) => value == null || value is DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);

        static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        static string Undotted(string wbs) => (wbs ?? "").Replace(".", "").Trim().ToUpperInvariant();

        // Numbers of numeric keys are kept with leading zeros (ALPHA conversion).
        static string Alpha(string value, int length)
        {
            value = (value ?? "").Trim();
            return value.Length > 0 && value.Length < length && value.All(char.IsDigit) ? value.PadLeft(length, '0') : value;
        }

        /// <summary>
        /// A table parameter with the given fields, one row per result row (its values in field order).
        /// </summary>
        static RfcTable Fill(RfcFunction f, string name, string[] fields, IEnumerable<object[]> rows)
        {
            var table = f.Table(name);
            table.Columns.AddRange(fields.Where(n => !table.Columns.Contains(n)).ToList());
            foreach (var row in rows)
                table.Add(fields.Select((n, i) => (n, (object)Text(row[i]))).ToArray());
            return table;
        }

        /// <summary>
        /// A structure parameter: every field is there, empty when there is no row.
        /// </summary>
        static IRfcStructure Structure(RfcFunction f, string name, string[] fields, object[] row)
        {
            var structure = f.GetStructure(name);
            for (int i = 0; i < fields.Length; i++)
                structure.SetValue(fields[i], row == null ? "" : Text(row[i]));
            return structure;
        }

        static void ReturnStructure(RfcFunction f, string type, string message) =>
            Structure(f, "RETURN", new[] { "TYPE", "MESSAGE" }, new object[] { type, message });

        /// <summary>
        /// Vendors whose LFA1 field matches each selection (a pattern with * for any text), one row per vendor and
        /// field, with the general (LFA1) and company-code (any LFB1) deletion flags; MAX_CNT 0 means no limit.
        /// </summary>
        void VendorFind(RfcFunction f, RfcDestination d)
        {
            var fields = new[] { "VENDOR_NO", "TABNAME", "FIELDNAME", "FIELDVALUE", "DEL_FLAG_G", "DEL_FLAG_C" };
            var result = Fill(f, "RESULT_TAB", fields, new object[0][]);
            int.TryParse(f.Import("MAX_CNT"), out var max);
            foreach (var selection in f.Table("SELOPT_TAB").Rows)
            {
                var table = selection.GetString("TABNAME").Trim().ToUpperInvariant();
                var field = selection.GetString("FIELDNAME").Trim().ToUpperInvariant();
                if (table != "LFA1" || !Name.IsMatch(field))
                {
                    ReturnStructure(f, "E", $"Selection field {table}-{field} is not supported");
                    return;
                }
                var pattern = selection.GetString("FIELDVALUE").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("*", "%");
                var rows = Rows($"SELECT a.LIFNR, 'LFA1', '{field}', a.{field}, a.LOEVM, (SELECT max(ifnull(b.LOEVM, '')) FROM LFB1 b WHERE b.MANDT = a.MANDT AND b.LIFNR = a.LIFNR) " +
                    $"FROM LFA1 a WHERE a.MANDT = @p0 AND ifnull(a.{field}, '') LIKE @p1 ESCAPE '\\' ORDER BY a.LIFNR" + (max > 0 ? " LIMIT " + max : ""), client, pattern);
                foreach (var row in rows)
                    result.Add(fields.Select((n, i) => (n, (object)Text(row[i]))).ToArray());
            }
        }

        /// <summary>
        /// A vendor's company-code data (LFB1: payment terms, payment methods, withholding tax) and bank details (LFBK).
        /// </summary>
        void VendorGetDetail(RfcFunction f, RfcDestination d)
        {
            var vendor = Alpha(f.Import("VENDORNO"), 10);
            var companyCode = f.Import("COMPANYCODE") ?? "";
            var company = Rows("SELECT LIFNR, BUKRS, ZTERM, ZWELS, QSSKZ FROM LFB1 WHERE MANDT = @p0 AND LIFNR = @p1 AND BUKRS = @p2", client, vendor, companyCode);
            Structure(f, "COMPANYDETAIL", new[] { "VENDOR", "COMP_CODE", "PMNTTRMS", "PAYMENT_METHODS", "W_TAX_CODE" }, company.FirstOrDefault());
            Fill(f, "BANKDETAIL", new[] { "BANK_CTRY", "BANK_KEY", "BANK_ACCT", "PARTNER_BK" },
                Rows("SELECT BANKS, BANKL, BANKN, BVTYP FROM LFBK WHERE MANDT = @p0 AND LIFNR = @p1 ORDER BY BVTYP, BANKL", client, vendor));
            if (Convert.ToInt32(Scalar("SELECT count(*) FROM LFA1 WHERE MANDT = @p0 AND LIFNR = @p1", client, vendor)) == 0)
                ReturnStructure(f, "E", $"Vendor {vendor} does not exist");
            else if (company.Count == 0)
                ReturnStructure(f, "E", $"Vendor {vendor} is not created in company code {companyCode}");
            else
                ReturnStructure(f, "", "");
        }

        void ProjectList(RfcFunction f, RfcDestination d) =>
            Fill(f, "PROJECT_DEFINITION_LIST", new[] { "PROJECT_DEFINITION", "DESCRIPTION" },
                Rows("SELECT PSPID, POST1 FROM PROJ WHERE MANDT = @p0 ORDER BY PSPID", client));

        /// <summary>
        /// The WBS elements of a project (I_PROJECT_DEFINITION) and/or of a list (IT_WBS_ELEMENT, dots ignored).
        /// </summary>
        void WbsGetData(RfcFunction f, RfcDestination d)
        {
            var fields = new[] { "WBS_ELEMENT", "DESCRIPTION", "PROJECT_DEFINITION", "PROFIT_CTR", "RESPONSIBLE_NO", "RESPSBL_CCTR" };
            var project = (f.Import("I_PROJECT_DEFINITION") ?? "").Trim();
            var wanted = f.Table("IT_WBS_ELEMENT").Rows.Select(r => Undotted(r.GetString("WBS_ELEMENT"))).Where(w => w != "").ToList();
            var messages = Fill(f, "ET_RETURN", new[] { "TYPE", "MESSAGE" }, new object[0][]);
            if (project == "" && wanted.Count == 0)
            {
                messages.Add(("TYPE", "E"), ("MESSAGE", "Enter a project definition or WBS elements"));
                Fill(f, "ET_WBS_ELEMENT", fields, new object[0][]);
                return;
            }
            var rows = Rows("SELECT w.POSID, w.POST1, p.PSPID, w.PRCTR, w.VERNR, w.AKSTL FROM PRPS w JOIN PROJ p ON p.MANDT = w.MANDT AND p.PSPNR = w.PSPHI " +
                "WHERE w.MANDT = @p0 AND (@p1 = '' OR p.PSPID = @p1) ORDER BY w.POSID", client, project)
                .Where(r => wanted.Count == 0 || wanted.Contains(Undotted(Text(r[0])))).ToList();
            foreach (var missing in wanted.Where(w => !rows.Any(r => Undotted(Text(r[0])) == w)))
                messages.Add(("TYPE", "E"), ("MESSAGE", $"WBS element {missing} does not exist"));
            Fill(f, "ET_WBS_ELEMENT", fields, rows);
        }

        /// <summary>
        /// Cost centers of a controlling area and/or company code, with their short and long texts (CSKT).
        /// </summary>
        void CostCenterList(RfcFunction f, RfcDestination d)
        {
            f.Table("RETURN");
            Fill(f, "COSTCENTER_LIST", new[] { "CO_AREA", "COSTCENTER", "COCNTR_TXT", "DESCRIPT" },
                Rows("SELECT c.KOKRS, c.KOSTL, t.KTEXT, t.LTEXT FROM CSKS c LEFT JOIN CSKT t ON t.MANDT = c.MANDT AND t.KOKRS = c.KOKRS AND t.KOSTL = c.KOSTL " +
                    "WHERE c.MANDT = @p0 AND (@p1 = '' OR c.KOKRS = @p1) AND (@p2 = '' OR c.BUKRS = @p2) ORDER BY c.KOKRS, c.KOSTL",
                    client, (f.Import("CONTROLLINGAREA") ?? "").Trim(), (f.Import("COMPANYCODE") ?? "").Trim()));
        }

        void CostCenterDetail(RfcFunction f, RfcDestination d)
        {
            var area = f.Import("CONTROLLINGAREA") ?? "";
            var costCenter = Alpha(f.Import("COSTCENTER"), 10);
            var row = Rows("SELECT c.BUKRS, t.KTEXT, t.LTEXT, c.VERAK, c.ABTEI, c.PRCTR FROM CSKS c LEFT JOIN CSKT t ON t.MANDT = c.MANDT AND t.KOKRS = c.KOKRS AND t.KOSTL = c.KOSTL " +
                "WHERE c.MANDT = @p0 AND c.KOKRS = @p1 AND c.KOSTL = @p2", client, area, costCenter).FirstOrDefault();
            Structure(f, "COSTCENTERDETAIL", new[] { "COMP_CODE", "NAME", "DESCRIPT", "PERSON_IN_CHARGE", "DEPARTMENT", "PROFIT_CTR" }, row);
            var messages = Fill(f, "RETURN", new[] { "TYPE", "MESSAGE" }, new object[0][]);
            if (row == null)
                messages.Add(("TYPE", "E"), ("MESSAGE", $"Cost center {area}/{costCenter} does not exist"));
        }

        void ControllingAreaFind(RfcFunction f, RfcDestination d)
        {
            var companyCode = f.Import("COMPANYCODEID") ?? "";
            var area = Scalar("SELECT KOKRS FROM TKA02 WHERE MANDT = @p0 AND BUKRS = @p1", client, companyCode);
            f.SetValue("CONTROLLINGAREAID", Text(area));
            ReturnStructure(f, area == null ? "E" : "", area == null ? $"Company code {companyCode} is not assigned to a controlling area" : "");
        }

        void CostElementList(RfcFunction f, RfcDestination d)
        {
            f.Table("RETURN");
            Fill(f, "COSTELEMENTLIST", new[] { "COST_ELEM", "NAME", "DESCRIPT" },
                Rows("SELECT b.KSTAR, u.KTEXT, u.LTEXT FROM CSKB b LEFT JOIN CSKU u ON u.MANDT = b.MANDT AND u.KSTAR = b.KSTAR WHERE b.MANDT = @p0 AND b.KOKRS = @p1 ORDER BY b.KSTAR",
                    client, f.Import("COAREA") ?? ""));
        }

        /// <summary>
        /// A purchase order: header, and when asked (X) items, account assignments (the WBS element by its external
        /// number) and history (goods receipts E, invoices Q). An unknown number answers E W5107.
        /// </summary>
        void PoGetDetail(RfcFunction f, RfcDestination d)
        {
            var po = Alpha(f.Import("PURCHASEORDER"), 10);
            var messages = Fill(f, "RETURN", new[] { "TYPE", "CODE", "MESSAGE" }, new object[0][]);
            var header = Rows("SELECT EBELN, BUKRS, LIFNR, BSART, LOEKZ, ZTERM, WAERS, BEDAT FROM EKKO WHERE MANDT = @p0 AND EBELN = @p1", client, po).FirstOrDefault();
            Structure(f, "PO_HEADER", new[] { "PO_NUMBER", "CO_CODE", "VENDOR", "DOC_TYPE", "DELETE_IND", "PMNTTRMS", "CURRENCY", "DOC_DATE" }, header);
            bool Asked(string name) => header != null && f.Import(name) == "X";
            Fill(f, "PO_ITEMS", new[] { "PO_ITEM", "DELETE_IND", "SHORT_TEXT", "QUANTITY", "UNIT", "ORDERPR_UN", "NET_PRICE", "NET_VALUE", "GROS_VALUE",
                "GR_IND", "GR_BASEDIV", "ITEM_CAT", "ACCTASSCAT", "TAX_CODE", "TAX_JUR_CD" },
                Asked("ITEMS") ? Rows("SELECT EBELP, LOEKZ, TXZ01, MENGE, MEINS, BPRME, NETPR, NETWR, BRTWR, WEPOS, WEBRE, PSTYP, KNTTP, MWSKZ, TXJCD FROM EKPO " +
                    "WHERE MANDT = @p0 AND EBELN = @p1 ORDER BY EBELP", client, po) : new List<object[]>());
            Fill(f, "PO_ITEM_ACCOUNT_ASSIGNMENT", new[] { "PO_ITEM", "SERIAL_NO", "QUANTITY", "G_L_ACCT", "COST_CTR", "CO_AREA", "PROFIT_CTR", "ORDER_NO", "WBS_ELEM_E" },
                Asked("ACCOUNT_ASSIGNMENT") ? Rows("SELECT k.EBELP, k.ZEKKN, k.MENGE, k.SAKTO, k.KOSTL, k.KOKRS, k.PRCTR, k.AUFNR, w.POSID FROM EKKN k " +
                    "LEFT JOIN PRPS w ON w.MANDT = k.MANDT AND w.PSPNR = k.PS_PSP_PNR WHERE k.MANDT = @p0 AND k.EBELN = @p1 ORDER BY k.EBELP, k.ZEKKN", client, po) : new List<object[]>());
            Fill(f, "PO_ITEM_HISTORY", new[] { "PO_ITEM", "PROCESS_ID", "HIST_TYPE", "DOC_YEAR", "MAT_DOC", "MATDOC_ITM", "QUANTITY", "VAL_FORCUR", "IVVAL_FOR",
                "DB_CR_IND", "REF_DOC_YR", "REF_DOC", "REF_DOC_IT" },
                Asked("HISTORY") ? Rows("SELECT EBELP, VGABE, BEWTP, GJAHR, BELNR, BUZEI, MENGE, WRBTR, CASE BEWTP WHEN 'Q' THEN WRBTR ELSE '0.00' END, SHKZG, LFGJA, LFBNR, LFPOS " +
                    "FROM EKBE WHERE MANDT = @p0 AND EBELN = @p1 ORDER BY EBELP, GJAHR, BELNR, BUZEI", client, po) : new List<object[]>());
            if (header == null)
                messages.Add(("TYPE", "E"), ("CODE", "W5107"), ("MESSAGE", $"Purchase order {po} does not exist"));
        }

        /// <summary>
        /// Posts a logistics invoice (INVOICE_IND X) or credit memo against purchase order items: the PO and its
        /// items must exist, GR-based items need their goods receipt (REF_DOC), and the gross amount must equal the
        /// items plus tax plus delivery costs. The number is the next one of the fiscal year, written at commit.
        /// </summary>
        void IncomingInvoiceCreate(RfcFunction f, RfcDestination d)
        {
            var header = (RfcStructure)f.GetStructure("HEADERDATA");
            var items = f.Table("ITEMDATA").Rows;
            var messages = Fill(f, "RETURN", new[] { "TYPE", "ID", "NUMBER", "MESSAGE" }, new object[0][]);
            void Error(string number, string message) => messages.Add(("TYPE", "E"), ("ID", "M8"), ("NUMBER", number), ("MESSAGE", message));
            var companyCode = header.GetString("COMP_CODE");
            var postingDate = SapDate(header.GetValue("PSTNG_DATE"));
            var year = postingDate.Length >= 4 ? postingDate.Substring(0, 4) : DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
            var isInvoice = header.GetString("INVOICE_IND") == "X";
            if (items.Count == 0)
                Error("001", "No invoice items");
            var lines = new List<(RfcStructure Item, string Po, string PoItem, string Vendor, string Account, string CostCenter)>();
            foreach (var item in items)
            {
                var po = Alpha(item.GetString("PO_NUMBER"), 10);
                var poItem = Alpha(item.GetString("PO_ITEM"), 5);
                var row = Rows("SELECT h.LIFNR, h.BUKRS, i.WEBRE, i.LOEKZ, k.SAKTO, k.KOSTL FROM EKKO h JOIN EKPO i ON i.MANDT = h.MANDT AND i.EBELN = h.EBELN " +
                    "LEFT JOIN EKKN k ON k.MANDT = i.MANDT AND k.EBELN = i.EBELN AND k.EBELP = i.EBELP WHERE h.MANDT = @p0 AND h.EBELN = @p1 AND i.EBELP = @p2", client, po, poItem).FirstOrDefault();
                if (row == null || Text(row[3]) != "")
                {
                    Error("002", $"Purchase order item {po} {poItem} does not exist");
                    continue;
                }
                if (Text(row[1]) != companyCode)
                    Error("003", $"Purchase order {po} belongs to company code {Text(row[1])}, not {companyCode}");
                var grDoc = item.GetString("REF_DOC").Trim();
                if (Text(row[2]) == "X" && grDoc == "")
                    Error("004", $"Item {poItem}: goods-receipt-based invoice verification needs the goods receipt");
                else if (grDoc != "" && Convert.ToInt32(Scalar("SELECT count(*) FROM EKBE WHERE MANDT = @p0 AND EBELN = @p1 AND EBELP = @p2 AND BEWTP = 'E' " +
                    "AND ltrim(BELNR, '0') = ltrim(@p3, '0')", client, po, poItem, grDoc)) == 0)
                    Error("005", $"Goods receipt {grDoc} does not belong to purchase order item {po} {poItem}");
                lines.Add((item, po, poItem, Text(row[0]), Text(row[4]), Text(row[5])));
            }
            if (lines.Select(l => l.Vendor).Distinct().Count() > 1)
                Error("006", "The purchase orders belong to different vendors");
            var gross = Dec(header.GetValue("GROSS_AMOUNT"));
            var tax = f.Table("TAXDATA").Rows.Sum(r => Dec(r.GetValue("TAX_AMOUNT")));
            var balance = gross - items.Sum(i => Dec(i.GetValue("ITEM_AMOUNT"))) - tax - Dec(header.GetValue("DEL_COSTS"));
            if (balance != 0)
                Error("534", $"Balance not zero: {Amount(balance)}");
            if (messages.Rows.Count > 0)
                return;
            var last = Scalar("SELECT max(BELNR) FROM RBKP WHERE MANDT = @p0 AND GJAHR = @p1", client, year);
            // The number here is the year's highest RBKP number plus one, plus one more for each
            // invoice still waiting for commit. With no invoice yet in the year and one pending,
            // 5100000000 + 1 + 1 gives 5100000002. SAP draws invoice numbers from a number range
            // interval instead.
            var number = ((last is DBNull || last == null ? 5100000000L : long.Parse(last.ToString(), CultureInfo.InvariantCulture)) + 1 + pending.Count).ToString("D10", CultureInfo.InvariantCulture);
            var vendor = lines[0].Vendor;
            var reference = header.GetString("REF_DOC_NO").ToUpperInvariant();
            var documentDate = SapDate(header.GetValue("DOC_DATE"));
            string debit = isInvoice ? "S" : "H", credit = isInvoice ? "H" : "S";
            pending.Add(connection =>
            {
                void Insert(string sql, params object[] values)
                {
                    using (var command = Command(connection, sql, values))
                        command.ExecuteNonQuery();
                }
                Insert("INSERT INTO RBKP (MANDT, BELNR, GJAHR, BUKRS, LIFNR, XBLNR, BLDAT, BUDAT, WAERS, RMWWR, XRECH, BKTXT, USNAM) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12)",
                    client, number, year, companyCode, vendor, reference, documentDate, postingDate, header.GetString("CURRENCY"), Amount(gross), isInvoice ? "X" : "", header.GetString("HEADER_TXT"), user);
                // The accounting document reuses the invoice number here. In SAP the FI document
                // gets a number from its own number range and refers back to the invoice through
                // its reference key.
                Insert("INSERT INTO BKPF (MANDT, BUKRS, BELNR, GJAHR, BLART, BLDAT, BUDAT, XBLNR, BKTXT, USNAM) VALUES (@p0, @p1, @p2, @p3, 'RE', @p4, @p5, @p6, @p7, @p8)",
                    client, companyCode, number, year, documentDate, postingDate, reference, header.GetString("HEADER_TXT"), user);
                const string line = "INSERT INTO BSEG (MANDT, BUKRS, BELNR, GJAHR, BUZEI, KOART, SHKZG, LIFNR, HKONT, KOSTL, WRBTR, AUGDT, AUGCP, AUGBL) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, '', '', '')";
                // Only the vendor line and one line per item are written here, while SAP's
                // accounting document also carries tax lines. With TAXDATA or DEL_COSTS present,
                // the item debits therefore add up to less than the vendor credit for the gross
                // amount.
                Insert(line, client, companyCode, number, year, "001", "K", credit, vendor, "", "", Amount(gross));
                int lineNo = 1;
                foreach (var l in lines)
                {
                    var amount = Dec(l.Item.GetValue("ITEM_AMOUNT"));
                    var itemNo = lineNo.ToString("D6", CultureInfo.InvariantCulture);
                    Insert(line, client, companyCode, number, year, (++lineNo).ToString("D3"), "S", debit, "", l.Account, l.CostCenter, Amount(amount));
                    Insert("INSERT INTO RSEG (MANDT, BELNR, GJAHR, BUZEI, EBELN, EBELP, WRBTR, MENGE, SHKZG, LFBNR, LFGJA, LFPOS) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
                        client, number, year, itemNo, l.Po, l.PoItem, Amount(amount), l.Item.GetString("QUANTITY"), debit, l.Item.GetString("REF_DOC"), l.Item.GetString("REF_DOC_YEAR"), l.Item.GetString("REF_DOC_IT"));
                    Insert("INSERT INTO EKBE (MANDT, EBELN, EBELP, VGABE, GJAHR, BELNR, BUZEI, BEWTP, MENGE, WRBTR, SHKZG, LFGJA, LFBNR, LFPOS) VALUES (@p0, @p1, @p2, '2', @p3, @p4, @p5, 'Q', @p6, @p7, @p8, @p9, @p10, @p11)",
                        client, l.Po, l.PoItem, year, number, itemNo.Substring(2), l.Item.GetString("QUANTITY"), Amount(amount), debit, l.Item.GetString("REF_DOC_YEAR"), l.Item.GetString("REF_DOC"), l.Item.GetString("REF_DOC_IT"));
                }
            });
            f.SetValue("INVOICEDOCNUMBER", number);
            f.SetValue("FISCALYEAR", year);
            messages.Add(("TYPE", "S"), ("ID", "M8"), ("NUMBER", "060"), ("MESSAGE", $"Invoice document {number} {year} was created"));
        }

        /// <summary>
        /// The logistics invoices held (ERP_DOCUMENTS X); the system holds no transportation management documents.
        /// </summary>
        void IncomingInvoiceList(RfcFunction f, RfcDestination d)
        {
            f.Table("RETURN");
            Fill(f, "INVOICES", new[] { "INV_DOC_NO", "FISC_YEAR", "COMP_CODE", "VENDOR", "REF_DOC_NO", "DOC_DATE", "PSTNG_DATE", "CURRENCY", "GROSS_AMNT", "INVOICE_IND" },
                f.Import("ERP_DOCUMENTS") == "X" ? Rows("SELECT BELNR, GJAHR, BUKRS, LIFNR, XBLNR, BLDAT, BUDAT, WAERS, RMWWR, XRECH FROM RBKP WHERE MANDT = @p0 ORDER BY GJAHR, BELNR", client) : new List<object[]>());
        }

        /// <summary>
        /// Taxes per item (POSNR): every condition of the tax code (A053) whose jurisdiction is the item's or one of
        /// its levels (a prefix), at its KONP rate in percent of the item's amount.
        /// </summary>
        void CalculateTaxesNet(RfcFunction f, RfcDestination d)
        {
            var result = Fill(f, "TAX_ITEM_OUT", new[] { "POSNR", "KSCHL", "KTOSL", "TXJCD", "TXJCD_DEEP", "FWSTE", "WRBTR", "MSATZ" }, new object[0][]);
            foreach (var item in f.Table("TAX_ITEM_IN").Rows)
            {
                var jurisdiction = item.GetString("TXJCD").Trim();
                var baseAmount = Dec(item.GetValue("WRBTR"));
                foreach (var condition in Rows("SELECT a.KSCHL, k.KTOSL, a.TXJCD, k.KBETR FROM A053 a JOIN KONP k ON k.MANDT = a.MANDT AND k.KNUMH = a.KNUMH " +
                    "WHERE a.MANDT = @p0 AND a.MWSKZ = @p1 AND substr(@p2, 1, length(a.TXJCD)) = a.TXJCD ORDER BY length(a.TXJCD), a.KSCHL", client, item.GetString("MWSKZ"), jurisdiction))
                {
                    // The rate is taken as a percentage and divided by 100 here. In SAP, KONP
                    // stores percentage condition rates in tenths of a percent.
                    var rate = Dec(condition[3]);
                    result.Add(("POSNR", item.GetString("POSNR")), ("KSCHL", Text(condition[0])), ("KTOSL", Text(condition[1])), ("TXJCD", jurisdiction), ("TXJCD_DEEP", Text(condition[2])),
                        ("FWSTE", Amount(Math.Round(baseAmount * rate / 100m, 2, MidpointRounding.AwayFromZero))), ("WRBTR", Amount(baseAmount)), ("MSATZ", rate.ToString(CultureInfo.InvariantCulture)));
                }
            }
        }

        /// <summary>
        /// A WBS element's external number (with or without dots) to its internal number.
        /// </summary>
        void WbsConversionInput(RfcFunction f, RfcDestination d)
        {
            var input = Undotted(f.Import("INPUT"));
            var row = Rows("SELECT PSPNR, POSID FROM PRPS WHERE MANDT = @p0", client).FirstOrDefault(r => Undotted(Text(r[1])) == input);
            if (row == null)
                throw new RfcAbapException("NOT_FOUND", $"WBS element {f.Import("INPUT")} does not exist");
            f.SetValue("OUTPUT", Text(row[0]));
        }

        /// <summary>
        /// An E message when a logistics invoice (RBKP) of the same company code, vendor, currency, reference,
        /// invoice date, gross amount and kind (invoice or credit memo) was already posted.
        /// </summary>
        void DuplicateInvoiceCheck(RfcFunction f, RfcDestination d)
        {
            var messages = Fill(f, "RETURN", new[] { "TYPE", "ID", "NUMBER", "MESSAGE" }, new object[0][]);
            var amount = Dec(f.Import("I_RMWWR"));
            var found = Rows("SELECT BELNR, GJAHR, RMWWR FROM RBKP WHERE MANDT = @p0 AND BUKRS = @p1 AND LIFNR = @p2 AND WAERS = @p3 AND XBLNR = @p4 AND BLDAT = @p5 AND XRECH = @p6",
                client, f.Import("I_BUKRS") ?? "", Alpha(f.Import("I_LIFNR"), 10), f.Import("I_WAERS") ?? "", (f.Import("I_XBLNR") ?? "").Trim().ToUpperInvariant(),
                SapDate(f.GetValue("I_BLDAT")), f.Import("I_XRECH") == "X" ? "X" : "").FirstOrDefault(r => Dec(r[2]) == amount);
            if (found != null)
                messages.Add(("TYPE", "E"), ("ID", "M8"), ("NUMBER", "108"), ("MESSAGE", $"Invoice already entered as document {Text(found[0])} {Text(found[1])}"));
        }
    }
}
