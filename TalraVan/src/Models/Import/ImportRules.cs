/*
 * Describes how imported CSV rows are mapped onto form fields and when a rule applies to a row. An
 * ImportRule builds, once, a lookup from CSV column name to its column maps. It also finds a map
 * by field metadata. The condition class and the CheckRelation extension decide whether a rule
 * matches the row currently read from an IImportDataReader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using TalraVan.Models.Import.Interfaces;

namespace TalraVan.Models.Import
{
    [Serializable]
    [DataContract]
    public class ImportRule: RuleBase
    {
        [DataMember(EmitDefaultValue = false)]
        public ImportRuleCondition Condition { get; set; }

        /// <summary>
        /// Built lazily from Map on first use and never rebuilt, so changes to Map after that are
        /// not reflected in name lookups.
        /// </summary>
        private Dictionary<string, List<ColumnMap>> _mapByCsvName;

        public bool HasCsvColumnWithName(string csvColumnName)
        {
            EnsureCsvNameMapInitialized();

            return _mapByCsvName.ContainsKey(csvColumnName);
        }

        public ColumnMap GetFirstMapByCsvName(string csvColumnName)
        {
            EnsureCsvNameMapInitialized();

            // Throws KeyNotFoundException for an unknown name; call HasCsvColumnWithName first if
            // the column may be absent.
            var matchedList = _mapByCsvName[csvColumnName];

            // Maps within a group are sorted by Type, so this returns the map with the lowest Type
            // for that column.
            return matchedList.First();
        }

        public FormFieldIdentity GetFirstLorlerexFieldByCsvName(string csvColumnName) =>
            GetFirstMapByCsvName(csvColumnName).LorlerexField;

        public ColumnMap FindMap(FieldMetaData field)
        {
            if (field == null)
                throw new ArgumentNullException(nameof(field));
            
            // Returns the first map whose Match accepts the field, or null when none does.
            return Map.FirstOrDefault(m => m.Match(field));
        }

        public bool TryGetMap(FieldMetaData field, out ColumnMap map)
        {
            if (field == null)
                throw new ArgumentNullException(nameof(field));

            map = FindMap(field);
            
            return map != null;
        }

        private void EnsureCsvNameMapInitialized()
        {
            if (_mapByCsvName == null)
            {
                _mapByCsvName = Map.GroupBy(m => m.CsvColumnName).ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(x => x.Type).ToList());
            }
        }

        public IEnumerable<ColumnMap> GetMapsByCsvNames(string[] csvColumnNames)
        {
            if (csvColumnNames == null)
                throw new ArgumentNullException(nameof(csvColumnNames));

            EnsureCsvNameMapInitialized();

            // Results come in the order of the cached lookup, not in the order of csvColumnNames,
            // and names with no maps are skipped.
            return _mapByCsvName.Where(m => csvColumnNames.Contains(m.Key)).SelectMany(m => m.Value);
        }
    }

    [Serializable]
    [DataContract]
    public class ImportRuleCondition: ICloneable
    {
        [DataMember(EmitDefaultValue = false)]
        public string Field { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public ImportRuleRelator Relator { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Value { get; set; }
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public static class ImportRuleRelatorExt
    {
        public static bool CheckRelation(this ImportRule rule, IImportDataReader reader)
        {
            switch (rule.Condition.Relator)
            {
                case ImportRuleRelator.True:
                    return true;

                case ImportRuleRelator.Equals:
                    // Ordinal, case-sensitive comparison: the value "Yes" does not match a field
                    // holding "YES".
                    return reader.GetField(rule.Condition.Field) == rule.Condition.Value;

                case ImportRuleRelator.EqualsLower:
                    // Both sides are lowercased with the current culture, so "Yes" matches "YES".
                    return reader.GetField(rule.Condition.Field).ToLower() == rule.Condition.Value.ToLower();

                case ImportRuleRelator.NotNull:
                    // Passes only when the field has at least one non-whitespace character.
                    return !string.IsNullOrWhiteSpace(reader.GetField(rule.Condition.Field));

                default:
                    throw new ArgumentOutOfRangeException(nameof(rule), rule, null);
            }
        }
    }
}
