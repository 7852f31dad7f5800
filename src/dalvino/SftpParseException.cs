/*
 * A malformed SFTP request; the server answers it with a bad-message status.
 */
using System;

namespace dalvino
{
    internal class SftpParseException : Exception
    {
        public SftpParseException(string message)
            : base(message)
        {
        }
    }
}
