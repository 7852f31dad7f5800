/*
 * A secret of the TLS 1.3 key schedule (RFC 8446 section 7.1).
 */
namespace dalvino
{
    internal class Tls13Secret
    {
    }
}
