/*
 * Shell subsystem module. Its CreateChannelHandler builds a ShellSubsystem handler using the shell type of the session's
 * user, and reports a file-system failure during that construction as an inaccessible home
 * directory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Rebex.IO;
using dalvino;

namespace Rebex.Net.Servers.Core
{
    /// <summary>
    /// Module implementing subsystems <b>shell</b>, <b>exec</b> and (deprecated) <b>scp</b> specified in SSH standard.
    /// </summary>
    /// <seealso cref="SshSubsystemModule"/>
    /// <seealso cref="SftpModule"/>
    internal class ShellModule : SshSubsystemModule
    {
        private readonly string shellName;

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public ShellModule()
            : base("SSH", "shell", FileServerProtocol.Shell)
        {
            // The parameterless and internal constructors leave shellName null; only the protected
            // one sets it.
            shellName = null;
        }

        internal ShellModule(string name, string subsystemName, FileServerProtocol protocol)
            : base(name, subsystemName, protocol)
        {
        }

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        /// <param name="name">Module name.</param>
        protected ShellModule(string name)
            : base("SSH", ValidateShellName(name), FileServerProtocol.Shell)
        {
            // throws if invalid
            shellName = name;
        }

        /// <summary>
        /// Runs inside the protected constructor's base call, so a bad name throws before the base
        /// constructor stores it as the subsystem name.
        /// </summary>
        private static string ValidateShellName(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            // Names for which StringHelper.IsBlank returns true are refused with ArgumentException.
            if (StringHelper.IsBlank(name))
                throw new ArgumentException("Invalid argument.");

            return name;
        }

        internal override IAsyncSubSystem CreateChannelHandler(IServerContext context, out string errorMessage)
        {
            errorMessage = null;
            // Users that are not a FileServerUser get ShellType.Empty here.
            var shellType = GetShellType(context);
            try
            {
                return new ShellSubsystem(context, shellType, shellName, (IPendingOperation)null);
            }
            catch (FilesystemException ex)
            {
                // the exception's message is already informative enough
                errorMessage = "Virtual home directory is not accessible: " + ex.Message;
                return null;
            }
        }
    }
}
