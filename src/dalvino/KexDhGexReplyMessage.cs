/*
 * Holds the host key blob, the server value f and the signature, and serializes them after message
 * number 33.
 */
namespace dalvino
{
	/// <summary>
	/// KEX_DH_GEX_REPLY (33): string K_S, mpint f, string signature of H.
	/// </summary>
	internal class KexDhGexReplyMessage : OutgoingMessage
	{
		private readonly byte[] hostKey;
		private readonly byte[] f;
		private readonly byte[] signature;

		public KexDhGexReplyMessage(byte[] hostKey, byte[] f, byte[] signature)
		{
			// The arrays are stored as given, so later changes by the caller show up in the
			// output.
			this.hostKey = hostKey;
			this.f = f;
			this.signature = signature;
		}

		public override void WriteTo(SshPacketBuffer payload)
		{
			payload.WriteByte((byte)KexMessageNumber.GexReply);
			payload.WriteBinary(hostKey);
			// f goes out as an mpint, unlike the two blobs around it.
			payload.WriteMpint(f);
			payload.WriteBinary(signature);
		}
	}
}
