/*
 * TLS alert descriptions: gstxp unsupported_certificate, zwokd handshake_failure.
 */
namespace dalvino
{
    internal enum ibuaw : byte
    {
        zwokd = 40,
        gstxp = 43,
    }
}
