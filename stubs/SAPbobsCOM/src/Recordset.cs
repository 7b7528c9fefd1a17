// Stand-in for the SAP Business One DI API (SAPbobsCOM) recordset and bridge, for builds and tests here: DoQuery
// runs the SQL as given on the company's SQLite file and keeps the rows.
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace SAPbobsCOM
{
    public class Field
    {
        private readonly Recordset owner;
        private readonly int index;
        internal Field(Recordset owner, int index) { this.owner = owner; this.index = index; }

        public string Name => owner.Names[index];

        // Integers come back as Int32 where they fit, as the DI API hands them out; NULL comes back as null.
        public object Value
        {
            get
            {
                var v = owner.Current[index];
                return v is DBNull ? null : v is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : v;
            }
            set => owner.Current[index] = value;
        }
    }

    public class Fields
    {
        private readonly Recordset owner;
        internal Fields(Recordset owner) { this.owner = owner; }
        public int Count => owner.Names.Count;
        /// <summary>
        /// An unknown name gives index -1 here, so nothing fails until Name or Value is read, which
        /// then throws ArgumentOutOfRangeException; the DI API's Fields.Item rejects an unknown
        /// field name at the call itself.
        /// </summary>
        public Field Item(object index) =>
            index is string name ? new Field(owner, owner.Names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) : new Field(owner, Convert.ToInt32(index));
    }

    public class Recordset
    {
        private readonly Company company;
        internal List<string> Names = new List<string>();
        internal List<object[]> Rows = new List<object[]>();
        private int position;

        internal Recordset(Company company) { this.company = company; }

        // One row over the given values (a document line's user fields): setting a field's Value writes into them.
        internal static Recordset OfRow(List<string> names, object[] values) => new Recordset(null) { Names = names, Rows = new List<object[]> { values } };

        internal object[] Current => Rows[position];
        public bool EoF => position >= Rows.Count;
        public int RecordCount => Rows.Count;
        public Fields Fields => new Fields(this);
        public void MoveNext() => position++;
        public void MoveFirst() => position = 0;

        public void DoQuery(string queryStr) => Load(queryStr, null);

        internal void Load(string sql, Dictionary<string, object> parameters)
        {
            Names = new List<string>();
            Rows = new List<object[]>();
            position = 0;
            using (var cmd = new SqliteCommand(sql, company.Connection))
            {
                if (parameters != null)
                    foreach (var p in parameters)
                        cmd.Parameters.AddWithValue(p.Key, p.Value);
                using (var reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                        Names.Add(reader.GetName(i));
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        Rows.Add(row);
                    }
                }
            }
        }
    }

    public class SBObob
    {
        private readonly Company company;
        internal SBObob(Company company) { this.company = company; }

        public Recordset GetBPList(BoCardTypes cardType)
        {
            var rs = new Recordset(company);
            rs.Load("select CardCode, CardName from OCRD where CardType = @type order by CardCode",
                new Dictionary<string, object> { ["@type"] = cardType == BoCardTypes.cCustomer ? "C" : "S" });
            return rs;
        }

        public Recordset GetObjectKeyBySingleValue(BoObjectTypes objectType, string fieldName, object value, BoQueryConditions condition)
        {
            string table, key;
            switch (objectType)
            {
                case BoObjectTypes.oItems: table = "OITM"; key = "ItemCode"; break;
                case BoObjectTypes.oChartOfAccounts: table = "OACT"; key = "AcctCode"; break;
                default: throw new NotSupportedException($"Object type {objectType} has no key lookup.");
            }
            if (string.IsNullOrEmpty(fieldName) || !System.Text.RegularExpressions.Regex.IsMatch(fieldName, "^[A-Za-z_][A-Za-z0-9_]*$"))
                throw new ArgumentException($"Invalid field name '{fieldName}'.");
            var rs = new Recordset(company);
            rs.Load($"select {key} from {table} where \"{fieldName}\" = @value", new Dictionary<string, object> { ["@value"] = value });
            return rs;
        }
    }

    public class Items
    {
        private readonly Company company;
        internal Items(Company company) { this.company = company; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }

        /// <summary>
        /// Only ItemCode and ItemName are read here, whereas the DI API's Items object loads the
        /// whole item master record on GetByKey.
        /// </summary>
        public bool GetByKey(string itemCode)
        {
            var rs = new Recordset(company);
            rs.Load("select ItemCode, ItemName from OITM where ItemCode = @code", new Dictionary<string, object> { ["@code"] = itemCode });
            if (rs.EoF) return false;
            ItemCode = (string)rs.Fields.Item(0).Value;
            ItemName = rs.Fields.Item(1).Value as string;
            return true;
        }
    }

    public class ChartOfAccounts
    {
        private readonly Company company;
        internal ChartOfAccounts(Company company) { this.company = company; }
        public string Code { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Only the account code and name are read here, whereas the DI API's ChartOfAccounts
        /// object loads the whole account record on GetByKey.
        /// </summary>
        public bool GetByKey(string code)
        {
            var rs = new Recordset(company);
            rs.Load("select AcctCode, AcctName from OACT where AcctCode = @code", new Dictionary<string, object> { ["@code"] = code });
            if (rs.EoF) return false;
            Code = (string)rs.Fields.Item(0).Value;
            Name = rs.Fields.Item(1).Value as string;
            return true;
        }
    }
}
