/*
 * Serializes the plain Diffie-Hellman reply under number 31; apart from that number, it has the
 * same layout as the group-exchange reply.
 */
namespace dalvino
{
	/// <summary>
	/// KEXDH_REPLY (31): string K_S, mpint f, string signature of H.
	/// </summary>
	internal class KexDhReplyMessage : OutgoingMessage
	{
		private readonly byte[] hostKey;
		private readonly byte[] f;
		private readonly byte[] signature;

		public KexDhReplyMessage(byte[] hostKey, byte[] f, byte[] signature)
		{
			// The arrays are kept by reference rather than copied, so the caller must not change
			// them before WriteTo.
			this.hostKey = hostKey;
			this.f = f;
			this.signature = signature;
		}

		public override void WriteTo(SshPacketBuffer payload)
		{
			payload.WriteByte((byte)KexMessageNumber.DhReply);
			payload.WriteBinary(hostKey);
			payload.WriteMpint(f);
			payload.WriteBinary(signature);
		}
	}
}
