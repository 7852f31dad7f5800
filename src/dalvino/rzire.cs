/*
 * rzire holds two certificate-chain values fixed at construction, and a shared instance whose
 * values are both ysqrn. ilbou wraps a name string, refuses null or empty names, and compares by
 * ordinal string equality.
 */
using System;
using Rebex;
using Rebex.Security.Certificates;

namespace dalvino
{
    internal class rzire
    {
        /// <summary>
        /// The setters are private, so both values stay as they were passed; nothing here checks
        /// them.
        /// </summary>
        public rzire(
            ctiwg<CertificateChain> certificates,
            ctiwg<CertificateChain> caChain
        )
        {
            ajsrs = certificates;
            koimc = caChain;
        }

        public ctiwg<CertificateChain> ajsrs
        {
            get => certificatesValue;
            private set => certificatesValue = value;
        }

        public ctiwg<CertificateChain> koimc
        {
            get => caChainValue;
            private set => caChainValue = value;
        }

        private ctiwg<CertificateChain> certificatesValue;
        private ctiwg<CertificateChain> caChainValue;

        /// <summary>
        /// Every read returns the same static instance, which the private setters keep from being
        /// changed through this class.
        /// </summary>
        public static rzire webke => EmptyInstance;

        private static readonly rzire EmptyInstance = new rzire(ctiwg<CertificateChain>.ysqrn, ctiwg<CertificateChain>.ysqrn);
    }

    internal struct ilbou : IEquatable<ilbou>
    {
        /// <summary>
        /// The chained this() assigns every field first, which C# requires in a struct constructor
        /// before a property setter may be called.
        /// </summary>
        public ilbou(string name)
            : this()
        {
            // Null and "" both throw, but default(ilbou) bypasses this constructor and carries a
            // null name.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(nameof(name));
            }
            kjnzg = name;
        }


        public string kjnzg
        {
            get => nameValue;
            private set => nameValue = value;
        }

        /// <summary>
        /// string.Equals compares ordinally and case-sensitively, so "a" and "A" differ; two
        /// default instances compare equal because both names are null.
        /// </summary>
        public bool Equals(ilbou other) => string.Equals(kjnzg, other.kjnzg);

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return obj is ilbou && Equals((ilbou) obj);
        }

        public override int GetHashCode() => kjnzg.GetHashCode();

        public static bool operator ==(ilbou left, ilbou right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ilbou left, ilbou right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Converting to string gives the bare name, while ToString passes the "Name: {0}" pattern
        /// to adgom.uaohe.
        /// </summary>
        public static implicit operator string(ilbou @this) => @this.kjnzg;

        public override string ToString() => adgom.uaohe("Name: {0}", kjnzg);

        private string nameValue;
    }
}
