namespace dalvino
{
	/// <summary>KEX_DH_GEX_INIT (32).</summary>
	internal class knzwg : lyeei
	{
		public knzwg(knhvf packet)
			: base(packet)
		{
		}
	}
}
