// Stand-in for an SAP system, for builds and tests here: a SQLite database (file named by the destination's
// ASHOST) holding the SAP tables the helper reads (USR02 users, BKPF/BSEG documents, LFB1, SKAT ...); function
// modules answer from it (the vendor, project, cost-center, purchasing and invoice ones in Modules.cs). Postings made
// in a session are written at BAPI_TRANSACTION_COMMIT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SAP.Middleware.Connector
{
    internal partial class SapSystem
    {
        readonly string database;
        readonly string client;
        readonly string user;
        readonly List<Action<SqliteConnection>> pending = new List<Action<SqliteConnection>>();
        readonly Dictionary<string, Action<RfcFunction, RfcDestination>> functions;

        SapSystem(string database, string client, string user)
        {
            this.database = database;
            this.client = client;
            this.user = user;
            functions = new Dictionary<string, Action<RfcFunction, RfcDestination>>(StringComparer.OrdinalIgnoreCase)
            {
                ["BAPI_USER_GET_DETAIL"] = UserGetDetail,
                ["RFC_READ_TABLE"] = ReadTable,
                ["ZMTS_RFC_READ_TABLE"] = ReadTable,
                ["BAPI_GL_ACC_GETLIST"] = GlAccountList,
                ["BAPI_ACC_DOCUMENT_POST"] = AccDocumentPost,
                ["BAPI_TRANSACTION_COMMIT"] = (f, d) => Commit(),
                ["BAPI_VENDOR_FIND"] = VendorFind,
                ["BAPI_VENDOR_GETDETAIL"] = VendorGetDetail,
                ["BAPI_PROJECTDEF_GETLIST"] = ProjectList,
                ["BAPI_BUS2054_GETDATA"] = WbsGetData,
                ["BAPI_COSTCENTER_GETLIST"] = CostCenterList,
                ["BAPI_COSTCENTER_GETDETAIL1"] = CostCenterDetail,
                ["BAPI_CONTROLLINGAREA_FIND"] = ControllingAreaFind,
                ["BAPI_COSTELEM_GETLIST"] = CostElementList,
                ["BAPI_PO_GETDETAIL"] = PoGetDetail,
                ["BAPI_INCOMINGINVOICE_CREATE"] = IncomingInvoiceCreate,
                ["BAPI_INCOMINGINVOICE_GETLIST"] = IncomingInvoiceList,
                ["CALCULATE_TAXES_NET"] = CalculateTaxesNet,
                ["ZCONVERSION_EXIT_ABPSP_INPUT"] = WbsConversionInput,
                ["ZMRM_DUPLICATE_INVOICE_CHECK"] = DuplicateInvoiceCheck,
            };
        }

        public static SapSystem Logon(string host, string systemNumber, string client, string user, string password)
        {
            if (string.IsNullOrEmpty(host) || !File.Exists(host))
                throw new RfcCommunicationException($"LOCATION    CPIC (TCP/IP) on local host\nERROR       partner '{host}:33{systemNumber}' not reached\nTIME        {DateTime.Now}");
            var system = new SapSystem(host, client, user);
            var found = system.Scalar("SELECT count(*) FROM USR02 WHERE MANDT = @p0 AND BNAME = @p1 AND PASSWORD = @p2", client, (user ?? "").ToUpperInvariant(), password);
            if (Convert.ToInt32(found) == 0)
                throw new RfcLogonException("Name or password is incorrect (repeat logon)");
            return system;
        }

        public bool HasFunction(string name) => functions.ContainsKey(name);

        public void Invoke(RfcFunction function, RfcDestination destination)
        {
            functions[function.Name](function, destination);
            if (!destination.InContext && !function.Name.Equals("BAPI_TRANSACTION_COMMIT", StringComparison.OrdinalIgnoreCase))
                Rollback();
        }

        public void Commit()
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var action in pending)
                    action(connection);
                transaction.Commit();
            }
            pending.Clear();
        }

        public void Rollback() => pending.Clear();

        SqliteConnection Open()
        {
            var connection = new SqliteConnection("Data Source=" + database);
            connection.Open();
            return connection;
        }

        static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
        {
            var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        object Scalar(string sql, params object[] values)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, values))
                return command.ExecuteScalar();
        }

        List<object[]> Rows(string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (var connection = Open())
            using (var command = Command(connection, sql, values))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            return rows;
        }

        static RfcTable Return(RfcFunction f, string type, string id, string number, string message)
        {
            var table = f.Table("RETURN");
            table.Add(("TYPE", type), ("ID", id), ("NUMBER", number), ("MESSAGE", message));
            return table;
        }

        void UserGetDetail(RfcFunction f, RfcDestination d)
        {
            var name = (f.Import("USERNAME") ?? "").ToUpperInvariant();
            var rows = Rows("SELECT BNAME, FIRSTNAME, LASTNAME FROM USR02 WHERE MANDT = @p0 AND BNAME = @p1", client, name);
            f.Table("RETURN");
            if (rows.Count == 0)
            {
                Return(f, "E", "01", "124", $"User {name} does not exist");
                return;
            }
            var address = f.GetStructure("ADDRESS");
            address.SetValue("FIRSTNAME", rows[0][1]?.ToString());
            address.SetValue("LASTNAME", rows[0][2]?.ToString());
            address.SetValue("FULLNAME", (rows[0][1] + " " + rows[0][2]).Trim());
        }

        static readonly Regex Name = new Regex("^[A-Z0-9_/]+$", RegexOptions.IgnoreCase);
        static readonly Regex Literal = new Regex("'(?:[^']|'')*'");

        /// <summary>
        /// The generic table read: the FIELDS of QUERY_TABLE whose rows meet the OPTIONS text (an ABAP where
        /// clause, its lines joined), each row one WA of values joined by DELIMITER.
        /// </summary>
        void ReadTable(RfcFunction f, RfcDestination d)
        {
            var table = f.Import("QUERY_TABLE") ?? "";
            if (!Name.IsMatch(table) || Convert.ToInt32(Scalar("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @p0", table)) == 0)
                throw new RfcAbapException("TABLE_NOT_AVAILABLE", $"Table {table} is not available");
            var delimiter = f.Import("DELIMITER") ?? "";
            var fieldsTable = f.Table("FIELDS");
            var fields = fieldsTable.Rows.Select(r => r.GetString("FIELDNAME").Trim()).Where(n => n != "").ToList();
            if (fields.Count == 0)
                fields = Rows($"PRAGMA table_info({table})").Select(r => r[1].ToString()).ToList();
            if (fields.Any(n => !Name.IsMatch(n)))
                throw new RfcAbapException("FIELD_NOT_VALID", "Field name not valid");
            // ABAP compares character fields without their trailing blanks: so are the where text's literals
            var where = Literal.Replace(string.Join(" ", f.Table("OPTIONS").Rows.Select(r => r.GetString("TEXT"))), m => m.Value.Substring(0, m.Value.Length - 1).TrimEnd(' ') + "'");
            // a client-dependent table shows the rows of the logon client only
            var clientDependent = Rows($"PRAGMA table_info({table})").Any(r => r[1].ToString().Equals("MANDT", StringComparison.OrdinalIgnoreCase));
            var conditions = (clientDependent ? "MANDT = @p0" : "") + (string.IsNullOrWhiteSpace(where) ? "" : (clientDependent ? " AND " : "") + "(" + where + ")");
            var sql = $"SELECT {string.Join(", ", fields)} FROM {table}" + (conditions == "" ? "" : " WHERE " + conditions);
            List<object[]> rows;
            try
            {
                rows = Rows(sql, clientDependent ? new object[] { client } : new object[0]);
            }
            catch (SqliteException ex)
            {
                throw new RfcAbapException(ex.Message.Contains("no such column") ? "FIELD_NOT_VALID" : "OPTION_NOT_VALID", ex.Message);
            }
            fieldsTable.Rows.Clear();
            int offset = 0;
            foreach (var field in fields)
            {
                // RFC_READ_TABLE in SAP gives each field's position and width in the fixed-width
                // WA row, but here LENGTH is always 0 and TYPE is always C, and OFFSET grows only
                // by the delimiter length. Fields A and B with delimiter | therefore get offsets 0
                // and 1, so rows can only be split on the delimiter.
                fieldsTable.Add(("FIELDNAME", field), ("OFFSET", offset.ToString(CultureInfo.InvariantCulture)), ("LENGTH", "0"), ("TYPE", "C"), ("FIELDTEXT", field));
                offset += delimiter.Length;
            }
            var data = f.Table("DATA");
            data.Columns.Add("WA");
            foreach (var row in rows)
                data.Add(("WA", string.Join(delimiter, row.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))));
        }

        void GlAccountList(RfcFunction f, RfcDestination d)
        {
            var list = f.Table("ACCOUNT_LIST");
            list.Columns.AddRange(new[] { "COMP_CODE", "GL_ACCOUNT", "SHORT_TEXT", "LONG_TEXT" });
            f.Table("RETURN");
            // SKAT is joined on the account number alone, without language, chart of accounts or
            // client. An account with texts in several languages therefore comes back once per
            // text, whereas the SAP BAPI returns the texts of the requested language.
            foreach (var row in Rows("SELECT b.BUKRS, b.SAKNR, t.TXT20, t.TXT50 FROM SKB1 b LEFT JOIN SKAT t ON t.SAKNR = b.SAKNR WHERE b.BUKRS = @p0 ORDER BY b.SAKNR", f.Import("COMPANYCODE")))
                list.Add(("COMP_CODE", row[0]), ("GL_ACCOUNT", row[1]), ("SHORT_TEXT", row[2]), ("LONG_TEXT", row[3]));
        }

        static string SapDate(object value)
        {
            var text = value?.ToString() ?? "";
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.ToString("yyyyMMdd") : text.Replace("-", "");
        }

        static decimal Dec(object value) => decimal.TryParse(value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

        /// <summary>
        /// Posts an accounting document: a BKPF header and one BSEG line per payable (vendor, K) and G/L (S) item,
        /// debit (S) or credit (H) by the sign of its currency amount. The number is the next free one of the
        /// company code and year; it is written at commit.
        /// </summary>
        void AccDocumentPost(RfcFunction f, RfcDestination d)
        {
            var header = (RfcStructure)f.GetStructure("DOCUMENTHEADER");
            var companyCode = header.GetString("COMP_CODE");
            var postingDate = SapDate(header.GetValue("PSTNG_DATE"));
            var year = postingDate.Length >= 4 ? postingDate.Substring(0, 4) : DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
            var amounts = f.Table("CURRENCYAMOUNT").Rows.ToDictionary(r => r.GetString("ITEMNO_ACC").TrimStart('0'), r => Dec(r.GetValue("AMT_DOCCUR")));
            var lines = f.Table("ACCOUNTPAYABLE").Rows.Select(r => (Item: r, Kind: "K")).Concat(f.Table("ACCOUNTGL").Rows.Select(r => (Item: r, Kind: "S"))).ToList();
            if (lines.Count == 0 || string.IsNullOrEmpty(companyCode))
            {
                Return(f, "E", "RW", "609", "Error in document: no items or no company code");
                return;
            }
            var balance = lines.Sum(l => amounts.TryGetValue(l.Item.GetString("ITEMNO_ACC").TrimStart('0'), out var a) ? a : 0m);
            if (balance != 0)
            {
                Return(f, "E", "RW", "609", "Error in document: BKPFF $ " + companyCode);
                Return(f, "E", "F5", "702", $"Balance in transaction currency: {balance.ToString("0.00", CultureInfo.InvariantCulture)}");
                return;
            }
            var last = Scalar("SELECT max(BELNR) FROM BKPF WHERE MANDT = @p0 AND BUKRS = @p1 AND GJAHR = @p2 AND BLART NOT IN ('RE', 'RN')", client, companyCode, year);
            // SAP draws the number from the document number range. Here it is the highest number
            // of that company code and year (document types RE and RN left out), plus one, plus
            // the postings still pending. So 1900000004 with one posting pending gives 1900000006,
            // and with no documents and nothing pending the number is 1900000001.
            var number = ((last is DBNull || last == null ? 1900000000L : long.Parse(last.ToString(), CultureInfo.InvariantCulture)) + 1 + pending.Count).ToString("D10", CultureInfo.InvariantCulture);
            pending.Add(connection =>
            {
                using (var command = Command(connection, "INSERT INTO BKPF (MANDT, BUKRS, BELNR, GJAHR, BLART, BLDAT, BUDAT, XBLNR, BKTXT, USNAM) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                    new object[] { client, companyCode, number, year, header.GetString("DOC_TYPE"), SapDate(header.GetValue("DOC_DATE")), postingDate, header.GetString("REF_DOC_NO").ToUpperInvariant(), header.GetString("HEADER_TXT"), user }))
                    command.ExecuteNonQuery();
                int lineNo = 0;
                foreach (var (item, kind) in lines)
                {
                    var amount = amounts.TryGetValue(item.GetString("ITEMNO_ACC").TrimStart('0'), out var a) ? a : 0m;
                    using (var command = Command(connection, "INSERT INTO BSEG (MANDT, BUKRS, BELNR, GJAHR, BUZEI, KOART, SHKZG, LIFNR, HKONT, KOSTL, WRBTR, AUGDT, AUGCP, AUGBL) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, '', '', '')",
                        new object[] { client, companyCode, number, year, (++lineNo).ToString("D3"), kind, amount < 0 ? "H" : "S", item.GetString("VENDOR_NO"), item.GetString("GL_ACCOUNT"),
                            item.GetString("COSTCENTER"), Math.Abs(amount).ToString("0.00", CultureInfo.InvariantCulture) }))
                        command.ExecuteNonQuery();
                }
            });
            Return(f, "S", "RW", "605", $"Document posted successfully: BKPFF {number}{companyCode}{year} {d.Parameters[RfcConfigParameters.SystemID]}CLNT{client}");
        }
    }
}
