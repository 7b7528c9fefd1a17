/*
 * Abstract serializable source of import data; subclasses turn settings into readers, and the
 * KnownType list lets data-contract serialization restore the three listed subclasses through this
 * base type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CsvHelper;
using TalraVan.Models.Import.Interfaces;

namespace TalraVan.Models.Import
{
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    [KnownType(typeof(CsvDataSource))]
    [KnownType(typeof(OdbcDataSource))]
    [KnownType(typeof(FolderDataSource))]
    public abstract class DataSource : ICloneable
    {
        public abstract Task<IEnumerable<IImportDataReader>> GetReadersAsync(ImportSettings settings, IExceptionProcessor logger);

        public virtual object Clone()
        {
            // Shallow copy: reference-typed members stay shared with the original.
            return MemberwiseClone();
        }
    }
}
