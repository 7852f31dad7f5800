using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// Verifies X.509 certificates received from a remote party during a Transport Level
	/// Security negotiation.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Implement this interface to provide your own certificate verification.
	/// </para>
	/// </remarks>
	public interface ICertificateVerifier
	{
		/// <summary>
		/// Accepts or rejects certificate chain using user-specific code.
		/// </summary>
		/// <remarks>
		/// <para>Implement the certificate verification code here.</para>
		/// <para>
		/// Return one of <see cref="TlsCertificateAcceptance"/> members to instruct
		/// <see cref="TlsSocket"/> what to do next.
		/// <list type="bullet">
		/// <item> <see cref="TlsCertificateAcceptance.Accepted"/>
		/// to continue the connection process.</item>
		/// <item> <see cref="TlsCertificateAcceptance.NameMismatch"/>
		/// to immediately close the TLS connection and throw <see cref="SslCertificateException"/>
		/// with the <see cref="SslCertificateException.Status"/> set to <see cref="CertificateStatus.BadName"/>.
		/// You can use this value for the situation when the commn name does not match,
		/// but you want it to be handled gracefully as described above.</item>
		/// <item>any other value to immediately close the TLS connection and throw <see cref="SslCertificateException"/>
		/// with the <see cref="SslCertificateException.Details"/> being the certificate chain and the
		/// <see cref="SslCertificateException.Status"/> set to <see cref="CertificateStatus.VerifierFailure"/>.
		/// </item>
		/// </list>
		/// </para>
		/// </remarks>
		/// <param name="socket">The TLS socket instance that has read the certificate.</param>
		/// <param name="commonName">Host name that was successfully verified using modified
		/// SslParameters.HostName value. Use this parameter instead of this value, unless you need to override the
		/// matching which is built in.</param>
		/// <param name="certificateChain">The X.509 certificate chain the client is sending.</param>
		/// <returns></returns>
		TlsCertificateAcceptance Verify(TlsSocket socket, string commonName, CertificateChain certificateChain);
	}
}
