/*
 * Extends the CsvHelper reader so that a file without a header row still has column names,
 * generated spreadsheet-style (A, B, ..., Z, AA, AB, ...) from the field count of the current
 * record.
 */
using System;
using System.IO;
using System.Linq;
using CsvHelper;
using CsvHelper.Configuration;
using TalraVan.Models.Import.Interfaces;

namespace TalraVan.Models.Import
{
    internal class CsvReaderEx : CsvReader
    {
        private static readonly string HeaderChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private string[] _headers = null;

        public CsvReaderEx(TextReader reader, IReaderConfiguration configuration)
            : base(reader, configuration, false)
        {
        }

        public override string[] HeaderRecord
        {
            get
            {
                return base.HeaderRecord?.Length > 0 ? base.HeaderRecord : GetSelfNamedFieldHeaders();
            }
        }

        private string[] GetSelfNamedFieldHeaders()
        {
            // Names are rebuilt only when a record has more fields than are cached, so a later,
            // shorter record still gets the longer array.
            if (_headers == null || Parser.Count > _headers.Length)
            {
                _headers = Enumerable.Range(0, Parser.Count).Select(GetHeaderName).ToArray();
            }

            return _headers;
        }

        private static string GetHeaderName(int index)
        {
            // Worked examples: 0 gives A, 25 gives Z, 26 gives AA, 52 gives BA and 702 gives AAA.
            var result = HeaderChars[index % HeaderChars.Length].ToString();
            if (index >= HeaderChars.Length)
            {
                do
                {
                    index /= HeaderChars.Length;
                    result = HeaderChars[(index - 1) % HeaderChars.Length] + result;
                }
                while (index > HeaderChars.Length);
            }
            return result;
        }
    }
}
