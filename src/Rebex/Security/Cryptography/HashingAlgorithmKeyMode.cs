namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Whether a <see cref="HashingAlgorithm"/> hashes plainly or as an HMAC keyed by SetKey.
	/// </summary>
	internal enum HashingAlgorithmKeyMode
	{
		None,
		HMAC,
	}
}
