using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using dalvino;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers.Core
{
    /// <summary>
    /// Module providing SCP support (Secure Copy Protocol).
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("ScpModule has been deprecated. Use ShellModule instead, it still supports SCP as well.", false)]
    internal class ScpModule : ShellModule
    {
        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public ScpModule()
            : base("SCP", "shell", FileServerProtocol.Scp)
        {
        }
    }
}
