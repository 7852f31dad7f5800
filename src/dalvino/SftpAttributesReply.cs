/*
 * SSH_FXP_ATTRS reply.
 */
namespace dalvino
{
    /// <summary>
    /// The ATTRS body is just the attribute block, laid out by the protocol version stored in the
    /// attributes.
    /// </summary>
    internal class SftpAttributesReply : SftpReply
    {
        private readonly SftpAttributes attributes;

        public SftpAttributesReply(SftpAttributes attributes)
        {
            this.attributes = attributes;
        }

        public override SftpPacketType PacketType
        {
            get { return SftpPacketType.Attrs; }
        }

        public override void WriteTo(SshPacketBuffer packet)
        {
            attributes.WriteTo(packet);
        }
    }
}
