/*
 * Runs one ODBC query into an in-memory table and serves it row by row as CsvLine objects.
 * OpenAsync must complete first. Until then Headers and CurrentLine are null and NextLineAsync
 * returns false. The cursor starts before the first row, and NextLineAsync moves it forward. Each
 * row is converted to a CsvLine the first time it is read and cached by index. GetField reads the
 * current row by column position, or by column name using a cached index that ignores case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Connector.Client;
using TalraVan.Models.Import.Interfaces;
using TalraVan.Odbc;

namespace TalraVan.Models.Import
{
    public class OdbcDataReader : IImportDataReader
    {
        private readonly OdbcDriver _odbcDriver;
        private readonly string _connectionString;
        private readonly string _query;
        private readonly PlatformBitness _platform;
        private DataTable _table;

        private Dictionary<string, int> _headerCache;

        /// <summary>
        /// -1 means no row has been read yet, so CurrentLine stays null until the first successful
        /// NextLineAsync.
        /// </summary>
        private int _currentLine = -1;
        private string[] _headers;
        /// <summary>
        /// Converted rows are kept for the reader's lifetime. Reading the same row again returns
        /// the same CsvLine instance.
        /// </summary>
        private readonly Dictionary<int, CsvLine> _lines = new Dictionary<int, CsvLine>();

        public OdbcDataReader(OdbcDriver odbcDriver, string connectionString, string query, string platform)
        {
            _odbcDriver = odbcDriver;
            _connectionString = connectionString;
            _query = query;
            _platform = DataConnectionHelper.ParsePlatform(platform);
        }

        public OdbcDataReader(string connectionString, string query, string platform) : this(OdbcDriver.UniversalOdbc,
            connectionString, query, platform)
        {
        }

        public async Task OpenAsync()
        {
            _table = await DataConnectionHelper.RunQueryAsync(_odbcDriver, _connectionString, _query, _platform, true, TimeSpan.FromSeconds(300));
        }

        /// <summary>
        /// If this is read before OpenAsync, the result is null and nothing is cached, so a later
        /// read after opening still sees the columns.
        /// </summary>
        public string[] Headers => _headers ?? (_headers = _table?.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

        public CsvLine CurrentLine
        {
            get
            {
                if (_table is null || _currentLine < 0 || _currentLine >= _table.Rows.Count)
                    return null;
                if (!_lines.ContainsKey(_currentLine))
                    _lines[_currentLine] = ToCsvLine(_table.Rows[_currentLine]);

                return _lines[_currentLine];
            }
        }

        public string Source => "ODBC data source";

        public int? GetProcessed()
        {
            return null;
        }

        private CsvLine ToCsvLine(DataRow dataRow)
        {
            // Uses the cursor position as the line number, so this is only correct for the current
            // row, which is how CurrentLine calls it. A DBNull cell becomes an empty string.
            return new CsvLine(_currentLine, Headers, dataRow.ItemArray.Select(x => x.ToString()).ToArray());
        }

        public Task<bool> NextLineAsync()
        {
            // At the end, the cursor does not move, so the last row stays current after
            // NextLineAsync returns false.
            if (_table is null || _currentLine + 1 >= _table.Rows.Count)
                return Task.FromResult(false);

            _currentLine++;
            return Task.FromResult(true);
        }

        public string GetField(string fieldName)
        {
            var index = FindHeader(fieldName);
            // A current row is required: there must be a successful NextLineAsync before this
            // call.
            var values = CurrentLine.Values;
            if (index >= values.Length)
                throw new ArgumentOutOfRangeException($"Field {fieldName} not found in line {CurrentLine.LineNo}");
            return values[index];
        }

        public string GetField(int fieldIndex)
        {
            var values = CurrentLine.Values;
            if (fieldIndex >= values.Length)
                throw new ArgumentOutOfRangeException($"Field with index {fieldIndex} not found in line {CurrentLine.LineNo}");
            return values[fieldIndex];
        }

        private int FindHeader(string fieldName)
        {
            // Built once from the headers. If two column names differ only in case, the later
            // column wins.
            if (_headerCache is null)
            {
                _headerCache = new Dictionary<string, int>();

                for (var i = 0; i < Headers.Length; i++)
                    _headerCache[Headers[i].ToUpperInvariant()] = i;
            }

            // The requested name is trimmed and upper-cased, but header names are only
            // upper-cased. An unknown name throws IndexOutOfRangeException.
            if (_headerCache.TryGetValue(fieldName.Trim().ToUpperInvariant(), out var result))
                return result;

            throw new IndexOutOfRangeException($"Field {fieldName} not found");
        }
    }
}
