/*
 * SFTP file types (version 4 and later): regular, directory, special, unknown.
 */
namespace dalvino
{
    internal enum xrmbb : byte
    {
        zgkop = 1,
        tmnbg = 2,
        oodmj = 4,
        zndfg = 5,
    }
}
