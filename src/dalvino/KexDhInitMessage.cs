/*
 * The packet is parsed entirely by the DhClientInitMessage base constructor.
 */
namespace dalvino
{
	/// <summary>KEXDH_INIT (30).</summary>
	internal class KexDhInitMessage : DhClientInitMessage
	{
		public KexDhInitMessage(SshPacketBuffer packet)
			: base(packet)
		{
		}
	}
}
