namespace Rebex.Net
{
	/// <summary>
	/// What an SSH client told about itself: its identification and the algorithms it offered.
	/// </summary>
	public class SshClientInfo
	{
		internal SshClientInfo(string identification, string[] keyExchangeAlgorithms, string[] hostKeyAlgorithms, string[] encryptionAlgorithms, string[] compressionAlgorithms)
		{
			Identification = identification;
			KeyExchangeAlgorithms = keyExchangeAlgorithms;
			HostKeyAlgorithms = hostKeyAlgorithms;
			EncryptionAlgorithms = encryptionAlgorithms;
			CompressionAlgorithms = compressionAlgorithms;
		}

		/// <summary>Gets the client's identification string (e.g. SSH-2.0-OpenSSH_9.6).</summary>
		public string Identification { get; }

		/// <summary>Gets the key-exchange algorithms the client offered.</summary>
		public string[] KeyExchangeAlgorithms { get; }

		/// <summary>Gets the host key algorithms the client offered.</summary>
		public string[] HostKeyAlgorithms { get; }

		/// <summary>Gets the ciphers the client offered (client to server).</summary>
		public string[] EncryptionAlgorithms { get; }

		/// <summary>Gets the compression methods the client offered (client to server).</summary>
		public string[] CompressionAlgorithms { get; }
	}
}
