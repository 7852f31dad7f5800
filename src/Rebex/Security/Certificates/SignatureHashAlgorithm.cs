namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Hash of a certificate's own signature.
	/// </summary>
	public enum SignatureHashAlgorithm
	{
		Unknown,
		SHA1,
		SHA256,
		SHA384,
		SHA512,
	}
}
