namespace dalvino
{
	/// <summary>
	/// KEXDH_REPLY (31): string K_S, mpint f, string signature of H.
	/// </summary>
	internal class xbnec : jyplx
	{
		private readonly byte[] hostKey;
		private readonly byte[] f;
		private readonly byte[] signature;

		public xbnec(byte[] hostKey, byte[] f, byte[] signature)
		{
			this.hostKey = hostKey;
			this.f = f;
			this.signature = signature;
		}

		public override void WriteTo(knhvf payload)
		{
			payload.kiydc(31);
			payload.ebxxw(hostKey);
			payload.wtzoo(f);
			payload.ebxxw(signature);
		}
	}
}
