/*
 * Wraps a dotted identifier string and gives it ordering, equality and hashing, all routed through
 * one private CompareTo that orders by the string's own culture-sensitive comparison.
 */
using System;

namespace Org.BouncyCastle.Asn1
{
    internal class DerObjectIdentifier : IComparable, IEquatable<DerObjectIdentifier>
    {
        private readonly string _oid;
        public string Oid { get { return _oid; } }

        public DerObjectIdentifier(string oid)
        {
            _oid = oid;
        }

        int IComparable.CompareTo(object obj)
        {
            // An argument that is not a DerObjectIdentifier becomes null here and so compares as
            // greater, returning 1.
            return CompareTo(obj as DerObjectIdentifier);
        }

        bool IEquatable<DerObjectIdentifier>.Equals(DerObjectIdentifier other)
        {
            return CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return CompareTo(obj as DerObjectIdentifier) == 0;
        }

        private int CompareTo(DerObjectIdentifier other)
        {
            // Null sorts below every instance, so Equals against null is false.
            if (other == null)
                return 1;

            return _oid.CompareTo(other._oid);
        }

        public override int GetHashCode()
        {
            // Hashing uses the same string that equality compares.
            return _oid.GetHashCode();
        }
    }
}
