/*
 * SSH_FXP_VERSION reply: the version, the extension pairs (name, value, ...) and, for version 5,
 * the "supported" block.
 */
using System.Text;

namespace dalvino
{
    /// <summary>
    /// Writes the version reply into the packet in a fixed order: the version number, then each
    /// extension as a name string followed by its value string, and finally, when a supported block
    /// is given, one more pair named "supported".
    /// </summary>
    internal class SftpVersionReply : SftpReply
    {
        private readonly int version;
        private readonly string[] extensions;
        private readonly byte[] supported;

        public SftpVersionReply(int version, string[] extensions, byte[] supported)
        {
            this.version = version;
            this.extensions = extensions;
            this.supported = supported;
        }

        public override SftpPacketType PacketType
        {
            get { return SftpPacketType.Version; }
        }

        public override void WriteTo(SshPacketBuffer packet)
        {
            packet.WriteInt32(version);
            // Steps two entries at a time, so with an odd count the last name has no value and is
            // not written; five entries give two pairs.
            for (int i = 0; i + 1 < extensions.Length; i += 2)
            {
                packet.WriteBinary(Encoding.UTF8.GetBytes(extensions[i]));
                packet.WriteBinary(Encoding.UTF8.GetBytes(extensions[i + 1]));
            }
            if (supported != null)
            {
                packet.WriteBinary(Encoding.ASCII.GetBytes("supported"));
                packet.WriteBinary(supported);
            }
        }
    }
}
