namespace dalvino
{
	/// <summary>
	/// Group-exchange request (RFC 4419): min, n, max; the old form carries n only.
	/// </summary>
	internal class KexDhGexRequestMessage
	{
		/// <summary>Minimal size in bits.</summary>
		public int MinSize { get; }

		/// <summary>Preferred size in bits.</summary>
		public int PreferredSize { get; }

		/// <summary>Maximal size in bits.</summary>
		public int MaxSize { get; }

		/// <summary>True for the old form (n only).</summary>
		public bool IsOldFormat { get; }

		public KexDhGexRequestMessage(SshPacketBuffer packet, KexMessageNumber type)
		{
			if (type == KexMessageNumber.DhInit)
			{
				IsOldFormat = true;
				PreferredSize = packet.ReadInt32();
				// The old form carries no bounds; the usual group-exchange limits stand in.
				MinSize = 1024;
				MaxSize = 8192;
			}
			else
			{
				MinSize = packet.ReadInt32();
				PreferredSize = packet.ReadInt32();
				MaxSize = packet.ReadInt32();
			}
		}
	}
}
