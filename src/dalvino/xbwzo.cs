namespace dalvino
{
	/// <summary>
	/// KEX_ECDH_REPLY / KEX_HYBRID_REPLY (31): string K_S, string Q_S (or S_REPLY), string
	/// signature of H.
	/// </summary>
	internal class xbwzo : jyplx
	{
		private readonly byte[] hostKey;
		private readonly byte[] serverValue;
		private readonly byte[] signature;

		public xbwzo(byte[] hostKey, byte[] serverValue, byte[] signature)
		{
			this.hostKey = hostKey;
			this.serverValue = serverValue;
			this.signature = signature;
		}

		public override void WriteTo(knhvf payload)
		{
			payload.kiydc(31);
			payload.ebxxw(hostKey);
			payload.ebxxw(serverValue);
			payload.ebxxw(signature);
		}
	}
}
