namespace Rebex.Net
{
	/// <summary>
	/// Enumerates all known handshake types.
	/// </summary>
	internal enum HandshakeType : byte
	{
		/// <summary>
		/// HelloRequest - Used in SSL v3 (ignored in this TCP/IP totally)
		/// </summary>
		HelloRequest = 0x00,

		/// <summary>
		/// ClientHello - SSL v3 (v2 client hello is also ClientHello)
		/// </summary>
		ClientHello = 0x01,

		/// <summary>
		/// ServerHella
		/// </summary>
		ServerHello = 0x02,

		/// <summary>
		/// NewSessionTicket
		/// </summary>
		SessionTicket = 0x04,

		/// <summary>
		/// Certificate
		/// </summary>
		Certificate = 0x0b,

		/// <summary>
		/// ServerKeyExchange
		/// </summary>
		ServerKeyExchange = 0x0c,

		/// <summary>
		/// CertificateRequest
		/// </summary>
		CertificateRequest = 0x0d,

		/// <summary>
		/// ServerHelloDone
		/// </summary>
		ServerHelloDone = 0x0e,

		/// <summary>
		/// CertificateVerify
		/// </summary>
		CertificateVerify = 0x0f,

		/// <summary>
		/// ClientKeyExchange
		/// </summary>
		ClientKeyExchange = 0x10,

		/// <summary>
		/// Finished
		/// </summary>
		Finished = 0x14,

		/// <summary>
		/// CertificateStatus
		/// </summary>
		CertificateStatus = 0x16,
	}
}
