namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Hash functions of key exchange, host key signatures and password hashes.
	/// </summary>
	internal enum HashingAlgorithmId
	{
		SHA1,
		SHA256,
		SHA384,
		SHA512,
	}
}
