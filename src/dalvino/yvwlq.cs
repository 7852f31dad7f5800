/*
 * A CertificateVerify signature with its scheme.
 */
namespace dalvino
{
    internal class yvwlq
    {
        public yvwlq(byte[] signature, bptod scheme)
        {
            hpdxg = signature;
            fdzcw = scheme;
        }

        public byte[] hpdxg { get; }

        public bptod fdzcw { get; }
    }
}
