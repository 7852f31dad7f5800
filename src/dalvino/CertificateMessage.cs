/*
 * A TLS 1.3 Certificate message: the request context and the entries.
 */
namespace dalvino
{
    internal class CertificateMessage
    {
        public CertificateMessage(ArraySequence<byte> context, ArraySequence<CertificateEntry> entries)
        {
            RequestContext = context;
            Entries = entries;
        }

        public ArraySequence<byte> RequestContext { get; }

        public ArraySequence<CertificateEntry> Entries { get; }
    }
}
