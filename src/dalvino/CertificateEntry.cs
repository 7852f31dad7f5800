/*
 * One entry of a TLS 1.3 Certificate message: type, request context, data and extensions.
 */
namespace dalvino
{
    internal class CertificateEntry
    {
        public CertificateEntry(CertificateType type, lqewi<byte> context, lqewi<byte> data, CertificateEntryExtensions extensions)
        {
            Type = type;
            RequestContext = context;
            Data = data;
            Extensions = extensions;
        }

        public CertificateType Type { get; }

        public lqewi<byte> RequestContext { get; }

        public lqewi<byte> Data { get; }

        public CertificateEntryExtensions Extensions { get; }
    }
}
