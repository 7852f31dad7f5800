/*
 * Gives secure-shell handlers a console for one session: it writes formatted text, reads
 * characters or lines, and exposes the raw streams. Every call is forwarded to SshConsoleImpl. The
 * read and write methods turn an ObjectDisposedException from a closed channel into an
 * IOException, so callers handle a single error type. The user, the pseudo-terminal flag and the
 * current path are fixed when the console is created.
 */
using System;
using System.IO;
namespace Rebex.Net.Servers
{
    public class SshConsole
    {
        private readonly SshConsoleImpl impl;

        private readonly ServerUser user;

        private readonly bool hasPseudoTerminal;

        /// <summary>
        /// A snapshot taken at construction; it is not updated if the session's directory changes.
        /// </summary>
        private readonly string currentPath;

        public ServerUser User => this.user;

        public bool HasPseudoTerminal => this.hasPseudoTerminal;

        public string CurrentPath => this.currentPath;

        internal SshConsole(SshConsoleImpl impl, ServerUser user, bool hasPseudoTerminal, string currentPath)
        {
            this.impl = impl;
            this.user = user;
            this.hasPseudoTerminal = hasPseudoTerminal;
            this.currentPath = currentPath;
        }

        public void Clear()
        {
            try
            {
                this.impl.Clear();
            }
            catch (ObjectDisposedException)
            {
                throw SshConsole.ChannelClosedException();
            }
        }

        public void Write(string format, params object[] args)
        {
            try
            {
                this.impl.Write(format, args);
            }
            catch (ObjectDisposedException)
            {
                throw SshConsole.ChannelClosedException();
            }
        }

        public void WriteLine(string format, params object[] args)
        {
            try
            {
                this.impl.WriteLine(format, args);
            }
            catch (ObjectDisposedException)
            {
                throw SshConsole.ChannelClosedException();
            }
        }

        public void Write(object value)
        {
            try
            {
                this.impl.Write(value);
            }
            catch (ObjectDisposedException)
            {
                throw SshConsole.ChannelClosedException();
            }
        }

        public void WriteLine(object value)
        {
            try
            {
                this.impl.WriteLine(value);
            }
            catch (ObjectDisposedException)
            {
                throw SshConsole.ChannelClosedException();
            }
        }

        public void WriteLine()
        {
            try
            {
                this.impl.WriteLine();
            }
            catch (ObjectDisposedException)
            {
                throw SshConsole.ChannelClosedException();
            }
        }

        public char? ReadChar()
        {
            try
            {
                return this.impl.ReadChar();
            }
            catch (ObjectDisposedException)
            {
                throw SshConsole.ChannelClosedException();
            }
        }

        public string ReadLine() => this.ReadLine(false);

        /// <summary>
        /// Password mode is passed through to the implementation unchanged; the parameterless
        /// overload always uses false.
        /// </summary>
        public string ReadLine(bool passwordMode)
        {
            try
            {
                return this.impl.ReadLine(passwordMode);
            }
            catch (ObjectDisposedException)
            {
                throw SshConsole.ChannelClosedException();
            }
        }

        /// <summary>
        /// A new IOException is created on each call so that every throw site gets its own stack
        /// trace.
        /// </summary>
        internal static IOException ChannelClosedException()
        {
            return new IOException("Channel has been shut down.");
        }

        /// <summary>
        /// The stream getters do no exception translation, so a closed channel surfaces from the
        /// returned stream itself.
        /// </summary>
        public Stream GetInputStream() => this.impl.Input;

        public Stream GetOutputStream() => this.impl.Output;

        public Stream GetErrorStream() => this.impl.Error;
    }
}
