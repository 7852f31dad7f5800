/*
 * SFTP attribute flags: size, uid/gid (version 3), permissions, access (version 3: access and
 * modify) time, create time, modify time, ACL, owner/group, subsecond times, attribute bits
 * (version 5) and extended pairs.
 */
using System;

namespace dalvino
{
    [Flags]
    internal enum mxtxi : uint
    {
        bzipm = 1,
        cagke = 2,
        Permissions = 4,
        tymaz = 8,
        aqjyn = 16,
        syhfn = 32,
        vqnhp = 64,
        cxmga = 128,
        wzkfe = 256,
        fsjxa = 512,
        gqwli = 0x80000000,
    }
}
