/*
 * Checks that file names referenced in CSV columns of type File match the files in the import's
 * files folder, in both directions. CheckLine runs for each CSV line and counts references;
 * CheckFiles runs afterwards and reports folder files that no line referenced. Failures from both
 * steps accumulate in _checkFails, and CheckFiles throws once after logging all of them. With
 * StrongFileValidation off there are no columns to check, so both methods do nothing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using CsvHelper;
using TalraVan.Exceptions;
using TalraVan.Resources;
using System.Linq;
using TalraVan.Models.Import.Interfaces;

namespace TalraVan.Models.Import
{
    class FilesValidator : IFilesValidator
    {
        private readonly ImportSettings _settings;
        private bool _checkFails;
        /// <summary>
        /// Each file name in the folder mapped to how many lines referenced it.
        /// </summary>
        private readonly Dictionary<string, int> _files = new Dictionary<string, int>();
        private readonly string[] _fileColumns = new string[0];

        public FilesValidator(ImportSettings settings)
        {
            _checkFails = false;
            _settings = settings;

            if (_settings.StrongFileValidation)
            {
                _files = GetFilesListDic();
                // Combining "_" makes GetDirectoryName return FilesPath itself, so this asks
                // whether the CSV sits in the files folder; if it does, the CSV's own name is
                // dropped so it is not reported as unused. For example, Path C:\in\a.csv and
                // FilesPath C:\in both give "C:\IN".
                if (NormalizePath(_settings.Path) == NormalizePath(_settings.FilesPath == null ? null : Path.Combine(_settings.FilesPath, "_")))
                    _files.Remove(Path.GetFileName(_settings.Path) ?? "");
                _fileColumns = _settings.Rules.SelectMany(x => x.Map).Where(x => x.Type == ColumnType.File).Select(x => x.CsvColumnName).Distinct().ToArray();
            }
        }

        private static string NormalizePath(string path)
        {
            if (path == null)
                return "";
            // Upper-casing and trimming trailing separators let paths that differ only in case or
            // a final slash compare equal.
            return (Path.GetDirectoryName(Path.GetFullPath(path)) ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        }

        private Dictionary<string, int> GetFilesListDic()
        {
            var result = new Dictionary<string, int>();
            if (String.IsNullOrWhiteSpace(_settings.FilesPath))
                return result;
            try
            {
                var dir = new DirectoryInfo(_settings.FilesPath);
                // Only the top level is listed, and each file starts with a count of zero.
                foreach (var file in dir.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
                    result[file.Name] = 0;
            }
            catch (Exception ex)
            {
                throw new JobAbortException(string.Format(SyncText.ImportDirecoryEnumerateError, _settings.FilesPath, ex.Message), ex);
            }

            return result;
        }

        public void CheckLine(CsvReader reader, int line, Action<string> log)
        {
            foreach (var fc in _fileColumns)
            {
                var fileName = reader[fc];
                // Rooted paths are skipped; only relative names are matched, by exact key, against
                // the folder listing.
                if (!Path.IsPathRooted(fileName))
                {
                    if (_files.ContainsKey(fileName))
                        _files[fileName]++;
                    else
                    {
                        log(string.Format(SyncText.ImportFileNotFound, Path.Combine(_settings.FilesPath, fileName), line, fc));
                        _checkFails = true;
                    }
                }
            }
        }

        public void CheckFiles(string csvPath, Action<string> log)
        {
            if (_settings.StrongFileValidation)
            {
                foreach (var file in _files)
                {
                    if (file.Value == 0)
                    {
                        log(string.Format(SyncText.ImportSpareFile, Path.Combine(_settings.FilesPath, file.Key), csvPath));
                        _checkFails = true;
                    }
                }
                if (_checkFails)
                    throw new JobAbortException(SyncText.ImportIncorrectCSV, (Exception)null);
            }
        }
    }
}
