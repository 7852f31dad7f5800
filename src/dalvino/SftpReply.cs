/*
 * An SFTP reply: PacketType is its packet type, WriteTo writes what follows the type byte and request id.
 */
namespace dalvino
{
    internal abstract class SftpReply
    {
        public abstract SftpPacketType PacketType { get; }

        public abstract void WriteTo(SshPacketBuffer packet);
    }
}
