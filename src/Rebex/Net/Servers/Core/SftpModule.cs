/*
 * SFTP subsystem module. Its CreateChannelHandler gives a session an SFTP handler only after the user's virtual
 * file system exists and its root directory can be resolved.
 */
using dalvino;
using Rebex.IO;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers.Core
{
    /// <summary>
    /// Module that provides SFTP support (Secure File Transfer Protocol).
    /// </summary>
    /// <remarks>
    /// <note>
    /// SFTP support is provided mostly by the <see cref="SftpModule"/> class. You should not use
    /// any other classes in this namespace to use SFTP. Direct usage of other classes in this namespace
    /// may produce unspecified behavior and the resulting code may not be compatible with future versions.
    /// </note>
    /// </remarks>
    internal class SftpModule : SshSubsystemModule
    {
        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public SftpModule()
            : base("SFTP", "sftp", FileServerProtocol.Sftp)
        {
        }

        internal override IAsyncSubSystem CreateChannelHandler(IServerContext context, out string errorMessage)
        {
            errorMessage = null;
            var fileSystem = context.GetFileSystem();
            // A missing file system yields null, with errorMessage still null.
            if (fileSystem == null)
                return null;

            FilesystemItem rootNode;
            try
            {
                // Resolving "/" up front turns an inaccessible or missing root into an error
                // message when the session starts.
                rootNode = fileSystem.GetItemInfo("/");
            }
            catch (FilesystemException ex)
            {
                // the exception's message is already informative enough
                errorMessage = "Virtual root directory is not accessible: " + ex.Message;
                return null;
            }

            if (rootNode == null)
            {
                errorMessage = "Virtual root directory does not exist.";
                return null;
            }

            // The handler receives the same file system that was checked above.
            return new SftpSubsystem(context, fileSystem);
        }
    }
}
