namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Raw: ECDSA r||s of fixed width (and Ed25519/ML-DSA as they are); Pkcs: ECDSA as a DER sequence.
	/// </summary>
	internal enum SignatureFormat
	{
		Raw,
		Pkcs,
	}
}
