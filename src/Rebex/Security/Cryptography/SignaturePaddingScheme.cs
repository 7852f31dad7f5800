namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// RSA padding: Default is PKCS#1 v1.5.
	/// </summary>
	internal enum SignaturePaddingScheme
	{
		Default,
		Pss,
	}
}
