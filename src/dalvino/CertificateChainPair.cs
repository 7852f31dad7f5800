/*
 * CertificateChainPair holds two certificate-chain values fixed at construction, and a shared instance whose
 * values are both None. NonEmptyName wraps a name string, refuses null or empty names, and compares by
 * ordinal string equality.
 */
using System;
using Rebex;
using Rebex.Security.Certificates;

namespace dalvino
{
    internal class CertificateChainPair
    {
        /// <summary>
        /// The setters are private, so both values stay as they were passed; nothing here checks
        /// them.
        /// </summary>
        public CertificateChainPair(
            Optional<CertificateChain> certificates,
            Optional<CertificateChain> caChain
        )
        {
            Certificates = certificates;
            CaChain = caChain;
        }

        public Optional<CertificateChain> Certificates
        {
            get => certificatesValue;
            private set => certificatesValue = value;
        }

        public Optional<CertificateChain> CaChain
        {
            get => caChainValue;
            private set => caChainValue = value;
        }

        private Optional<CertificateChain> certificatesValue;
        private Optional<CertificateChain> caChainValue;

        /// <summary>
        /// Every read returns the same static instance, which the private setters keep from being
        /// changed through this class.
        /// </summary>
        public static CertificateChainPair Empty => EmptyInstance;

        private static readonly CertificateChainPair EmptyInstance = new CertificateChainPair(Optional<CertificateChain>.None, Optional<CertificateChain>.None);
    }

    internal struct NonEmptyName : IEquatable<NonEmptyName>
    {
        /// <summary>
        /// The chained this() assigns every field first, which C# requires in a struct constructor
        /// before a property setter may be called.
        /// </summary>
        public NonEmptyName(string name)
            : this()
        {
            // Null and "" both throw, but default(NonEmptyName) bypasses this constructor and carries a
            // null name.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(nameof(name));
            }
            Name = name;
        }


        public string Name
        {
            get => nameValue;
            private set => nameValue = value;
        }

        /// <summary>
        /// string.Equals compares ordinally and case-sensitively, so "a" and "A" differ; two
        /// default instances compare equal because both names are null.
        /// </summary>
        public bool Equals(NonEmptyName other) => string.Equals(Name, other.Name);

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return obj is NonEmptyName && Equals((NonEmptyName) obj);
        }

        public override int GetHashCode() => Name.GetHashCode();

        public static bool operator ==(NonEmptyName left, NonEmptyName right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(NonEmptyName left, NonEmptyName right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Converting to string gives the bare name, while ToString passes the "Name: {0}" pattern
        /// to StringHelper.Format.
        /// </summary>
        public static implicit operator string(NonEmptyName @this) => @this.Name;

        public override string ToString() => StringHelper.Format("Name: {0}", Name);

        private string nameValue;
    }
}
