/*
 * Text constants of the SFTP server: NewLine is the server's line separator, announced in the
 * newline extension.
 */
using System;

namespace dalvino
{
    internal static class SftpConstants
    {
        public static readonly string NewLine = Environment.NewLine;
    }
}
