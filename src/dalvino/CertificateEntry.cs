/*
 * One entry of a TLS 1.3 Certificate message: type, request context, data and extensions.
 */
namespace dalvino
{
    internal class CertificateEntry
    {
        public CertificateEntry(CertificateType type, ArraySequence<byte> context, ArraySequence<byte> data, CertificateEntryExtensions extensions)
        {
            Type = type;
            RequestContext = context;
            Data = data;
            Extensions = extensions;
        }

        public CertificateType Type { get; }

        public ArraySequence<byte> RequestContext { get; }

        public ArraySequence<byte> Data { get; }

        public CertificateEntryExtensions Extensions { get; }
    }
}
