namespace dalvino
{
	/// <summary>
	/// KEX_ECDH_INIT / KEX_HYBRID_INIT (30): string Q_C (or C_INIT).
	/// </summary>
	internal class KexEcdhInitMessage
	{
		private readonly byte[] clientValue;

		public KexEcdhInitMessage(SshPacketBuffer packet)
		{
			clientValue = packet.ReadBinary();
		}

		public byte[] GetClientValue()
		{
			return clientValue;
		}
	}
}
