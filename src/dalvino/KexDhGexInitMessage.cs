/*
 * All packet parsing happens in the DhClientInitMessage base constructor.
 */
namespace dalvino
{
	/// <summary>KEX_DH_GEX_INIT (32).</summary>
	internal class KexDhGexInitMessage : DhClientInitMessage
	{
		public KexDhGexInitMessage(SshPacketBuffer packet)
			: base(packet)
		{
		}
	}
}
