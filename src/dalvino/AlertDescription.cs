/*
 * TLS alert descriptions: UnsupportedCertificate unsupported_certificate, HandshakeFailure handshake_failure.
 */
namespace dalvino
{
    internal enum AlertDescription : byte
    {
        HandshakeFailure = 40,
        UnsupportedCertificate = 43,
    }
}
