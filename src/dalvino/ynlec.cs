/*
 * A malformed SFTP request; the server answers it with a bad-message status.
 */
using System;

namespace dalvino
{
    internal class ynlec : Exception
    {
        public ynlec(string message)
            : base(message)
        {
        }
    }
}
