// Stand-in for Dynamics GP eConnect (Microsoft.Dynamics.GP.eConnect), for builds and tests here: reads the eConnect
// XML it is given and keeps payables vouchers (PM10000 and their distributions), POP match invoices and the next
// document numbers in the PostgreSQL database the SQL Server style connection string names (Data Source = host,
// Initial Catalog = database; integrated security logs on as PGUSER or the current user).
using Microsoft.Dynamics.GP.eConnect.Serialization;
using Npgsql;
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace Microsoft.Dynamics.GP.eConnect
{
    public enum IncrementDecrement
    {
        Increment,
        Decrement
    }

    internal static class GPCompany
    {
        private const string Schema = @"
create table if not exists PM10000 (VCHNUMWK varchar(21) primary key, VENDORID varchar(15) not null, DOCTYPE smallint,
  DOCNUMBR varchar(21) not null, DOCDATE date, DUEDATE date, PSTGDATE date, DOCAMNT numeric(19,5), PRCHAMNT numeric(19,5),
  TAXAMNT numeric(19,5), FRTAMNT numeric(19,5), MSCCHAMT numeric(19,5), TRDISAMT numeric(19,5), BACHNUMB varchar(15),
  TRXDSCRN varchar(30), PORDNMBR varchar(21), PYMTRMID varchar(21), CURNCYID varchar(15));
create table if not exists PM_DISTRIBUTION (VCHRNMBR varchar(21) not null, DSTSQNUM int, DISTTYPE smallint, ACTNUMST varchar(129),
  ACTINDX int, DEBITAMT numeric(19,5), CRDTAMNT numeric(19,5), DISTREF varchar(30), VENDORID varchar(15));
create table if not exists POP_MATCH_INVOICE (POPRCTNM varchar(17) primary key, VENDORID varchar(15) not null, VNDDOCNM varchar(21),
  RECEIPTDATE date, BACHNUMB varchar(15), SUBTOTAL numeric(19,5), TAXAMNT numeric(19,5), FRTAMNT numeric(19,5),
  MISCAMNT numeric(19,5), TRDISAMT numeric(19,5), PYMTRMID varchar(21), CURNCYID varchar(15));
create table if not exists POP_MATCH_INVOICE_LINE (POPRCTNM varchar(17) not null, RCPTLNNM int, PONUMBER varchar(17), POLNENUM int,
  ITEMNMBR varchar(31), VNDITNUM varchar(31), UOFM varchar(9), QTYINVCD numeric(19,5), UNITCOST numeric(19,5), EXTDCOST numeric(19,5),
  POPMTCHSHPRCPT varchar(17), SHIPRCPTLNNM int);
create table if not exists POP_MATCH_INVOICE_DIST (POPRCTNM varchar(17) not null, SEQNUMBR int, DISTTYPE smallint, ACTNUMST varchar(129),
  DEBITAMT numeric(19,5), CRDTAMNT numeric(19,5), DISTREF varchar(30));
create table if not exists POP_MATCH_INVOICE_TAX (POPRCTNM varchar(17) not null, RCPTLNNM int, TAXDTLID varchar(15), TAXAMNT numeric(19,5),
  TAXPURCH numeric(19,5), TOTPURCH numeric(19,5), ACTNUMST varchar(129));
create table if not exists NEXT_DOC_NUMBERS (SERIES varchar(30) primary key, NEXTNUMBER varchar(21) not null);
insert into NEXT_DOC_NUMBERS values ('PM Voucher', '00000000000000001'), ('POP Receipt', 'RCT00000000000001') on conflict do nothing;";

        /// <summary>
        /// The connection string is read in its SQL Server form, but the connection opened is to
        /// PostgreSQL through Npgsql, with pooling off. eConnect itself connects to the Dynamics GP
        /// company database on SQL Server.
        /// </summary>
        internal static NpgsqlConnection Open(string connectionString)
        {
            var sql = new DbConnectionStringBuilder { ConnectionString = connectionString ?? "" };
            string Get(string key) => sql.TryGetValue(key, out var v) ? Convert.ToString(v) : null;
            var server = Get("Data Source") ?? Get("Server") ?? "";
            var database = Get("Initial Catalog") ?? Get("Database");
            if (string.IsNullOrWhiteSpace(database))
                throw new ArgumentException("The connection string names no company database (Initial Catalog).");
            var pg = new NpgsqlConnectionStringBuilder { Database = database, Pooling = false };
            // "host\instance" and "host,port" as SQL Server names them.
            var m = Regex.Match(server.Trim(), @"^(tcp:)?(?<host>[^\\,]*)(\\[^,]*)?(,(?<port>\d+))?$");
            pg.Host = m.Success && m.Groups["host"].Value != "" && m.Groups["host"].Value != "." && !m.Groups["host"].Value.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                ? m.Groups["host"].Value : "localhost";
            if (m.Groups["port"].Success) pg.Port = int.Parse(m.Groups["port"].Value);
            if (bool.TryParse(Get("Integrated Security"), out var integrated) && integrated || string.Equals(Get("Integrated Security"), "SSPI", StringComparison.OrdinalIgnoreCase) || Get("User ID") == null)
                pg.Username = Environment.GetEnvironmentVariable("PGUSER") ?? Environment.UserName;
            else
            {
                pg.Username = Get("User ID");
                pg.Password = Get("Password");
            }
            if (int.TryParse(Get("Connect Timeout") ?? Get("Connection Timeout"), out var timeout)) pg.Timeout = timeout;
            var conn = new NpgsqlConnection(pg.ConnectionString);
            conn.Open();
            // Every open runs the schema script, creating these tables when they are missing and
            // seeding the two number series. eConnect creates no tables; it writes into the GP
            // company's own tables through its stored procedures.
            using (var cmd = new NpgsqlCommand(Schema, conn))
                cmd.ExecuteNonQuery();
            return conn;
        }

        internal static int Execute(NpgsqlConnection conn, string sql, params object[] values)
        {
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                return cmd.ExecuteNonQuery();
            }
        }

        internal static object Scalar(NpgsqlConnection conn, string sql, params object[] values)
        {
            using (var cmd = new NpgsqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                return cmd.ExecuteScalar();
            }
        }

        internal static object Date(string value) =>
            string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture).Date;

        internal static string Empty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public class eConnectMethods : IDisposable
    {
        /// <summary>Answers an RQeConnectOutType request with the documents of that type, as XML.</summary>
        public string GetEntity(string connectionString, string xml)
        {
            var request = Parse(xml).RQeConnectOutType?.FirstOrDefault()?.eConnectOut
                ?? throw new ArgumentException("The request holds no eConnectOut element.");
            string table, key;
            switch (request.DOCTYPE)
            {
                case "Payables_Transaction": table = "PM10000"; key = "VCHNUMWK"; break;
                case "POP_Receipt": table = "POP_MATCH_INVOICE"; key = "POPRCTNM"; break;
                default: throw new ArgumentException($"Document type '{request.DOCTYPE}' is not known.");
            }
            var result = new StringBuilder();
            using (var conn = GPCompany.Open(connectionString))
            using (var cmd = new NpgsqlCommand($"select * from {table} order by {key} limit @p0", conn))
            {
                cmd.Parameters.AddWithValue("p0", request.ROWCOUNT > 0 ? request.ROWCOUNT : int.MaxValue);
                using (var writer = XmlWriter.Create(result, new XmlWriterSettings { OmitXmlDeclaration = true }))
                using (var reader = cmd.ExecuteReader())
                {
                    writer.WriteStartElement("root");
                    writer.WriteStartElement("eConnect");
                    writer.WriteAttributeString("ACTION", request.ACTION.ToString());
                    while (reader.Read())
                    {
                        writer.WriteStartElement(request.DOCTYPE);
                        for (int i = 0; i < reader.FieldCount; i++)
                            if (!reader.IsDBNull(i))
                                writer.WriteElementString(reader.GetName(i).ToUpperInvariant(), Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }
            return result.ToString();
        }

        /// <summary>Posts the payables vouchers and match invoices of the document in one transaction.</summary>
        public string CreateTransactionEntity(string connectionString, string xml)
        {
            var doc = Parse(xml);
            using (var conn = GPCompany.Open(connectionString))
            using (var tx = conn.BeginTransaction())
            {
                foreach (var pm in doc.PMTransactionType ?? new PMTransactionType[0])
                    InsertVoucher(conn, pm);
                foreach (var pop in doc.POPEnterMatchInvoiceType ?? new POPEnterMatchInvoiceType[0])
                    InsertMatchInvoice(conn, pop);
                tx.Commit();
            }
            return xml;
        }

        /// <summary>
        /// A rejected document raises ArgumentException or InvalidOperationException with a message
        /// of its own. eConnect reports a rejected document as an eConnectException that carries
        /// its error number and text.
        /// </summary>
        private static void InsertVoucher(NpgsqlConnection conn, PMTransactionType pm)
        {
            // Only these fields are checked. The vendor and the distribution accounts are not
            // looked up in any master table, whereas eConnect's procedures reject a vendor or
            // account that does not exist.
            var h = pm.taPMTransactionInsert ?? throw new ArgumentException("taPMTransactionInsert is missing.");
            if (GPCompany.Empty(h.VCHNUMWK) == null) throw new ArgumentException("Voucher number (VCHNUMWK) is empty.");
            if (GPCompany.Empty(h.VENDORID) == null) throw new ArgumentException("Vendor ID (VENDORID) is empty.");
            if (GPCompany.Empty(h.DOCNUMBR) == null) throw new ArgumentException("Document number (DOCNUMBR) is empty.");
            if (GPCompany.Scalar(conn, "select 1 from PM10000 where VCHNUMWK = @p0", h.VCHNUMWK.Trim()) != null)
                throw new InvalidOperationException($"Duplicate voucher number {h.VCHNUMWK}.");
            if (GPCompany.Scalar(conn, "select VCHNUMWK from PM10000 where VENDORID = @p0 and DOCNUMBR = @p1 and DOCTYPE = @p2", h.VENDORID.Trim(), h.DOCNUMBR.Trim(), h.DOCTYPE) is string other)
                throw new InvalidOperationException($"Document number {h.DOCNUMBR} already exists for vendor {h.VENDORID} (voucher {other.Trim()}).");
            var dists = pm.taPMDistribution_Items ?? new taPMDistribution_ItemsTaPMDistribution[0];
            if (dists.Length > 0 && dists.Sum(d => d.DEBITAMT) != dists.Sum(d => d.CRDTAMNT))
                throw new InvalidOperationException($"Distributions for voucher {h.VCHNUMWK} do not balance: debits {dists.Sum(d => d.DEBITAMT)}, credits {dists.Sum(d => d.CRDTAMNT)}.");
            // CREATEDIST is read but ignored, so a voucher sent without distributions is stored
            // without any. In eConnect, CREATEDIST set to 1 makes it build the default
            // distributions.
            GPCompany.Execute(conn, @"insert into PM10000 (VCHNUMWK, VENDORID, DOCTYPE, DOCNUMBR, DOCDATE, DUEDATE, PSTGDATE, DOCAMNT, PRCHAMNT,
  TAXAMNT, FRTAMNT, MSCCHAMT, TRDISAMT, BACHNUMB, TRXDSCRN, PORDNMBR, PYMTRMID, CURNCYID)
  values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17)",
                h.VCHNUMWK.Trim(), h.VENDORID.Trim(), h.DOCTYPE, h.DOCNUMBR.Trim(), GPCompany.Date(h.DOCDATE), GPCompany.Date(h.DUEDATE),
                GPCompany.Date(h.PSTGDATE), h.DOCAMNT, h.PRCHAMNT, h.TAXAMNT, h.FRTAMNT, h.MSCCHAMT, h.TRDISAMT, GPCompany.Empty(h.BACHNUMB),
                GPCompany.Empty(h.TRXDSCRN), GPCompany.Empty(h.PORDNMBR), GPCompany.Empty(h.PYMTRMID), GPCompany.Empty(h.CURNCYID));
            int seq = 0;
            foreach (var d in dists)
            {
                if (GPCompany.Empty(d.VCHRNMBR) != null && d.VCHRNMBR.Trim() != h.VCHNUMWK.Trim())
                    throw new InvalidOperationException($"Distribution voucher number {d.VCHRNMBR} differs from the voucher {h.VCHNUMWK}.");
                seq += 16384;
                GPCompany.Execute(conn, @"insert into PM_DISTRIBUTION (VCHRNMBR, DSTSQNUM, DISTTYPE, ACTNUMST, ACTINDX, DEBITAMT, CRDTAMNT, DISTREF, VENDORID)
  values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                    h.VCHNUMWK.Trim(), d.DSTSQNUM != 0 ? d.DSTSQNUM : seq, d.DISTTYPE, GPCompany.Empty(d.ACTNUMST), d.ACTINDX, d.DEBITAMT, d.CRDTAMNT,
                    GPCompany.Empty(d.DistRef), GPCompany.Empty(d.VENDORID) ?? h.VENDORID.Trim());
            }
        }

        private static void InsertMatchInvoice(NpgsqlConnection conn, POPEnterMatchInvoiceType pop)
        {
            var h = pop.taPopEnterMatchInvHdr ?? throw new ArgumentException("taPopEnterMatchInvHdr is missing.");
            if (GPCompany.Empty(h.POPRCTNM) == null) throw new ArgumentException("Receipt number (POPRCTNM) is empty.");
            if (GPCompany.Empty(h.VENDORID) == null) throw new ArgumentException("Vendor ID (VENDORID) is empty.");
            if (GPCompany.Scalar(conn, "select 1 from POP_MATCH_INVOICE where POPRCTNM = @p0", h.POPRCTNM.Trim()) != null)
                throw new InvalidOperationException($"Duplicate receipt number {h.POPRCTNM}.");
            var lines = pop.taPopEnterMatchInvLine_Items ?? new taPopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine[0];
            if (lines.Length == 0)
                throw new ArgumentException($"Match invoice {h.POPRCTNM} has no lines.");
            GPCompany.Execute(conn, @"insert into POP_MATCH_INVOICE (POPRCTNM, VENDORID, VNDDOCNM, RECEIPTDATE, BACHNUMB, SUBTOTAL, TAXAMNT, FRTAMNT,
  MISCAMNT, TRDISAMT, PYMTRMID, CURNCYID) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
                h.POPRCTNM.Trim(), h.VENDORID.Trim(), GPCompany.Empty(h.VNDDOCNM), GPCompany.Date(h.receiptdate), GPCompany.Empty(h.BACHNUMB),
                h.SUBTOTAL, h.TAXAMNT, h.FRTAMNT, h.MISCAMNT, h.TRDISAMT, GPCompany.Empty(h.PYMTRMID), GPCompany.Empty(h.CURNCYID));
            foreach (var l in lines)
                GPCompany.Execute(conn, @"insert into POP_MATCH_INVOICE_LINE (POPRCTNM, RCPTLNNM, PONUMBER, POLNENUM, ITEMNMBR, VNDITNUM, UOFM, QTYINVCD,
  UNITCOST, EXTDCOST, POPMTCHSHPRCPT, SHIPRCPTLNNM) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
                    h.POPRCTNM.Trim(), l.RCPTLNNM, GPCompany.Empty(l.PONUMBER), l.POLNENUM, GPCompany.Empty(l.ITEMNMBR), GPCompany.Empty(l.VNDITNUM),
                    GPCompany.Empty(l.UOFM), l.QTYINVCD, l.UNITCOST, l.EXTDCOST, GPCompany.Empty(l.POPMtchShpRcpt), l.ShipRCPTLNNM);
            foreach (var d in pop.taPopDistribution_Items ?? new taPopDistribution_ItemsTaPopDistribution[0])
                GPCompany.Execute(conn, @"insert into POP_MATCH_INVOICE_DIST (POPRCTNM, SEQNUMBR, DISTTYPE, ACTNUMST, DEBITAMT, CRDTAMNT, DISTREF)
  values (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", h.POPRCTNM.Trim(), d.SEQNUMBR, d.DISTTYPE, GPCompany.Empty(d.ACTNUMST), d.DEBITAMT, d.CRDTAMNT, GPCompany.Empty(d.DistRef));
            foreach (var t in pop.taPopRcptLineTaxInsert_Items ?? new taPopRcptLineTaxInsert_ItemsTaPopRcptLineTaxInsert[0])
                GPCompany.Execute(conn, @"insert into POP_MATCH_INVOICE_TAX (POPRCTNM, RCPTLNNM, TAXDTLID, TAXAMNT, TAXPURCH, TOTPURCH, ACTNUMST)
  values (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", h.POPRCTNM.Trim(), t.RCPTLNNM, GPCompany.Empty(t.TAXDTLID), t.TAXAMNT, t.TAXPURCH, t.TOTPURCH, GPCompany.Empty(t.ACTNUMST));
        }

        private static eConnectType Parse(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                throw new ArgumentException("The eConnect document is empty.");
            using (var reader = new StringReader(xml))
                return (eConnectType)new XmlSerializer(typeof(eConnectType)).Deserialize(reader);
        }

        public void Dispose() { }
    }

    public class GetNextDocNumbers : IDisposable
    {
        public string GetPMNextVoucherNumber(IncrementDecrement incDec, string connectionString) => Next("PM Voucher", incDec, connectionString);

        public string GetNextPOPReceiptNumber(IncrementDecrement incDec, string connectionString) => Next("POP Receipt", incDec, connectionString);

        // Increment hands out the stored number and stores the one after it; Decrement gives the last one back.
        private static string Next(string series, IncrementDecrement incDec, string connectionString)
        {
            using (var conn = GPCompany.Open(connectionString))
            using (var tx = conn.BeginTransaction())
            {
                var current = (string)GPCompany.Scalar(conn, "select NEXTNUMBER from NEXT_DOC_NUMBERS where SERIES = @p0 for update", series);
                var result = incDec == IncrementDecrement.Increment ? current : Step(current, -1);
                GPCompany.Execute(conn, "update NEXT_DOC_NUMBERS set NEXTNUMBER = @p0 where SERIES = @p1", Step(current, incDec == IncrementDecrement.Increment ? 1 : -1), series);
                tx.Commit();
                return result;
            }
        }

        // Adds delta to the trailing digits, keeping their width: RCT00000000000009 -> RCT00000000000010.
        private static string Step(string number, int delta)
        {
            var m = Regex.Match(number, @"^(.*?)(\d+)$");
            if (!m.Success)
                throw new InvalidOperationException($"The next number '{number}' ends in no digits.");
            var value = long.Parse(m.Groups[2].Value) + delta;
            if (value < 0)
                throw new InvalidOperationException($"The next number '{number}' cannot be decreased.");
            return m.Groups[1].Value + value.ToString().PadLeft(m.Groups[2].Value.Length, '0');
        }

        public void Dispose() { }
    }
}
