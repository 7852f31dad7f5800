/*
 * Per-session context that a module uses to reach the server. It copies the user's name and group,
 * takes the text encoding and log writer from the FileServer, and exposes settings, the user's
 * file system, shell-command dispatch and logging through the IServerContext interface. Each instance gets
 * a process-wide increasing id. When the server is not a FileServer, encoding falls back to UTF-8
 * and no log writer is kept. In that case the file-system, option and shell-command members return
 * their empty results.
 */
using System;
using System.Threading;
using Rebex;
using Rebex.IO;
using Rebex.Net.Protocols.Ssh.Packets;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;

namespace dalvino
{
    internal class ServerContext : IServerContext
    {
        private readonly string userName;

        private readonly string groupName;

        private readonly FileServer fileServer;

        private readonly ServerModule module;

        private readonly ServerModuleHost moduleHost;

        private readonly ServerSession session;

        private readonly FileServerUser user;

        private readonly System.Text.Encoding encoding;

        private readonly int id;

        private readonly ILogWriter logWriter;

        /// <summary>
        /// Shared by all instances and changed only through Interlocked in NextId.
        /// </summary>
        private static int lastId;

        public int Id
        {
            get
            {
                return id;
            }
        }

        public ServerContext(Server server, ServerModule serverModule, ServerModuleHost host, ServerSession serverSession, ServerUser serverUser)
        {
            // The first instance created in the process gets id 1, the next gets 2, and so on,
            // even across threads.
            id = NextId();
            fileServer = server as FileServer;
            module = serverModule;
            moduleHost = host;
            session = serverSession;
            user = FileServerUser.From(serverUser);
            // Name and group are read once here, so assigning new values on serverUser later is
            // not seen through ServerName and RootPath.
            userName = serverUser.Name;
            groupName = serverUser.Group;
            if (fileServer != null)
            {
                encoding = fileServer.GetModuleEncoding(serverModule);
                logWriter = fileServer.LogWriter;
                return;
            }
            // Reached only when server is not a FileServer. logWriter then stays null, which turns
            // every logging method into a no-op.
            encoding = System.Text.Encoding.UTF8;
        }

        public static int NextId()
        {
            return Interlocked.Increment(ref lastId);
        }

        T IServerContext.GetOption<T>(ShellEnvironmentValue option, T defaultValue)
        {
            T result = defaultValue;
            // Only string options are looked up. For any other T, or when the server has no value,
            // defaultValue is returned, so an int option always yields its default.
            if (fileServer != null && typeof(T) == typeof(string))
            {
                string text = fileServer.GetShellEnvironmentValue(option);
                if (text != null)
                {
                    result = (T)((object)text);
                }
            }
            return result;
        }

        IFileStreamProvider IServerContext.GetFileSystem()
        {
            if (fileServer == null)
            {
                // Without a FileServer there is no file system, which SftpModule turns into a null
                // handler.
                return null;
            }
            return user.GetSessionFileSystem(fileServer, session, this);
        }

        string IServerContext.GetGreeting()
        {
            return user.GetInitialVirtualPath();
        }

        string IServerContext.ServerName
        {
            get
            {
                return userName;
            }
        }

        string IServerContext.RootPath
        {
            get
            {
                return groupName;
            }
        }

        object IServerContext.Tag
        {
            get
            {
                return user.GetOriginal();
            }
        }

        int IServerContext.ReadTimeout
        {
            get
            {
                return fileServer.Settings.SftpMaxVersion;
            }
        }

        int IServerContext.WriteTimeout
        {
            get
            {
                return fileServer.Settings.SftpMaxSendQueueLength;
            }
        }

        int IServerContext.IdleTimeout
        {
            get
            {
                return fileServer.Settings.SftpChannelBufferSize;
            }
        }

        bool IServerContext.IsSecure
        {
            get
            {
                return fileServer.Settings.AcceptWindowsPaths;
            }
        }

        int IServerContext.BufferSize
        {
            get
            {
                return fileServer.Settings.SftpReadPermissions;
            }
        }

        int IServerContext.MaxConnections
        {
            get
            {
                return fileServer.Settings.SftpWritePermissions;
            }
        }

        int IServerContext.MaxLineLength
        {
            get
            {
                return fileServer.Settings.SftpDirectoryPermissions;
            }
        }

        LogLevel IServerContext.MinimumLogLevel
        {
            get
            {
                return fileServer.Settings.FileSystemErrorLogLevel;
            }
        }

        bool IServerContext.TryExecute(ISessionContext shell, IReplyWriter console, string command, CommandArguments arguments, out int exitCode, out IPendingOperation action)
        {
            exitCode = 0;
            action = null;
            if (fileServer == null)
            {
                return false;
            }
            ServerUser serverUser = user.GetOriginal();

            var shellCommandEventArgs = new ShellCommandEventArgs(serverUser, command, arguments, session, console, shell.ClientAddress);
            // A false result from the server means no handler took the command, and the caller
            // gets false with exit code 0 and no action.
            if (!fileServer.OnShellCommand(session, shellCommandEventArgs))
            {
                return false;
            }
            exitCode = shellCommandEventArgs.ExitCode;
            // An Action set by the handler is wrapped in SessionStdoutStream together with the possibly changed
            // Arguments and returned as true. Otherwise the result is the event args' m_onWriteCalled.
            if (shellCommandEventArgs.Action != null)
            {
                action = new SessionStdoutStream(serverUser, shell, command, shellCommandEventArgs.Arguments, shellCommandEventArgs.Action);
                return true;
            }
            return shellCommandEventArgs.m_onWriteCalled;
        }

        System.Text.Encoding IServerContext.GetEncoding()
        {
            return encoding;
        }

        void IServerContext.ReportError(IOutgoingChannel source, Exception exception)
        {
            fileServer.OnError(session, module.GetType(), exception);
        }

        bool IServerContext.IsLogEnabled(LogLevel level)
        {
            // A message is written only when its level is not below the writer's Level.
            return logWriter != null && logWriter.Level <= level;
        }

        void IServerContext.Log(LogLevel level, string message)
        {
            if (logWriter != null && logWriter.Level <= level)
            {
                // Each entry carries the module type, session id and module name, so lines from
                // different sessions can be told apart.
                logWriter.Write(level, module.GetType(), session.Id, module.Name, message);
            }
        }

        void IServerContext.Log(LogLevel level, string format, object arg0)
        {
            if (logWriter != null && logWriter.Level <= level)
            {
                // The level check comes before formatting, so the arguments are not formatted when
                // the message would be dropped.
                logWriter.Write(level, module.GetType(), session.Id, module.Name, StringHelper.Format(format, arg0));
            }
        }

        void IServerContext.Log(LogLevel level, string format, object arg0, object arg1)
        {
            if (logWriter != null && logWriter.Level <= level)
            {
                logWriter.Write(level, module.GetType(), session.Id, module.Name, StringHelper.Format(format, arg0, arg1));
            }
        }

        void IServerContext.Log(LogLevel level, string format, object arg0, object arg1, object arg2)
        {
            if (this.logWriter != null && this.logWriter.Level <= level)
            {
                this.logWriter.Write(level, this.module.GetType(), this.session.Id, this.module.Name, StringHelper.Format(format, arg0, arg1, arg2));
            }
        }

        void IServerContext.Log(LogLevel level, string format, params object[] args)
        {
            if (logWriter != null && logWriter.Level <= level)
            {
                logWriter.Write(level, module.GetType(), session.Id, module.Name, StringHelper.Format(format, args));
            }
        }
    }
}
