/*
 * SSH_FXP_ATTRS reply.
 */
namespace dalvino
{
    internal class SftpAttributesReply : SftpReply
    {
        private readonly psqmi attributes;

        public SftpAttributesReply(psqmi attributes)
        {
            this.attributes = attributes;
        }

        public override SftpPacketType PacketType
        {
            get { return SftpPacketType.Attrs; }
        }

        public override void WriteTo(knhvf packet)
        {
            attributes.cozyn(packet);
        }
    }
}
