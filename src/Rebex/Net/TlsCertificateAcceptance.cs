namespace Rebex.Net
{
	/// <summary>
	/// Result of a certificate verification.
	/// </summary>
	public enum TlsCertificateAcceptance
	{
		/// <summary>The certificate is accepted.</summary>
		Accepted = 0,

		/// <summary>The common name does not match.</summary>
		NameMismatch = 1,

		/// <summary>The certificate is refused for another reason.</summary>
		Rejected = 2,
	}
}
