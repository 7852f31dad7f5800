namespace dalvino
{
	/// <summary>
	/// A client's Diffie-Hellman init message: mpint e.
	/// </summary>
	internal abstract class DhClientInitMessage
	{
		/// <summary>The client's public value e (unsigned).</summary>
		public byte[] ClientPublicValue { get; }

		protected DhClientInitMessage(SshPacketBuffer packet)
		{
			ClientPublicValue = packet.ReadMpint();
		}
	}
}
