namespace dalvino
{
	/// <summary>
	/// KEX_ECDH_INIT / KEX_HYBRID_INIT (30): string Q_C (or C_INIT).
	/// </summary>
	internal class fwyel
	{
		private readonly byte[] clientValue;

		public fwyel(knhvf packet)
		{
			clientValue = packet.ReadBinary();
		}

		public byte[] ixrvp()
		{
			return clientValue;
		}
	}
}
