/*
 * SFTP file types (version 4 and later): regular, directory, special, unknown.
 */
namespace dalvino
{
    internal enum SftpFileType : byte
    {
        Regular = 1,
        Directory = 2,
        Special = 4,
        Unknown = 5,
    }
}
