namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Kind of a certificate's public key.
	/// </summary>
	public enum KeyAlgorithm
	{
		None,
		RSA,
		DSA,
		ECDsa,
		MLDsa,
	}
}
