/*
 * SFTP status codes; the order matters (codes above OpUnsupported are unknown before version 4).
 */
namespace dalvino
{
    internal enum SftpStatusCode : uint
    {
        Eof = 1,
        NoSuchFile = 2,
        PermissionDenied = 3,
        Failure = 4,
        BadMessage = 5,
        OpUnsupported = 8,
        InvalidHandle = 9,
        NoSuchPath = 10,
        FileAlreadyExists = 11,
        NoSpaceOnFilesystem = 14,
    }
}
