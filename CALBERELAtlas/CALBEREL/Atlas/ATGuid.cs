/*
 * Wraps a Guid in a value type, so objects get their own id type that compares, hashes, orders and
 * prints through the Guid it holds. A default ATGuid holds Guid.Empty, so it equals Empty and its
 * IsEmptyGuid is true.
 */
using System;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// The server's identifier of users, presence states and other objects: a value type around a Guid.
    /// </summary>
    [Serializable]
    public struct ATGuid : IEquatable<ATGuid>, IComparable<ATGuid>
    {
        public static readonly ATGuid Empty = new ATGuid(Guid.Empty);

        private readonly Guid m_value;

        public ATGuid(Guid a_value) { m_value = a_value; }

        /// <summary>
        /// Guid.Parse accepts the braced upper-case text that ToString writes, so that text
        /// round-trips; null or malformed text throws.
        /// </summary>
        public ATGuid(string a_value) { m_value = Guid.Parse(a_value); }

        public static ATGuid NewGuid() => new ATGuid(Guid.NewGuid());

        public static ATGuid EmptyGuid() => Empty;

        public bool IsEmptyGuid => m_value == Guid.Empty;

        public Guid ToGuid() => m_value;

        public bool Equals(ATGuid a_other) => m_value == a_other.m_value;

        public override bool Equals(object a_obj) => a_obj is ATGuid other && Equals(other);

        public override int GetHashCode() => m_value.GetHashCode();

        public int CompareTo(ATGuid a_other) => m_value.CompareTo(a_other.m_value);

        public override string ToString() => m_value.ToString("B").ToUpperInvariant();

        public static bool operator ==(ATGuid a_left, ATGuid a_right) => a_left.Equals(a_right);

        public static bool operator !=(ATGuid a_left, ATGuid a_right) => !a_left.Equals(a_right);
    }
}
