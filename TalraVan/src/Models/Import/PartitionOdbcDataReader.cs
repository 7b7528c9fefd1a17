/*
 * Reads an ODBC query in batches of keys and presents the batches as one continuous row stream.
 * The keys are split into groups of 400. Each group is joined with commas and put in place of
 * @PartitionValues in the query, and an OdbcDataReader is opened for it with retries.
 * NextLineAsync moves to the next group when one runs out. Headers, CurrentLine and GetField pass
 * through to the open group's reader, and OpenAsync must be called first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Models.Import.Interfaces;
using TalraVan.Utils;

namespace TalraVan.Models.Import
{
    public class PartitionOdbcDataReader : IImportDataReader
    {
        private readonly string _connectionString;
        private readonly string _platform;
        private readonly string _query;
        private readonly IEnumerable<int>[] _partitions;
        private int _currentPartitionIndex;
        private OdbcDataReader _currentPartitionReader;
        /// <summary>
        /// Starts at -1 so the first row read is numbered 0; numbering carries on across partitions
        /// rather than restarting.
        /// </summary>
        private int _currentLineNo;
        /// <summary>
        /// Started and stopped around each open and read call without being reset, so it adds up
        /// the time spent in the data source.
        /// </summary>
        public Stopwatch StopWatch { get; private set; }
        private readonly string _source;

        public PartitionOdbcDataReader(string connectionString, string query, string platform, IEnumerable<int> allKeys)
        {
            _connectionString = connectionString;
            _query = query;
            _platform = platform;
            _partitions = Split(allKeys, 400).ToArray();
            _currentLineNo = -1;
            StopWatch = new Stopwatch();
            _source = "ODBC data source";
        }

        public async Task OpenAsync()
        {
            StopWatch.Start();
            try
            {
                await OpenPartitionAsync(0);
            }
            finally
            {
                StopWatch.Stop();
            }
        }

        private async Task<bool> OpenPartitionAsync(int index)
        {
            try
            {
                // Past the last partition, or with no keys at all, the reader is cleared and false
                // ends the iteration; later calls then return false or throw
                // InvalidOperationException.
                if (index < 0 || index >= _partitions.Length)
                {
                    _currentPartitionReader = null;
                    return false;
                }

                // For example, keys 7, 8 and 9 become the text 7,8,9.
                var partitionValues = string.Join(",", _partitions[index]);
                var partitionQuery = _query.Replace("@PartitionValues", partitionValues);
                await RunHelper.RunWithRetryAsync(async () =>
                {
                    _currentPartitionReader = new OdbcDataReader(_connectionString, partitionQuery, _platform);
                    await _currentPartitionReader.OpenAsync();
                    return true;
                }, new[] { 5, 5 }, null);

                _currentPartitionIndex = index;
                return true;
            }
            catch (Exception e)
            {
                // Any failure clears the reader and aborts the job, naming the partition index.
                _currentPartitionReader = null;
                throw new JobAbortException($"Failed to read data from the ODBC source (partition {index}): " +
                                            $"{e.GetFullMessage()}", e);
            }

        }

        public string[] Headers
        {
            get
            {
                if (_currentPartitionReader == null)
                    throw new InvalidOperationException();

                return _currentPartitionReader.Headers;
            }
        }

        public CsvLine CurrentLine
        {
            get
            {
                if (_currentPartitionReader == null)
                    throw new InvalidOperationException();

                var baseLine = _currentPartitionReader.CurrentLine;
                return new CsvLine(_currentLineNo, baseLine.Headers, baseLine.Values);
            }
        }

        public string Source => _source;

        /// <summary>
        /// Percentage of partitions before the current one: with 5 partitions and index 2, 2*100/5
        /// = 40.
        /// </summary>
        public int? GetProcessed() => _currentPartitionReader == null ? (int?)null : Convert.ToInt32((_currentPartitionIndex * 100) / _partitions.Length);

        public async Task<bool> NextLineAsync()
        {
            if (_currentPartitionReader == null)
                return false;

            StopWatch.Start();
            try
            {
                var result = await _currentPartitionReader.NextLineAsync();
                if (!result)
                {
                    // Partitions that return no rows are skipped until one yields a row or none
                    // are left.
                    while (await OpenPartitionAsync(_currentPartitionIndex + 1))
                    {
                        var success = _currentPartitionReader != null;
                        if (success)
                            success = await _currentPartitionReader.NextLineAsync();

                        if (success)
                        {
                            _currentLineNo++;
                            return true;
                        }
                    }
                    return false;
                }
                _currentLineNo++;
                return true;
            }
            finally
            {
                StopWatch.Stop();
            }


        }

        public string GetField(string fieldName)
        {
            if (_currentPartitionReader == null)
                throw new InvalidOperationException();

            return _currentPartitionReader.GetField(fieldName);
        }

        private static IEnumerable<IEnumerable<T>> Split<T>(IEnumerable<T> source, int count)
        {
            // Order-preserving chunking: 1000 keys with count 400 give groups of 400, 400 and 200.
            return source
                .Select((x, y) => new { Index = y, Value = x })
                .GroupBy(x => x.Index / count)
                .Select(x => x.Select(y => y.Value).ToList())
                .ToList();
        }
    }
}
