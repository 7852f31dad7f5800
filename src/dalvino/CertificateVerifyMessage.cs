/*
 * A CertificateVerify signature with its scheme.
 */
namespace dalvino
{
    internal class CertificateVerifyMessage
    {
        /// <summary>
        /// Both values are stored as given, without null checks, and the signature array is kept by
        /// reference.
        /// </summary>
        public CertificateVerifyMessage(byte[] signature, SignatureAlgorithm scheme)
        {
            Signature = signature;
            Algorithm = scheme;
        }

        public byte[] Signature { get; }

        public SignatureAlgorithm Algorithm { get; }
    }
}
