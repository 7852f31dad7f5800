/*
 * check-file reply (SSH_FXP_EXTENDED_REPLY): the algorithm used and the hashes one after another.
 */
namespace dalvino
{
    internal class SftpCheckFileReply : SftpReply
    {
        private readonly string algorithm;
        private readonly byte[] hashes;

        public SftpCheckFileReply(string algorithm, byte[] hashes)
        {
            this.algorithm = algorithm;
            this.hashes = hashes;
        }

        public override SftpPacketType PacketType
        {
            get { return SftpPacketType.ExtendedReply; }
        }

        public override void WriteTo(SshPacketBuffer packet)
        {
            // The algorithm name comes first as a length-prefixed string.
            packet.WriteString(algorithm);
            // Hashes are written raw with no length or count prefix, so they run to the end of the
            // payload.
            packet.WriteRaw(hashes, 0, hashes.Length);
        }
    }
}
