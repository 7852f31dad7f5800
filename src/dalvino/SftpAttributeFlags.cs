/*
 * SFTP attribute flags: size, uid/gid (version 3), permissions, access (version 3: access and
 * modify) time, create time, modify time, ACL, owner/group, subsecond times, attribute bits
 * (version 5) and extended pairs.
 */
using System;

namespace dalvino
{
    [Flags]
    internal enum SftpAttributeFlags : uint
    {
        Size = 1,
        UidGid = 2,
        Permissions = 4,
        AccessTime = 8,
        CreateTime = 16,
        ModifyTime = 32,
        Acl = 64,
        OwnerGroup = 128,
        SubsecondTimes = 256,
        AttributeBits = 512,
        Extended = 0x80000000,
    }
}
