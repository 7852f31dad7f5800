/*
 * SFTP open flags of versions 3 and 4: read, write, append, create, truncate, exclusive, text.
 */
using System;

namespace dalvino
{
    [Flags]
    internal enum SftpOpenFlags : uint
    {
        Read = 1,
        Write = 2,
        Append = 4,
        Create = 8,
        Truncate = 16,
        Exclusive = 32,
        Text = 64,
    }
}
