/*
 * Contract of a TLS 1.3 CertificateVerify signer and verifier; axdci implements it.
 */
namespace dalvino
{
    internal interface uqrck
    {
    }
}
