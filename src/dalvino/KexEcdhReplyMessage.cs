namespace dalvino
{
	/// <summary>
	/// KEX_ECDH_REPLY / KEX_HYBRID_REPLY (31): string K_S, string Q_S (or S_REPLY), string
	/// signature of H.
	/// </summary>
	internal class KexEcdhReplyMessage : OutgoingMessage
	{
		private readonly byte[] hostKey;
		private readonly byte[] serverValue;
		private readonly byte[] signature;

		public KexEcdhReplyMessage(byte[] hostKey, byte[] serverValue, byte[] signature)
		{
			this.hostKey = hostKey;
			this.serverValue = serverValue;
			this.signature = signature;
		}

		public override void WriteTo(SshPacketBuffer payload)
		{
			payload.WriteByte((byte)KexMessageNumber.DhReply);
			payload.WriteBinary(hostKey);
			payload.WriteBinary(serverValue);
			payload.WriteBinary(signature);
		}
	}
}
