/*
 * SFTP attribute block (ATTRS) of versions 3 to 5, read from a request or written into a reply.
 * Version 3 carries uid/gid and one 32-bit access/modify time pair; version 4 and later carry the
 * type byte, owner and group names and 64-bit times with optional subsecond parts; version 5 adds
 * the attribute bits. Times are UTC.
 */
using System;

namespace dalvino
{
    /// <summary>
    /// Every field is readonly, so an instance is fixed once built; a change means building a new
    /// one through the field constructor.
    /// </summary>
    internal class SftpAttributes
    {
        /// <summary>
        /// FromUnix and ToUnix both count seconds from this UTC instant, so a read value written
        /// back keeps its whole seconds.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Chooses the wire layout in both directions, and SftpNameEntry checks it to decide
        /// whether a long name is written.
        /// </summary>
        public readonly int protocolVersion;
        /// <summary>
        /// Fields whose bit is clear keep their defaults (0, null, DateTime.MinValue), so a field's
        /// value counts only when its bit is set.
        /// </summary>
        public readonly SftpAttributeFlags validFlags;
        public readonly long fileSize;
        public readonly int uid;
        public readonly int gid;
        public readonly string owner;
        public readonly string group;
        public readonly uint permissions;
        public readonly SftpFileType type;
        public readonly DateTime createTime;
        public readonly DateTime accessTime;
        public readonly DateTime modifyTime;

        /// <summary>
        /// Builds attributes for a reply; flags marks which fields WriteTo may send, after WriteTo
        /// masks them by version.
        /// </summary>
        public SftpAttributes(int version, SftpAttributeFlags flags, long size, int uid, int gid, string owner, string group, uint permissions, SftpFileType type, DateTime created, DateTime accessed, DateTime modified)
        {
            protocolVersion = version;
            validFlags = flags;
            fileSize = size;
            this.uid = uid;
            this.gid = gid;
            this.owner = owner;
            this.group = group;
            this.permissions = permissions;
            this.type = type;
            createTime = created;
            accessTime = accessed;
            modifyTime = modified;
        }

        /// <summary>
        /// Reads the block at the packet's position. ACL, attribute bits and extended pairs are read
        /// past; a truncated block is a parser error.
        /// </summary>
        public SftpAttributes(SshPacketBuffer packet, int version)
        {
            protocolVersion = version;
            try
            {
                // Each read advances the packet position, so the order of the reads below must
                // follow the wire order exactly.
                validFlags = (SftpAttributeFlags)packet.ReadUInt32();
                if (version >= 4)
                {
                    // The type byte exists only in version 4 and later, and it sits between the
                    // flags and the size.
                    type = (SftpFileType)packet.ReadByte();
                }
                if ((validFlags & SftpAttributeFlags.Size) != 0)
                {
                    fileSize = packet.ReadUInt64();
                }
                // Version 3 reads numeric uid/gid under UidGid; later versions read owner and
                // group strings under OwnerGroup and ignore the UidGid bit.
                if (version < 4)
                {
                    if ((validFlags & SftpAttributeFlags.UidGid) != 0)
                    {
                        uid = packet.ReadInt32();
                        gid = packet.ReadInt32();
                    }
                }
                else if ((validFlags & SftpAttributeFlags.OwnerGroup) != 0)
                {
                    owner = packet.ReadText();
                    group = packet.ReadText();
                }
                if ((validFlags & SftpAttributeFlags.Permissions) != 0)
                {
                    permissions = packet.ReadUInt32();
                }
                if (version < 4)
                {
                    // In version 3 the AccessTime bit covers two 32-bit values, access then
                    // modify; the ModifyTime and CreateTime bits are not read there.
                    if ((validFlags & SftpAttributeFlags.AccessTime) != 0)
                    {
                        accessTime = FromUnix(packet.ReadUInt32());
                        modifyTime = FromUnix(packet.ReadUInt32());
                    }
                }
                else
                {
                    // When SubsecondTimes is set, every time read below carries an extra 32-bit
                    // nanosecond field.
                    bool subsecond = (validFlags & SftpAttributeFlags.SubsecondTimes) != 0;
                    if ((validFlags & SftpAttributeFlags.AccessTime) != 0)
                    {
                        accessTime = ReadTime(packet, subsecond);
                    }
                    if ((validFlags & SftpAttributeFlags.CreateTime) != 0)
                    {
                        createTime = ReadTime(packet, subsecond);
                    }
                    if ((validFlags & SftpAttributeFlags.ModifyTime) != 0)
                    {
                        modifyTime = ReadTime(packet, subsecond);
                    }
                    if ((validFlags & SftpAttributeFlags.Acl) != 0)
                    {
                        // The ACL is skipped and its content dropped.
                        packet.ReadBinary();
                    }
                    // In version 4 this bit is not read even when set, so a version 4 block must
                    // not carry it.
                    if (version >= 5 && (validFlags & SftpAttributeFlags.AttributeBits) != 0)
                    {
                        packet.ReadUInt32();
                    }
                }
                if ((validFlags & SftpAttributeFlags.Extended) != 0)
                {
                    // Each extended pair is two strings, both discarded; a negative count reads
                    // none.
                    int count = packet.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        packet.ReadBinary();
                        packet.ReadBinary();
                    }
                }
            }
            catch (Rebex.Net.SshException)
            {
                throw new SftpParseException("Malformed attributes.");
            }
        }

        public void WriteTo(SshPacketBuffer packet)
        {
            // Flags that this writer has no data for are not announced.
            SftpAttributeFlags flags = validFlags & (SftpAttributeFlags.Size | SftpAttributeFlags.UidGid | SftpAttributeFlags.Permissions | SftpAttributeFlags.AccessTime | SftpAttributeFlags.CreateTime | SftpAttributeFlags.ModifyTime | SftpAttributeFlags.OwnerGroup);
            if (protocolVersion < 4)
            {
                // Version 3 has no create time, and its modify time travels only with AccessTime;
                // Size|ModifyTime with no AccessTime goes out as Size alone.
                flags &= ~(SftpAttributeFlags.CreateTime | SftpAttributeFlags.ModifyTime | SftpAttributeFlags.OwnerGroup);
            }
            else
            {
                flags &= ~SftpAttributeFlags.UidGid;
            }
            // The announced flags match exactly the fields that follow, which keeps the block
            // parseable by the receiver.
            packet.WriteUInt32((uint)flags);
            if (protocolVersion >= 4)
            {
                packet.WriteByte((byte)type);
            }
            if ((flags & SftpAttributeFlags.Size) != 0)
            {
                packet.WriteUInt64(fileSize);
            }
            if ((flags & SftpAttributeFlags.UidGid) != 0)
            {
                packet.WriteInt32(uid);
                packet.WriteInt32(gid);
            }
            if ((flags & SftpAttributeFlags.OwnerGroup) != 0)
            {
                // A null owner or group is written as an empty string, so the OwnerGroup bit
                // always has both strings behind it.
                packet.WriteString(owner ?? string.Empty);
                packet.WriteString(group ?? string.Empty);
            }
            if ((flags & SftpAttributeFlags.Permissions) != 0)
            {
                packet.WriteUInt32(permissions);
            }
            if (protocolVersion < 4)
            {
                if ((flags & SftpAttributeFlags.AccessTime) != 0)
                {
                    // Clamped to the 32-bit range: a default DateTime (ToUnix -62135596800) is
                    // sent as 0, and anything past the 32-bit limit as uint.MaxValue.
                    packet.WriteUInt32((uint)Math.Max(0L, Math.Min(uint.MaxValue, ToUnix(accessTime))));
                    packet.WriteUInt32((uint)Math.Max(0L, Math.Min(uint.MaxValue, ToUnix(modifyTime))));
                }
                return;
            }
            if ((flags & SftpAttributeFlags.AccessTime) != 0)
            {
                // Version 4 and later times are sent as whole seconds with no clamping; the
                // fraction is lost through ToUnix.
                packet.WriteUInt64(ToUnix(accessTime));
            }
            if ((flags & SftpAttributeFlags.CreateTime) != 0)
            {
                packet.WriteUInt64(ToUnix(createTime));
            }
            if ((flags & SftpAttributeFlags.ModifyTime) != 0)
            {
                packet.WriteUInt64(ToUnix(modifyTime));
            }
        }

        /// <summary>
        /// Encoded size estimate, used to limit the size of a NAME reply.
        /// </summary>
        public int EstimatedSize
        {
            // A rough figure: a fixed 48 plus the character counts of owner and group, not the
            // true encoded length.
            get { return 48 + (owner != null ? owner.Length : 0) + (group != null ? group.Length : 0); }
        }

        private static DateTime ReadTime(SshPacketBuffer packet, bool subsecond)
        {
            DateTime time = FromUnix(packet.ReadUInt64());
            if (subsecond)
            {
                // Nanoseconds become 100 ns ticks through integer division; 1,500,000,000 ns gives
                // 15,000,000 ticks, that is 1.5 s.
                time = time.AddTicks(packet.ReadUInt32() / 100);
            }
            return time;
        }

        private static DateTime FromUnix(long seconds)
        {
            const long MaxSeconds = 253402300799L;
            const long MinSeconds = -62135596800L;
            // The clamp keeps AddSeconds inside DateTime's range (years 1 to 9999), so an extreme
            // value saturates instead of throwing.
            return Epoch.AddSeconds(Math.Max(MinSeconds, Math.Min(MaxSeconds, seconds)));
        }

        private static long ToUnix(DateTime time)
        {
            // Local times are converted to UTC; Unspecified times are taken as UTC without
            // conversion.
            if (time.Kind == DateTimeKind.Local)
            {
                time = time.ToUniversalTime();
            }
            // Floor rounds toward the earlier second: 1.9 s after the epoch gives 1, and 0.5 s
            // before it gives -1.
            return (long)Math.Floor((time - Epoch).TotalSeconds);
        }
    }
}
