/*
 * SFTP open flags of versions 3 and 4: read, write, append, create, truncate, exclusive, text.
 */
using System;

namespace dalvino
{
    [Flags]
    internal enum aopdy : uint
    {
        ekome = 1,
        nzsqr = 2,
        dwlbp = 4,
        nkezt = 8,
        lrqgj = 16,
        ceqar = 32,
        iggxy = 64,
    }
}
