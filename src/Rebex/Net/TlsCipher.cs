namespace Rebex.Net
{
	/// <summary>
	/// Describes the TLS protocol and cipher suite of a connection.
	/// </summary>
	public class TlsCipher
	{
		/// <summary>No TLS in use.</summary>
		internal static readonly TlsCipher None = new TlsCipher(TlsVersion.None, null);

		internal TlsCipher(TlsVersion protocol, string cipherSuite)
		{
			Protocol = protocol;
			CipherSuite = cipherSuite;
		}

		/// <summary>
		/// Gets the negotiated protocol version; None when the connection is not secured.
		/// </summary>
		public TlsVersion Protocol { get; private set; }

		/// <summary>
		/// Gets the name of the negotiated cipher suite (such as TLS_AES_256_GCM_SHA384); null when
		/// the connection is not secured.
		/// </summary>
		public string CipherSuite { get; private set; }

		/// <inheritdoc />
		public override string ToString()
		{
			return CipherSuite == null ? "None" : Protocol + ", " + CipherSuite;
		}
	}
}
