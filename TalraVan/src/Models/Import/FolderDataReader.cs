/*
 * Presents a directory's top-level file paths as rows with two columns, Files and Today, where
 * Today is the construction date formatted as yyyyMMdd.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Models.Import.Interfaces;
using TalraVan.Utils;

namespace TalraVan.Models.Import
{
    public class FolderDataReader : IImportDataReader
    {
        private int _currentLine;
        private readonly List<string> _filesWithHeaders = new List<string>();
        private string _today;

        private readonly string _source;

        public FolderDataReader(string path)
        {
            // Entry 0 is the literal Files header and the cursor starts there, so the first
            // NextLineAsync moves onto the first real file. A folder with two files yields two
            // true results, then false.
            _filesWithHeaders.AddRange(Headers.Take(1));
            _filesWithHeaders.AddRange(Directory.GetFiles(path));
            _today = DateTime.Today.ToString("yyyyMMdd");
            _source = path;
        }

        public Task OpenAsync()
        {
            return Task.CompletedTask;
        }

        public string[] Headers => new[] { "Files", "Today" };

        public CsvLine CurrentLine => new CsvLine(_currentLine, Headers, new[] { _filesWithHeaders[_currentLine], _today });

        public string Source => _source;

        public Task<bool> NextLineAsync()
        {
            if (_currentLine + 1 >= _filesWithHeaders.Count)
            {
                return Task.FromResult(false);
            }
            _currentLine++;
            return Task.FromResult(true);
        }

        public string GetField(string fieldName)
        {
            // Any name other than Today, compared case-insensitively, returns the current file
            // path.
            if (fieldName.Equals("Today", StringComparison.InvariantCultureIgnoreCase))
                return _today;

            return _filesWithHeaders[_currentLine];
        }

        public int? GetProcessed() => null;
    }
}
