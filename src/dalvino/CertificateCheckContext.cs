/*
 * The context of a certificate check in a TLS handshake (the peer's role and host name).
 */
namespace dalvino
{
    internal class CertificateCheckContext
    {
    }
}
