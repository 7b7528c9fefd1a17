/*
 * Builds the reader for an ODBC import and always returns exactly one reader, already opened. When
 * PartitionQuery is set, it runs that query first and reads the first column of every row as an
 * integer id. It then passes those ids with the main query to PartitionOdbcDataReader. Otherwise
 * it reads Query directly with a plain reader.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using TalraVan.Models.Import.Interfaces;

namespace TalraVan.Models.Import
{
    [Serializable]
    [DataContract]
    public class OdbcDataSource : DataSource
    {
        [DataMember(EmitDefaultValue = false)]
        public string ConnectionString { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Platform { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string PartitionQuery { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Query { get; set; }

        public OdbcDataSource(string connectionString, string partitionQuery, string query, string platform)
        {
            PartitionQuery = partitionQuery;
            ConnectionString = connectionString;
            Query = query;
            Platform = platform;
        }
        
        public override async Task<IEnumerable<IImportDataReader>> GetReadersAsync(ImportSettings settings, IExceptionProcessor logger)
        {
            IImportDataReader reader;

            if (!string.IsNullOrEmpty(PartitionQuery))
            {   
                var partitionReader = new OdbcDataReader(ConnectionString, PartitionQuery, Platform);
                await partitionReader.OpenAsync();
                var ids = new List<int>();
                // int.Parse throws on any non-integer or empty first-column value, which fails the
                // whole call before the main query runs.
                while (await partitionReader.NextLineAsync())
                    ids.Add(int.Parse(partitionReader.GetField(0)));

                reader = new PartitionOdbcDataReader(ConnectionString, Query, Platform, ids);
            }
            else
            {   
                reader = new OdbcDataReader(ConnectionString, Query, Platform);
            }
            // Both branches open their reader here, so callers receive a reader ready for
            // NextLineAsync.
            await reader.OpenAsync();
            return new[] { reader };
        }

    }
}
