/*
 * Certificate entry type (RFC 7250): X509 X.509, RawPublicKey raw public key.
 */
namespace dalvino
{
    internal enum CertificateType : byte
    {
        X509 = 0,
        RawPublicKey = 2,
    }
}
