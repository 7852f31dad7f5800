using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// Represents a mechanism for returning the client's certificate to a remote TLS server.
	/// You could modify the default transparent PFX storage to whatever storage you like.
	/// </summary>
	/// <remarks>
	/// Implement this interface and then assign its implementation 
	/// to the <see cref="SslParameters.CertificateRequestHandler"/> property.
	/// </remarks>
	public interface ICertificateRequestHandler
	{
		/// <summary>
		/// Gets the client certificate of the remote TLS server.
		/// </summary>
		/// <param name="socket">The TLS socket that has requested the client certificate.</param>
		/// <param name="issuers">The distinguished names of acceptable certificate issuers (may be an empty array).</param>
		/// <returns>The certificate chain.</returns>
		CertificateChain Request(TlsSocket socket, DistinguishedName[] issuers);
	}
}
