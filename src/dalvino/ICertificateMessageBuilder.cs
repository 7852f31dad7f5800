/*
 * Contract of a TLS 1.3 certificate message builder; Tls13CertificateHandler implements it.
 */
namespace dalvino
{
    internal interface ICertificateMessageBuilder
    {
    }
}
