/*
 * Sets up a folder import by replacing the settings' rules with a single always-true rule. That
 * rule maps the reader's Files column, and optionally its Today column, to the configured field
 * names. It then returns one FolderDataReader over the settings path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Models.Import.Interfaces;
using TalraVan.Resources;
using TalraVan.Utils;
using Util = TalraVan.Utils.Util;

namespace TalraVan.Models.Import
{
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class FolderDataSource : DataSource
    {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string FilesFieldName { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string TodayFieldName { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string Path { get; set; }
      

        public FolderDataSource(string filesFieldName, string path, string todayFieldName = null)
        {
            FilesFieldName = filesFieldName;
            Path = path;
            TodayFieldName = todayFieldName;
        }

        public override Task<IEnumerable<IImportDataReader>> GetReadersAsync(ImportSettings settings, IExceptionProcessor logger)
        {
            // Changes the caller's settings: JustImport is switched on and any existing rules are
            // discarded.
            settings.JustImport = true;
            settings.Rules = new RuleBase[]
            {
                new ImportRule()
                {
                    // The Today mapping is added only when TodayFieldName is not blank; the null
                    // placeholder is filtered out, so Map holds one or two entries.
                    Condition = new  ImportRuleCondition{Relator = ImportRuleRelator.True},
                    Map = new[]
                    {
                        new ColumnMap("Files", FilesFieldName, ColumnType.File),
                        !string.IsNullOrWhiteSpace(TodayFieldName)
                            ? new ColumnMap("Today", TodayFieldName, ColumnType.DateNumber)
                            : null,
                    }.Where(x => x != null).ToArray()
                }
            };

            // Reads settings.Path, not this object's Path property.
            var reader = new FolderDataReader(settings.Path);
            return Task.FromResult<IEnumerable<IImportDataReader>>(new[] { reader });
        }
    }
}
