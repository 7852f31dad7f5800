/*
 * Text constants of the SFTP server: alclk is the server's line separator, announced in the
 * newline extension.
 */
using System;

namespace dalvino
{
    internal static class rcruk
    {
        public static readonly string alclk = Environment.NewLine;
    }
}
