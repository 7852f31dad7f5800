/*
 * Chooses how a key signs: the hash, the RSA padding, and the DSA/ECDSA signature encoding.
 */
namespace Rebex.Security.Cryptography
{
	internal class SignatureParameters
	{
		public SignatureFormat Format { get; set; }
		public HashingAlgorithmId HashAlgorithm { get; set; }
		public SignaturePaddingScheme PaddingScheme { get; set; }
	}
}
