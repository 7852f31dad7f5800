namespace Rebex.Net
{
	/// <summary>
	/// The algorithms an SSH session negotiated.
	/// </summary>
	public class SshCipher
	{
		/// <summary>No SSH algorithms negotiated.</summary>
		internal static readonly SshCipher None = new SshCipher(null, null, null, null, null);

		internal SshCipher(string keyExchange, string hostKey, string encryptionInbound, string encryptionOutbound, string compression)
		{
			KeyExchangeAlgorithm = keyExchange;
			HostKeyAlgorithm = hostKey;
			EncryptionAlgorithmInbound = encryptionInbound;
			EncryptionAlgorithmOutbound = encryptionOutbound;
			CompressionAlgorithm = compression;
		}

		/// <summary>Gets the key-exchange algorithm.</summary>
		public string KeyExchangeAlgorithm { get; }

		/// <summary>Gets the host key algorithm.</summary>
		public string HostKeyAlgorithm { get; }

		/// <summary>Gets the cipher of the data received from the client.</summary>
		public string EncryptionAlgorithmInbound { get; }

		/// <summary>Gets the cipher of the data sent to the client.</summary>
		public string EncryptionAlgorithmOutbound { get; }

		/// <summary>Gets the compression of the data sent to the client.</summary>
		public string CompressionAlgorithm { get; }

		public override string ToString()
		{
			return KeyExchangeAlgorithm == null ? "none" : KeyExchangeAlgorithm + ", " + HostKeyAlgorithm + ", " + EncryptionAlgorithmOutbound + ", " + CompressionAlgorithm;
		}
	}
}
