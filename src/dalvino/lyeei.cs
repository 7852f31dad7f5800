namespace dalvino
{
	/// <summary>
	/// A client's Diffie-Hellman init message: mpint e.
	/// </summary>
	internal abstract class lyeei
	{
		/// <summary>The client's public value e (unsigned).</summary>
		public byte[] xdnwd { get; }

		protected lyeei(knhvf packet)
		{
			xdnwd = packet.ReadMpint();
		}
	}
}
