/*
 * Loads every file matched by the import settings' path into one in-memory CSV reader per file. It
 * checks that each mapped header column occurs once and sorts the rows by the primary-key fields.
 * For each file, GetFileReader opens the stream with the settings' encoding and a CsvReaderEx
 * parses it. The first record is the header only when headers are enabled, and every other record
 * goes into a CsvFileReader. The stored Path, Delimiter and CodePage properties are serialized
 * configuration; reading takes path, delimiter and encoding from the settings argument instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using TalraVan.Exceptions;
using TalraVan.Models.Import.Interfaces;
using TalraVan.Resources;
using TalraVan.Utils;

namespace TalraVan.Models.Import
{
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class CsvDataSource : DataSource
    {
        /// <summary>
        /// Holds the file being read. It is reset at the start of each GetReadersAsync run and is
        /// left on the last file reached, including one that failed.
        /// </summary>
        private string _filePath;

        public CsvDataSource(string path, string delimiter, string codePage)
        {
            Path = path;
            // A null delimiter falls back to the current culture's list separator, for example a
            // comma under en-US.
            Delimiter = delimiter ?? System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            CodePage = codePage;
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string CodePage { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string Path { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string Delimiter { get; set; }

        private StreamReader GetFileReader(string path, Encoding encoding)
        {
            try
            {
                // Byte-order-mark detection is on only for UTF-8, so a BOM cannot switch a file
                // requested in another code page to a different encoding.
                var detectEncodingFromByteOrderMarks = encoding.CodePage == Encoding.UTF8.CodePage;
                return new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read), encoding, detectEncodingFromByteOrderMarks);
            }
            catch (Exception e)
            {
                throw new JobAbortException(string.Format(SyncText.ImportFileError, path, e.Message), e);
            }
        }

        /// <summary>
        /// Every mapped column that is neither a constant nor filled by a default must occur
        /// exactly once in the header just read; zero or several matches abort the job with that
        /// column's name. Call this right after ReadHeader, while the parser's current record is
        /// still the header.
        /// </summary>
        private void ValidateSourceColumns(ImportSettings settings, CsvReaderEx reader)
        {
            foreach (var rule in settings.Rules)
            foreach (var map in rule.Map)
            {
                if (map.Type == ColumnType.Const || map.UseDefault)
                    continue;

                var count = reader.Parser.Record.Count(x => x == map.CsvColumnName);
                if (count == 0)
                    throw new JobAbortException(SyncText.ImportSettingsColumnNotFound, map.CsvColumnName);

                if (count > 1)
                    throw new JobAbortException(SyncText.ImportSettingsMultipleColumns, map.CsvColumnName);
            }
        }
        public override Task<IEnumerable<IImportDataReader>> GetReadersAsync(ImportSettings settings, IExceptionProcessor logger)
        {
            var readers = new List<IImportDataReader>();
            _filePath = null;
            var files = Util.GetFiles(settings.Path);
            if (files.Length <= 0)
                throw new JobAbortNoSourceFileException(SyncText.ImportNoSourceFile);

            var fileNo = 0;
            foreach (var file in files)
            {
                fileNo++;
                _filePath = file;
                logger.LogStartValidatingSource(_filePath, fileNo);
                var reader = new CsvFileReader(_filePath);
                try
                {
                    var streamReader = GetFileReader(_filePath, settings.GetEncoding());
                    var row = 1;
                    var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
                    {
                        Delimiter = settings.Delimiter ?? System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator,
                        HasHeaderRecord = !settings.NoCsvHeaders
                    };
                    using (var csv = new CsvReaderEx(streamReader, config))
                    {
                        while (csv.Read())
                        {
                            // With headers enabled, only the first record is read as the header
                            // and validated; without headers every record, the first included, is
                            // data.
                            if (row == 1 && config.HasHeaderRecord)
                            {
                                csv.ReadHeader();
                                ValidateSourceColumns(settings, csv);
                            }
                            else
                            {
                                reader.ReadNextLine(csv);
                            }
                            row++;
                        }
                    }
                    //PK sorting
                    reader.SortLinesBy(settings.PkFields);
                    logger.Log(SyncText.ImportFoundDataRows, reader.LineCount, _filePath);
                }
                catch (CsvHelperException e)
                {
                    throw new JobAbortException(SyncText.FailedToReadImportFile + ": " + e.Message, e);
                }

                readers.Add(reader);
            }

            return Task.FromResult<IEnumerable<IImportDataReader>>(readers);

        }

        public Encoding GetEncoding()
        {
            if (string.IsNullOrWhiteSpace(CodePage))
                return new UTF8Encoding(false);

            try
            {
                return Encoding.GetEncoding(CodePage);
            }
            catch (Exception e)
            {
                throw new JobAbortException(string.Format(SyncText.UnknownEncoding, e.Message), (Exception)null);
            }
        }

    }
}
