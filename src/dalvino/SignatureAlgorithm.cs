/*
 * TLS signature schemes (RFC 8446 section 4.2.3 code points; Unknown is unknown).
 */
namespace dalvino
{
    /// <summary>
    /// Backed by ushort so each value is the scheme's 16-bit code point as it is carried in TLS
    /// messages.
    /// </summary>
    internal enum SignatureAlgorithm : ushort
    {
        Unknown = 0,
        /// <summary>
        /// In the older layout the high byte names the hash and the low byte the signature; for
        /// example, SHA-256 (0x04) with RSA (0x01) gives 0x0401.
        /// </summary>
        RsaPkcs1Sha1 = 0x0201,
        RsaPkcs1Sha256 = 0x0401,
        RsaPkcs1Sha384 = 0x0501,
        RsaPkcs1Sha512 = 0x0601,
        EcdsaSha1 = 0x0203,
        EcdsaSecp256r1Sha256 = 0x0403,
        EcdsaSecp384r1Sha384 = 0x0503,
        EcdsaSecp521r1Sha512 = 0x0603,
        EcdsaBrainpoolP256r1Tls13Sha256 = 0x081A,
        EcdsaBrainpoolP384r1Tls13Sha384 = 0x081B,
        EcdsaBrainpoolP512r1Tls13Sha512 = 0x081C,
        /// <summary>
        /// Codes in the 0x08 range name whole schemes, and their bytes do not split into a hash and
        /// a signature.
        /// </summary>
        RsaPssRsaeSha256 = 0x0804,
        RsaPssRsaeSha384 = 0x0805,
        RsaPssRsaeSha512 = 0x0806,
        RsaPssPssSha256 = 0x0809,
        RsaPssPssSha384 = 0x080A,
        RsaPssPssSha512 = 0x080B,
        Ed25519 = 0x0807,
        Ed448 = 0x0808,
        MLDsa44 = 0x0904,
        MLDsa65 = 0x0905,
        MLDsa87 = 0x0906,
    }
}
