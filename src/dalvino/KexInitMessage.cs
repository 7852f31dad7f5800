using System.Collections.Generic;
using System.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// The server's KEXINIT (RFC 4253 section 7.1): key-exchange and host key algorithms from the
	/// host, ciphers and compression from the transport's SshParameters. On the first exchange it
	/// may also carry the strict-kex marker.
	/// </summary>
	internal class KexInitMessage : OutgoingMessage
	{
		private readonly byte[] cookie = RandomNumberGenerator.GetBytes(16);

		public KexInitMessage(IKeyExchangeProvider provider, SshTransport transport, TransportMode mode, string keyExchangeAlgorithms, bool strictKex)
		{
			var kex = new List<string>(provider.FilterKeyExchangeAlgorithms(keyExchangeAlgorithms));
			if (strictKex && mode == TransportMode.FullSession)
				kex.Add(SshAlgorithmNames.KexStrictServer);
			KeyExchangeAlgorithms = kex.ToArray();
			HostKeyAlgorithms = provider.GetHostKeyAlgorithms();
			EncryptionAlgorithms = transport.Parameters.EncryptionAlgorithms;
			CompressionAlgorithms = transport.Parameters.CompressionAlgorithms;
		}

		public string[] KeyExchangeAlgorithms { get; }

		public string[] HostKeyAlgorithms { get; }

		public string[] EncryptionAlgorithms { get; }

		public string[] CompressionAlgorithms { get; }

		public override void WriteTo(SshPacketBuffer payload)
		{
			payload.WriteByte((byte)SshMessageNumber.KexInit);
			payload.WriteRaw(cookie, 0, cookie.Length);
			payload.WriteNameList(KeyExchangeAlgorithms);
			payload.WriteNameList(HostKeyAlgorithms);
			payload.WriteNameList(EncryptionAlgorithms);
			payload.WriteNameList(EncryptionAlgorithms);
			// The ciphers offered are authenticated ones and use no MAC; the list only names one.
			payload.WriteNameList(new[] { "hmac-sha2-256" });
			payload.WriteNameList(new[] { "hmac-sha2-256" });
			payload.WriteNameList(CompressionAlgorithms);
			payload.WriteNameList(CompressionAlgorithms);
			payload.WriteNameList(new string[0]);
			payload.WriteNameList(new string[0]);
			payload.WriteBoolean(false);
			payload.WriteInt32(0);
		}
	}
}
