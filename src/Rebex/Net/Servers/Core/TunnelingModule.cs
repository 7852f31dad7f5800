/*
 * Tunneling module whose CreateChannelHandler always returns null with no error message, so it never builds a
 * subsystem handler.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using dalvino;

namespace Rebex.Net.Servers.Core
{
    /// <summary>
    /// Module providing SSH tunnel (port forward) support.
    /// </summary>
    internal class TunnelingModule : SshSubsystemModule
    {
        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public TunnelingModule()
            : base("Tunneling", "tunneling", FileServerProtocol.Tunneling)
        {
        }
        
        internal override IAsyncSubSystem CreateChannelHandler(IServerContext context, out string errorMessage)
        {
            errorMessage = null;
            return null; // not supported
        }
    }
}
