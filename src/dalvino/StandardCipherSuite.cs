/*
 * TLS 1.3 cipher suites (RFC 8446 appendix B.4).
 */
namespace dalvino
{
    internal enum StandardCipherSuite : ushort
    {
        TLS_AES_128_GCM_SHA256 = 0x1301,
        TLS_AES_256_GCM_SHA384 = 0x1302,
        TLS_CHACHA20_POLY1305_SHA256 = 0x1303,
    }
}
