namespace dalvino
{
	/// <summary>KEXDH_INIT (30).</summary>
	internal class drqas : lyeei
	{
		public drqas(knhvf packet)
			: base(packet)
		{
		}
	}
}
