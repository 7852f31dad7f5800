namespace dalvino
{
	/// <summary>
	/// An outgoing SSH message; the transport sends what WriteTo writes.
	/// </summary>
	internal abstract class OutgoingMessage
	{
		/// <summary>Writes the payload, message number first.</summary>
		public abstract void WriteTo(SshPacketBuffer payload);
	}
}
