/*
 * Holds the dotted identifiers for ML-KEM key exchange, ML-DSA signatures, their SHA-512 pre-hash
 * signature variants and SHA-512 itself. Each one is built once as a shared static
 * DerObjectIdentifier that callers compare by its text.
 */
namespace Org.BouncyCastle.Asn1.Nist
{
    /// <summary>
    /// Has only static fields, so an instance carries no data of its own.
    /// </summary>
    internal struct NistObjectIdentifiers
    {
        /// <summary>
        /// The three ML-KEM sets, 512, 768 and 1024, take the consecutive final arcs 1 to 3.
        /// </summary>
        public static readonly DerObjectIdentifier id_alg_ml_kem_512 = new DerObjectIdentifier("2.16.840.1.101.3.4.4.1");
        public static readonly DerObjectIdentifier id_alg_ml_kem_768 = new DerObjectIdentifier("2.16.840.1.101.3.4.4.2");
        public static readonly DerObjectIdentifier id_alg_ml_kem_1024 = new DerObjectIdentifier("2.16.840.1.101.3.4.4.3");

        public static readonly DerObjectIdentifier id_ml_dsa_44 = new DerObjectIdentifier("2.16.840.1.101.3.4.3.17");
        public static readonly DerObjectIdentifier id_ml_dsa_65 = new DerObjectIdentifier("2.16.840.1.101.3.4.3.18");
        public static readonly DerObjectIdentifier id_ml_dsa_87 = new DerObjectIdentifier("2.16.840.1.101.3.4.3.19");

        /// <summary>
        /// The pre-hash variants continue under the same arc as plain ML-DSA, at 32 to 34.
        /// </summary>
        public static readonly DerObjectIdentifier id_hash_ml_dsa_44_with_sha512 = new DerObjectIdentifier("2.16.840.1.101.3.4.3.32");
        public static readonly DerObjectIdentifier id_hash_ml_dsa_65_with_sha512 = new DerObjectIdentifier("2.16.840.1.101.3.4.3.33");
        public static readonly DerObjectIdentifier id_hash_ml_dsa_87_with_sha512 = new DerObjectIdentifier("2.16.840.1.101.3.4.3.34");

        public static readonly DerObjectIdentifier IdSha512 = new DerObjectIdentifier("2.16.840.1.101.3.4.2.3");
    }
}
