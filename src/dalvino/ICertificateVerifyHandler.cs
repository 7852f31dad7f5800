/*
 * Contract of a TLS 1.3 CertificateVerify signer and verifier; Tls13CertificateHandler implements it.
 */
namespace dalvino
{
    internal interface ICertificateVerifyHandler
    {
    }
}
