/*
 * Holds the options for one import as a serializable data contract, and resolves which import rule
 * applies to a reader and which fields and values make up a row's key. FindRule picks a rule from
 * the inherited Rules. The two key helpers then map each PkFields name through that rule, so their
 * results line up by position. Clone returns a copy whose key arrays and rules are separate from
 * the original's.
 */
using TalraVan.DataContract;
using TalraVan.Models.Import.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;


namespace TalraVan.Models.Import
{
    [Serializable, DataContract]
    public class ImportSettings : BaseSettings
    {
        /// <summary>
        /// With EmitDefaultValue = false, a false flag, a zero or a null setting is left out of the
        /// serialized form. Each initializer here equals its type's default, so an omitted member
        /// reads back as the same value.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ConfigPath { get; set; } = null;

        [DataMember(EmitDefaultValue = false)]
        public bool CreateNewTask { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool JustImportWithTables { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool UseSearchTask { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool JustImport { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool SyncExistingTasks { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool UseTaskIdSearch { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool StrongFileValidation { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public int? CoordinatorId { get; set; } = null;

        [DataMember(EmitDefaultValue = false)]
        public string[] PkFields { get; set; } = null;

        [DataMember(EmitDefaultValue = false)]
        public string[] TablePkFields { get; set; } = null;

        [DataMember(EmitDefaultValue = false)]
        public bool SkipDuplications { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public SAPConnectionSettings SAPSettings { get; set; } = null;

        [DataMember(EmitDefaultValue = false)]
        public ExternalSourceMapping[] SAPMapping { get; set; } = null;

        [DataMember(EmitDefaultValue = false)]
        public int? SourceNumberFieldId { get; set; } = null;

        [DataMember(EmitDefaultValue = false)]
        public int? SourceNumberSource { get; set; } = null;

        [DataMember(EmitDefaultValue = false)]
        public bool MatchSkipCheckReceiptOpenQuantity { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public OraDbSettings OraDbSettings { get; set; } = null;

        [DataMember(EmitDefaultValue = false)]
        public MySQLDbSettings MySQLDbSettings { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public PostgreSQLDbSettings PostgreSQLDbSettings { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool NoCsvHeaders { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool WaitForDataToBeImported { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public WaitForDataSettings WaitForDataSettings { get; set; } = null;

        [DataMember(EmitDefaultValue = false)]
        public bool CloseAfterImport { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool ApproveAfterImport { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool MatchLogicByInvoiceTotal { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool MatchMultipleGRDocs { get; set; } = false;

        [DataMember(EmitDefaultValue = false)]
        public bool IncludePOItemHistoryData { get; set; } = false;

        /// <summary>
        /// Scans Rules in order, ignores any entry that is not an ImportRule, and returns the first
        /// one whose CheckRelation accepts the reader. If none match, it throws
        /// IndexOutOfRangeException instead of returning null, so callers never receive a null
        /// rule.
        /// </summary>
        public ImportRule FindRule(IImportDataReader reader) => Rules.OfType<ImportRule>().FirstOrDefault(x => x.CheckRelation(reader)) ?? throw new IndexOutOfRangeException("ImportRule not found");

        public override object Clone()
        {
            var res = (ImportSettings)base.Clone();

            // ToArray gives the copy its own key arrays, so editing the clone's key lists leaves
            // the original unchanged; a null array stays null.
            res.PkFields = this.PkFields?.ToArray();
            res.TablePkFields = this.TablePkFields?.ToArray();
            // Each rule is cloned one by one, and only ImportRule entries are carried over, so any
            // other RuleBase items are dropped from the copy. A null Rules stays null.
            res.Rules = Rules?.OfType<ImportRule>().Select(x => (RuleBase)x.Clone()).ToArray();

            return res;
        }

        public IEnumerable<FormFieldIdentity> GetLorlerexFieldsOfPkColumns(ImportRule rule)
        {
            // Requires PkFields to be set. Returns one entry per key name in PkFields order, each
            // the first field the rule maps to that CSV column name. For example, keys
            // ["Id","Line"] give two fields, in that order.
            return PkFields.Select(pk => rule.GetFirstLorlerexFieldByCsvName(pk));
        }
        /// <summary>
        /// Yields the row's key values in PkFields order, one per key, so they line up with
        /// GetLorlerexFieldsOfPkColumns for the same rule. Evaluation is lazy, so it reads the row
        /// only when enumerated.
        /// </summary>
        public IEnumerable<object> GetPkColumnsValues(ImportRule rule, CsvRowValues values)
        {
            // The row is indexed by the map object the rule returns for each key name, not by the
            // name itself.
            return PkFields
                .Select(pk => rule.GetFirstMapByCsvName(pk))
                .Select(f => values[f]);
        }
    }
}
