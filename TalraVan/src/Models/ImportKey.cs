/*
 * Immutable key pairing a form id with a name; two keys are equal when both parts match, with an
 * ordinal, case-sensitive comparison of the name.
 */
using System;

namespace TalraVan.Models
{
	class ImportKey : IEquatable<ImportKey>
	{
		private readonly Int32 _formId;
		private readonly String _name;

		public ImportKey(Int32 formId, String name)
		{
			_formId = formId;
			_name = name;
		}

		public override Int32 GetHashCode()
		{
			// XOR of both hashes, so equal keys always hash alike.
			return _formId.GetHashCode() ^ _name.GetHashCode();
		}

		public bool Equals(ImportKey other)
		{
			if (ReferenceEquals(other, null)) return false;
			if (ReferenceEquals(this, other)) return true;

			return _formId == other._formId && String.Equals(_name, other._name);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(obj, null)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// The types must match exactly, so an instance of a subclass is not equal here.
			if (obj.GetType() != GetType()) return false;
			return Equals((ImportKey)obj);
		}

		public static bool operator ==(ImportKey left, ImportKey right)
		{
			// The static object.Equals handles null on either side before it calls the override.
			return Equals(left, right);
		}

		public static bool operator !=(ImportKey left, ImportKey right)
		{
			return !Equals(left, right);
		}
	}
}
