/*
 * Immutable key that names a form field by exactly one of id, code or name, with value equality so
 * it can key dictionaries such as the one in CsvRowValues. The private constructor and the
 * factories keep only one part set, and a code or name must be non-empty.
 */
using System;
using System.Collections.Generic;

namespace TalraVan.Models.Import
{
    public class FormFieldIdentity : IEquatable<FormFieldIdentity>
    {
        private readonly int? _fieldId;
        private readonly string _fieldCode;
        private readonly string _fieldName;

        private FormFieldIdentity(int? fieldId, string code, string name)
        {
            _fieldId = fieldId;
            _fieldCode = code;
            _fieldName = name;
        }

        public static FormFieldIdentity FromId(int fieldId)
        {
            return new FormFieldIdentity(fieldId, null, null);
        }

        public static FormFieldIdentity FromCode(string code)
        {
            if (string.IsNullOrEmpty(code))
                throw new ArgumentException($"'{nameof(code)}' cannot be null or empty", nameof(code));

            return new FormFieldIdentity(null, code, null);
        }

        public static FormFieldIdentity FromName(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException($"'{nameof(name)}' cannot be null or empty", nameof(name));

            return new FormFieldIdentity(null, null, name);
        }

        public override bool Equals(object obj) => Equals(obj as FormFieldIdentity);

        /// <summary>
        /// All three parts are compared, so identities of different kinds never match: FromId(5)
        /// differs from FromName("5").
        /// </summary>
        public bool Equals(FormFieldIdentity other)
        {
            return other != null &&
                   _fieldId == other._fieldId &&
                   _fieldCode == other._fieldCode &&
                   _fieldName == other._fieldName;
        }

        public override int GetHashCode()
        {
            // Null parts contribute 0. Equal identities have equal parts, so they always get equal
            // hashes, as Equals requires.
            int hashCode = 17;
            hashCode = hashCode * 23 + _fieldId.GetHashCode();
            hashCode = hashCode * 23 + (_fieldCode?.GetHashCode() ?? 0);
            hashCode = hashCode * 23 + (_fieldName?.GetHashCode() ?? 0);
            return hashCode;
        }

        public static bool operator ==(FormFieldIdentity left, FormFieldIdentity right)
        {
            // Goes through the default comparer so null operands are handled: two nulls are equal,
            // and one null is not equal to a value.
            return EqualityComparer<FormFieldIdentity>.Default.Equals(left, right);
        }

        public static bool operator !=(FormFieldIdentity left, FormFieldIdentity right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            // Prints the name as is, else a code with a " [code]" suffix such as "X1 [code]", else
            // the id.
            return _fieldName ?? (_fieldCode != null ? _fieldCode + " [code]" : _fieldId.ToString());
        }
    }
}
