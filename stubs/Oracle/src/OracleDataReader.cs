// Stand-in for the Oracle client's data reader, for builds and tests here: reads through Npgsql, and names
// columns as Oracle does, where unquoted identifiers fold to upper case (PostgreSQL folds them to lower case), and
// describes every column's nullability as Oracle's schema table does.
using Npgsql;
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Oracle.StandIn
{
    public sealed class OracleDataReaderCore : DbDataReader
    {
        private readonly NpgsqlDataReader inner;

        internal OracleDataReaderCore(NpgsqlDataReader inner) { this.inner = inner; }

        // A name PostgreSQL folded (all lower case) is the one Oracle reports in upper case; quoted names stay.
        private static string Fold(string name) => name == name.ToLowerInvariant() ? name.ToUpperInvariant() : name;

        public override string GetName(int ordinal) => Fold(inner.GetName(ordinal));
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);

        public override DataTable GetSchemaTable()
        {
            var table = inner.GetSchemaTable();
            if (table != null)
                foreach (DataRow row in table.Rows)
                {
                    if (row["ColumnName"] is string name)
                        row["ColumnName"] = Fold(name);
                    // Oracle always says whether a column takes nulls; where Npgsql does not know, it may.
                    if (row["AllowDBNull"] == DBNull.Value)
                        row["AllowDBNull"] = true;
                }
            return table;
        }

        public override object this[int ordinal] => inner[ordinal];
        public override object this[string name] => inner[name];
        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => inner.NextResult();
        public override bool Read() => inner.Read();
        public override void Close() => inner.Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
