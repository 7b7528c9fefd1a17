/*
 * Equality, the == and != operators, hashing and ToString all defer to the wrapped string, which
 * is compared ordinally and case-sensitively: "a" equals "a" but not "A".
 */
using System;

namespace TalraVan.Models
{
    // Просто обёртка над строкой - чтобы не путать строки разного назначения.
    public readonly struct SyncId : IEquatable<SyncId>
    {
        public string Value { get; }

        public SyncId(string value)
        {
            // Rejects null here, yet default(SyncId) skips this constructor and holds a null
            // Value.
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public override bool Equals(object obj) => obj is SyncId sid && Equals(sid);
        public bool Equals(SyncId other) => Value == other.Value;
        /// <summary>
        /// Maps a null Value from default(SyncId) to 0; two such defaults also compare equal.
        /// </summary>
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
        public static bool operator ==(SyncId left, SyncId right) => left.Equals(right);
        public static bool operator !=(SyncId left, SyncId right) => !(left == right);
        public override string ToString() => Value;
    }
}
