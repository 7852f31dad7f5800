/*
 * SSH_FXP_NAME reply: the count and the entries (the list may still grow until it is sent).
 */
using System.Collections.Generic;

namespace dalvino
{
    internal class SftpNameReply : SftpReply
    {
        private readonly IList<SftpNameEntry> entries;

        public SftpNameReply(IList<SftpNameEntry> entries)
        {
            this.entries = entries;
        }

        public SftpNameReply(SftpNameEntry entry)
        {
            entries = new SftpNameEntry[] { entry };
        }

        public override SftpPacketType PacketType
        {
            get { return SftpPacketType.Name; }
        }

        public override void WriteTo(SshPacketBuffer packet)
        {
            packet.WriteInt32(entries.Count);
            foreach (SftpNameEntry entry in entries)
            {
                entry.WriteTo(packet);
            }
        }
    }
}
