namespace dalvino
{
	/// <summary>
	/// KEX_DH_GEX_GROUP: mpint p, mpint g.
	/// </summary>
	internal class aojsk : jyplx
	{
		private readonly byte[] p;
		private readonly byte[] g;
		private readonly nxzjz type;

		public aojsk(byte[] p, byte[] g, nxzjz type)
		{
			this.p = p;
			this.g = g;
			this.type = type;
		}

		public override void WriteTo(knhvf payload)
		{
			payload.kiydc((byte)type);
			payload.wtzoo(p);
			payload.wtzoo(g);
		}
	}
}
