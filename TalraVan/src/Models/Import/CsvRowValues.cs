/*
 * Holds one row's converted values keyed by form field identity. It is filled through AddValue
 * once per column map and read back by identity, field metadata, column map or CSV column name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraVan.Models.Import
{
    public class CsvRowValues
    {
        private readonly Dictionary<FormFieldIdentity, object> _values = new Dictionary<FormFieldIdentity, object>();

        /// <summary>
        /// Also true when no values have been added, because All over an empty set is true.
        /// </summary>
        public bool AreBlank => _values.Values.All(v => v == null);

        public object this[FormFieldIdentity field] => _values[field];

        public object this[FieldMetaData field]
        {
            get
            {
                if (field == null)
                    throw new ArgumentNullException(nameof(field));

                // Identities are tried in order and the first one stored wins; if none is found,
                // ArgumentException is thrown.
                foreach (var id in field.Identities)
                {
                    if (_values.TryGetValue(id, out object value))
                        return value;
                }

                throw new ArgumentException($"Value for field '{field.Name}' not found.", nameof(field));
            }
        }

        public object this[ColumnMap map]
        {
            get
            {
                if (map == null)
                    throw new ArgumentNullException(nameof(map));

                return _values[map.LorlerexField];
            }
        }

        public object GetFirstByCsvName(string csvName, ImportRule rule) => _values[rule.GetFirstLorlerexFieldByCsvName(csvName)];

        public void AddValue(ColumnMap map, object value)
        {
            if (map == null)
                throw new ArgumentNullException(nameof(map));

            // Dictionary.Add throws if two maps target the same field.
            _values.Add(map.LorlerexField, value);
        }

        public bool Contains(FormFieldIdentity field) => _values.ContainsKey(field);
    }
}
