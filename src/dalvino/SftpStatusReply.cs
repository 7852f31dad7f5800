/*
 * SSH_FXP_STATUS reply: code, message and an empty language tag.
 */
namespace dalvino
{
    /// <summary>
    /// Carries a status code and message; SendStatusAsync builds it after downgrading codes for
    /// older clients, and SendPacketAsync writes the type byte and request id before calling
    /// WriteTo.
    /// </summary>
    internal class SftpStatusReply : SftpReply
    {
        private readonly SftpStatusCode code;
        private readonly string message;

        public SftpStatusReply(SftpStatusCode code, string message)
        {
            this.code = code;
            this.message = message;
        }

        public override SftpPacketType PacketType
        {
            get { return SftpPacketType.Status; }
        }

        public override void WriteTo(SshPacketBuffer packet)
        {
            packet.WriteUInt32((uint)code);
            // A null message becomes an empty string, so the field is always present.
            packet.WriteString(message ?? string.Empty);
            packet.WriteString(string.Empty);
        }
    }
}
