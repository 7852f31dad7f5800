namespace dalvino
{
	/// <summary>
	/// KEX_DH_GEX_REPLY (33): string K_S, mpint f, string signature of H.
	/// </summary>
	internal class fakfl : jyplx
	{
		private readonly byte[] hostKey;
		private readonly byte[] f;
		private readonly byte[] signature;

		public fakfl(byte[] hostKey, byte[] f, byte[] signature)
		{
			this.hostKey = hostKey;
			this.f = f;
			this.signature = signature;
		}

		public override void WriteTo(knhvf payload)
		{
			payload.kiydc(33);
			payload.ebxxw(hostKey);
			payload.wtzoo(f);
			payload.ebxxw(signature);
		}
	}
}
