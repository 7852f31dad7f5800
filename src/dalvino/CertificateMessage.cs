/*
 * A TLS 1.3 Certificate message: the request context and the entries.
 */
namespace dalvino
{
    internal class CertificateMessage
    {
        public CertificateMessage(lqewi<byte> context, lqewi<CertificateEntry> entries)
        {
            RequestContext = context;
            Entries = entries;
        }

        public lqewi<byte> RequestContext { get; }

        public lqewi<CertificateEntry> Entries { get; }
    }
}
