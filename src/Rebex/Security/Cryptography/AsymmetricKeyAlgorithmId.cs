/*
 * Names the key kinds that IsSupported checks and GenerateKey accepts.
 */
namespace Rebex.Security.Cryptography
{
	internal enum AsymmetricKeyAlgorithmId
	{
		ECDH = 1,
		ECDsa = 2,
		EdDsa = 3,
		MLDsa = 4,
	}
}
