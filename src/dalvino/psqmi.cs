/*
 * SFTP attribute block (ATTRS) of versions 3 to 5, read from a request or written into a reply.
 * Version 3 carries uid/gid and one 32-bit access/modify time pair; version 4 and later carry the
 * type byte, owner and group names and 64-bit times with optional subsecond parts; version 5 adds
 * the attribute bits. Times are UTC.
 */
using System;

namespace dalvino
{
    internal class psqmi
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public readonly int rrvam;
        public readonly mxtxi nqitk;
        public readonly long jvaas;
        public readonly int uid;
        public readonly int gid;
        public readonly string owner;
        public readonly string group;
        public readonly uint permissions;
        public readonly SftpFileType type;
        public readonly DateTime gvgub;
        public readonly DateTime jeyep;
        public readonly DateTime qvuxg;

        public psqmi(int version, mxtxi flags, long size, int uid, int gid, string owner, string group, uint permissions, SftpFileType type, DateTime created, DateTime accessed, DateTime modified)
        {
            rrvam = version;
            nqitk = flags;
            jvaas = size;
            this.uid = uid;
            this.gid = gid;
            this.owner = owner;
            this.group = group;
            this.permissions = permissions;
            this.type = type;
            gvgub = created;
            jeyep = accessed;
            qvuxg = modified;
        }

        /// <summary>
        /// Reads the block at the packet's position. ACL, attribute bits and extended pairs are read
        /// past; a truncated block is a parser error.
        /// </summary>
        public psqmi(knhvf packet, int version)
        {
            rrvam = version;
            try
            {
                nqitk = (mxtxi)packet.rijty();
                if (version >= 4)
                {
                    type = (SftpFileType)packet.nvspc();
                }
                if ((nqitk & mxtxi.bzipm) != 0)
                {
                    jvaas = packet.toqmo();
                }
                if (version < 4)
                {
                    if ((nqitk & mxtxi.cagke) != 0)
                    {
                        uid = packet.slwwt();
                        gid = packet.slwwt();
                    }
                }
                else if ((nqitk & mxtxi.cxmga) != 0)
                {
                    owner = packet.vfwfd();
                    group = packet.vfwfd();
                }
                if ((nqitk & mxtxi.Permissions) != 0)
                {
                    permissions = packet.rijty();
                }
                if (version < 4)
                {
                    if ((nqitk & mxtxi.tymaz) != 0)
                    {
                        jeyep = FromUnix(packet.rijty());
                        qvuxg = FromUnix(packet.rijty());
                    }
                }
                else
                {
                    bool subsecond = (nqitk & mxtxi.wzkfe) != 0;
                    if ((nqitk & mxtxi.tymaz) != 0)
                    {
                        jeyep = ReadTime(packet, subsecond);
                    }
                    if ((nqitk & mxtxi.aqjyn) != 0)
                    {
                        gvgub = ReadTime(packet, subsecond);
                    }
                    if ((nqitk & mxtxi.syhfn) != 0)
                    {
                        qvuxg = ReadTime(packet, subsecond);
                    }
                    if ((nqitk & mxtxi.vqnhp) != 0)
                    {
                        packet.ReadBinary();
                    }
                    if (version >= 5 && (nqitk & mxtxi.fsjxa) != 0)
                    {
                        packet.rijty();
                    }
                }
                if ((nqitk & mxtxi.gqwli) != 0)
                {
                    int count = packet.slwwt();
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

        public void cozyn(knhvf packet)
        {
            // Flags that this writer has no data for are not announced.
            mxtxi flags = nqitk & (mxtxi.bzipm | mxtxi.cagke | mxtxi.Permissions | mxtxi.tymaz | mxtxi.aqjyn | mxtxi.syhfn | mxtxi.cxmga);
            if (rrvam < 4)
            {
                flags &= ~(mxtxi.aqjyn | mxtxi.syhfn | mxtxi.cxmga);
            }
            else
            {
                flags &= ~mxtxi.cagke;
            }
            packet.zuacj((uint)flags);
            if (rrvam >= 4)
            {
                packet.kiydc((byte)type);
            }
            if ((flags & mxtxi.bzipm) != 0)
            {
                packet.WriteUInt64(jvaas);
            }
            if ((flags & mxtxi.cagke) != 0)
            {
                packet.gcewk(uid);
                packet.gcewk(gid);
            }
            if ((flags & mxtxi.cxmga) != 0)
            {
                packet.urkny(owner ?? string.Empty);
                packet.urkny(group ?? string.Empty);
            }
            if ((flags & mxtxi.Permissions) != 0)
            {
                packet.zuacj(permissions);
            }
            if (rrvam < 4)
            {
                if ((flags & mxtxi.tymaz) != 0)
                {
                    packet.zuacj((uint)Math.Max(0L, Math.Min(uint.MaxValue, ToUnix(jeyep))));
                    packet.zuacj((uint)Math.Max(0L, Math.Min(uint.MaxValue, ToUnix(qvuxg))));
                }
                return;
            }
            if ((flags & mxtxi.tymaz) != 0)
            {
                packet.WriteUInt64(ToUnix(jeyep));
            }
            if ((flags & mxtxi.aqjyn) != 0)
            {
                packet.WriteUInt64(ToUnix(gvgub));
            }
            if ((flags & mxtxi.syhfn) != 0)
            {
                packet.WriteUInt64(ToUnix(qvuxg));
            }
        }

        /// <summary>
        /// Encoded size estimate, used to limit the size of a NAME reply.
        /// </summary>
        public int waoke
        {
            get { return 48 + (owner != null ? owner.Length : 0) + (group != null ? group.Length : 0); }
        }

        private static DateTime ReadTime(knhvf packet, bool subsecond)
        {
            DateTime time = FromUnix(packet.toqmo());
            if (subsecond)
            {
                time = time.AddTicks(packet.rijty() / 100);
            }
            return time;
        }

        private static DateTime FromUnix(long seconds)
        {
            const long MaxSeconds = 253402300799L;
            const long MinSeconds = -62135596800L;
            return Epoch.AddSeconds(Math.Max(MinSeconds, Math.Min(MaxSeconds, seconds)));
        }

        private static long ToUnix(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
            {
                time = time.ToUniversalTime();
            }
            return (long)Math.Floor((time - Epoch).TotalSeconds);
        }
    }
}
