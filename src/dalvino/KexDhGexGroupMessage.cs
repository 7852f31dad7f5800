/*
 * Serializes a Diffie-Hellman group as p then g, under a message number chosen by the caller.
 */
namespace dalvino
{
	/// <summary>
	/// KEX_DH_GEX_GROUP: mpint p, mpint g.
	/// </summary>
	internal class KexDhGexGroupMessage : OutgoingMessage
	{
		private readonly byte[] p;
		private readonly byte[] g;
		private readonly KexMessageNumber type;

		public KexDhGexGroupMessage(byte[] p, byte[] g, KexMessageNumber type)
		{
			this.p = p;
			this.g = g;
			this.type = type;
		}

		public override void WriteTo(SshPacketBuffer payload)
		{
			// In the default unchecked context, GexGroupVariant (0x100 + 31) truncates to the byte
			// 31.
			payload.WriteByte((byte)type);
			payload.WriteMpint(p);
			payload.WriteMpint(g);
		}
	}
}
