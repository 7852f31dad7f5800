namespace dalvino
{
	/// <summary>KEXDH_INIT (30).</summary>
	internal class KexDhInitMessage : DhClientInitMessage
	{
		public KexDhInitMessage(knhvf packet)
			: base(packet)
		{
		}
	}
}
