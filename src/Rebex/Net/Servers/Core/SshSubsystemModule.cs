/*
 * Base for modules that run over an SSH connection as a named subsystem, each tagged with a
 * FileServerProtocol. A derived module implements CreateChannelHandler to build the per-session handler from an
 * IServerContext context, returning null when it cannot. All such modules report port 22 and get a SshModuleHost
 * host, which CreateHost builds only for a FileServer.
 */
using System;
using System.ComponentModel;
using System.IO;
using dalvino;

namespace Rebex.Net.Servers.Core
{
    internal abstract class SshSubsystemModule : ServerModule
    {
        /// <summary>
        /// Set only in the constructor, through the private setter.
        /// </summary>
        private string subsystemName;

        private FileServerProtocol protocol;

        public string SubsystemName
        {
            get
            {
                return subsystemName;
            }
            private set
            {
                subsystemName = value;
            }
        }

        public FileServerProtocol Protocol
        {
            get
            {
                return protocol;
            }
            private set
            {
                protocol = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        /// <param name="name">The name of the module. It has to be unique within the scope of the given <see cref="Server"/> instance.</param>
        /// <param name="subsystemName">The SSH subsystem to associate this module with. It has to be unique.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/>, or <paramref name="subsystemName"/> is <c>null</c>.</exception>
        public SshSubsystemModule(string name, string subsystemName)
            : this(name, subsystemName, FileServerProtocol.Custom)
        {
        }

        /// <summary>
        /// The public constructor passes FileServerProtocol.Custom here, while the built-in modules
        /// pass their own protocol value.
        /// </summary>
        internal SshSubsystemModule(string name, string subsystemName, FileServerProtocol protocol)
            : base(name)
        {
            SubsystemName = subsystemName;
            Protocol = protocol;
        }
        
        /// <summary>
        /// In the modules shown, null means no handler was built, with errorMessage either set to a
        /// reason or left null.
        /// </summary>
        internal abstract IAsyncSubSystem CreateChannelHandler(IServerContext context, out string errorMessage);

        /// <summary>
        /// Gets the default port - 22.
        /// </summary>
        /// <returns>22</returns>
        public override int GetDefaultPort()
        {
            return 22;
        }

        internal static ShellType GetShellType(IServerContext context)
        {
            // A context whose Tag is not a FileServerUser, including a null one, yields
            // ShellType.Empty instead of failing.
            var fileServerUser = context.Tag as FileServerUser;
            if (fileServerUser == null)
                return ShellType.Empty;

            return fileServerUser.EffectiveShellType;
        }

        protected internal override ServerModuleHost CreateHost(Server server)
        {
            // Any other Server type is refused with NotSupportedException.
            if (server is FileServer fileServer)
                return new SshModuleHost(fileServer);

            throw new NotSupportedException("SshModuleHost is only suitable for FileServer object.");
        }

        /// <summary>
        /// This member is no longer supported. Do not use.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="user"></param>
        /// <param name="argument"></param>
        /// <param name="clientSoftwareIdentifier"></param>
        /// <returns>Nothing.</returns>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("This method is no longer supported.", true)]
        public Stream GetSubsystem(FileServer server, FileServerUser user, string argument = null, string clientSoftwareIdentifier = null)
        {
            // Marked Obsolete with the error flag set, so any call fails to compile; if reached at
            // runtime it only throws.
            throw new NotSupportedException();
        }
    }
}
