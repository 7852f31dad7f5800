/*
 * The SSH connection service as the transport drives it: HandleMessageAsync takes every message
 * numbered 80 to 127 in order, with the packet's read position after the message number; GetSubSessions
 * lists the open channels; CloseAsync runs once when the transport ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalvino
{
    internal abstract class SshConnectionServiceBase
    {
        internal abstract Task HandleMessageAsync(byte messageNumber, SshPacketBuffer packet);

        internal virtual Task CloseAsync()
        {
            return Task.CompletedTask;
        }

        internal virtual IEnumerable<ISubSession> GetSubSessions()
        {
            return Enumerable.Empty<ISubSession>();
        }
    }
}
