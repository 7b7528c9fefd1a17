// Stand-in for the SAP Business One DI API (SAPbobsCOM) company, for builds and tests here. Server names the folder
// that holds the company databases; CompanyDB is the SQLite file <Server>/<CompanyDB>.sqlite; users log on against
// the company's OUSR table (USER_CODE, PASSWORD). The connector's own SQL runs on that file as written.
using Mono.Data.Sqlite;
using System;
using System.IO;

namespace SAPbobsCOM
{
    public class Company
    {
        private string lastError = "";
        private string newObjectCode = "";
        internal SqliteConnection Connection { get; private set; }

        public BoDataServerTypes DbServerType { get; set; }
        public string Server { get; set; }
        public string CompanyDB { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseTrusted { get; set; }
        public BoSuppLangs language { get; set; }
        public bool Connected => Connection != null;

        /// <summary>
        /// This stub ignores DbServerType, UseTrusted and language, and checks the password as
        /// plain text against the company file's OUSR row, while the DI API uses these properties
        /// to reach the database server and log on. Failures here give the fixed codes -1 to -4,
        /// which need not match the DI API's error codes.
        /// </summary>
        public int Connect()
        {
            try
            {
                if (string.IsNullOrEmpty(Server) || !Directory.Exists(Server))
                    return Fail(-1, $"Server '{Server}' is not available.");
                var path = CompanyDatabase.PathOf(Server, CompanyDB ?? "");
                if (string.IsNullOrEmpty(CompanyDB) || !File.Exists(path))
                    return Fail(-2, $"Company database '{CompanyDB}' not found.");
                var conn = new SqliteConnection("Data Source=" + path);
                conn.Open();
                CompanyDatabase.EnsureSchema(conn);
                using (var cmd = new SqliteCommand("select PASSWORD from OUSR where USER_CODE = @user", conn))
                {
                    cmd.Parameters.AddWithValue("@user", UserName ?? "");
                    var stored = cmd.ExecuteScalar();
                    if (stored == null || stored is DBNull || (string)stored != (Password ?? ""))
                    {
                        conn.Dispose();
                        return Fail(-3, "Invalid user name or password.");
                    }
                }
                Connection = conn;
                lastError = "";
                return 0;
            }
            catch (Exception e)
            {
                return Fail(-4, e.Message);
            }
        }

        private int Fail(int code, string message)
        {
            lastError = message;
            return code;
        }

        internal int Fail(string message) => Fail(-5, message);

        internal void SetNewObjectCode(string code) => newObjectCode = code;

        public void Disconnect()
        {
            Connection?.Dispose();
            Connection = null;
        }

        public string GetLastErrorDescription() => lastError;

        public void GetNewObjectCode(out string code) => code = newObjectCode;

        /// <summary>
        /// Any type other than the four named here becomes a Documents object, which throws for a
        /// type it has no tables for, whereas the DI API returns an object for each business object
        /// type.
        /// </summary>
        public object GetBusinessObject(BoObjectTypes type)
        {
            if (Connection == null)
                throw new InvalidOperationException("The company is not connected.");
            switch (type)
            {
                case BoObjectTypes.BoRecordset: return new Recordset(this);
                case BoObjectTypes.BoBridge: return new SBObob(this);
                case BoObjectTypes.oItems: return new Items(this);
                case BoObjectTypes.oChartOfAccounts: return new ChartOfAccounts(this);
                default: return new Documents(this, type);
            }
        }
    }

    /// <summary>The company database: where it lives and the tables a company has.</summary>
    public static class CompanyDatabase
    {
        internal static string PathOf(string server, string companyDb) => Path.Combine(server, companyDb + ".sqlite");

        /// <summary>Makes an empty company with one user, as the company set-up does.</summary>
        public static string Create(string server, string companyDb, string userCode, string password)
        {
            var path = PathOf(server, companyDb);
            using (var conn = new SqliteConnection("Data Source=" + path))
            {
                conn.Open();
                EnsureSchema(conn);
                using (var cmd = new SqliteCommand("insert into OUSR (USER_CODE, PASSWORD) values (@u, @p)", conn))
                {
                    cmd.Parameters.AddWithValue("@u", userCode);
                    cmd.Parameters.AddWithValue("@p", password);
                    cmd.ExecuteNonQuery();
                }
            }
            return path;
        }

        // Header and line columns: those the connector's SQL names, and the DI property names for the rest.
        private const string Header = "(DocEntry integer primary key, DocNum integer, ObjType integer, CardCode text, CardName text, NumAtCard text, DocDate text, DocDueDate text, TaxDate text, CreationDate text, DocType text, HandWritten text, Comments text, JournalMemo text, Reference2 text, SalesPersonCode integer, DiscountPercent real, DocTotal real, TotalDiscount real, BPL_IDAssignedToInvoice integer, BPLName text, DocumentStatus text, Cancelled text)";
        private const string Line = "(DocEntry integer, LineNum integer, ItemCode text, ItemDescription text, AccountCode text, WarehouseCode text, TaxCode text, ProjectCode text, Price real, UnitPrice real, Quantity real, LineTotal real, TaxTotal real, OpenQty real, OpenInvQty real, RemainingOpenQuantity real, UnitsOfMeasurment real, BaseEntry integer, BaseLine integer, BaseType integer, LineStatus text, UseBaseUn text, UomCode text, UomCode2 text, unitMsr text, unitMsr2 text, primary key (DocEntry, LineNum))";

        internal static void EnsureSchema(SqliteConnection conn)
        {
            var sql = @"
create table if not exists OUSR (USER_CODE text primary key, PASSWORD text);
create table if not exists OCRD (CardCode text primary key, CardName text, CardType text, GroupNum integer);
create table if not exists OCTG (GroupNum integer primary key, PymntGroup text);
create table if not exists OITM (ItemCode text primary key, ItemName text, OnHand real default 0, Deleted text default 'N');
create table if not exists OSTC (Code text primary key, Name text);
create table if not exists OBPL (BPLId integer primary key, BPLName text, TaxIdNum text, Disabled text default 'N');
create table if not exists OACT (AcctCode text primary key, AcctName text, FormatCode text, Segment_0 text, Segment_1 text, Segment_2 text, Segment_3 text, Segment_4 text, Segment_5 text, Segment_6 text, Segment_7 text, Segment_8 text, Segment_9 text);
create table if not exists OSLP (SlpCode integer primary key, SlpName text);
create table if not exists DocumentBatches (ObjType integer, DocEntry integer, LineNum integer, Seq integer, BatchNumber text, Quantity real);
";
            foreach (var t in Documents.Tables.Values)
                sql += $"create table if not exists {t.Header} {Header};\ncreate table if not exists {t.Lines} {Line};\n";
            using (var cmd = new SqliteCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }
    }
}
