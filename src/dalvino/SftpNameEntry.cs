/*
 * One entry of an SFTP NAME reply: the file name, the ls-style long name (version 3 and below
 * only) and the attributes.
 */
namespace dalvino
{
    internal class SftpNameEntry
    {
        private readonly string name;
        private readonly string longName;
        private readonly SftpAttributes attributes;

        public SftpNameEntry(string name, string longName, SftpAttributes attributes)
        {
            this.name = name;
            this.longName = longName;
            this.attributes = attributes;
        }

        /// <summary>
        /// A REALPATH answer: the path as both names and attributes with no fields.
        /// </summary>
        public SftpNameEntry(int version, string path)
            : this(path, version < 4 ? path : null, new SftpAttributes(version, 0, 0L, 0, 0, null, null, 0u, SftpFileType.Unknown, default(System.DateTime), default(System.DateTime), default(System.DateTime)))
        {
        }

        /// <summary>
        /// Encoded size estimate of the entry.
        /// </summary>
        public int EstimatedSize
        {
            get { return 8 + name.Length * 2 + (longName != null ? longName.Length * 2 : 0) + attributes.EstimatedSize; }
        }

        public void WriteTo(SshPacketBuffer packet)
        {
            packet.WriteString(name);
            if (attributes.protocolVersion < 4)
            {
                packet.WriteString(longName ?? name);
            }
            attributes.WriteTo(packet);
        }
    }
}
