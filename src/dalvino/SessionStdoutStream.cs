/*
 * Runs a shell command's action delegate and reports the result as the command's exit code. The
 * action receives the arguments and an SshConsole built over this stream and the user. An
 * exception from the action becomes an error line that names the command, with exit code 127. The
 * final code is then passed to SetExitCode.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace dalvino
{
	internal class SessionStdoutStream : ShellCommandBase
	{
		readonly string name;
		readonly string[] args;
		readonly string escape;
		readonly IFileSystemProvider sessionOptions;
		private string errorMessage;
		private int exitCode;
		private Rebex.Net.Servers.SshConsole console;
		private Func<string[], Rebex.Net.Servers.SshConsole, int> action;

		public SessionStdoutStream(Rebex.Net.Servers.ServerUser user, ISessionContext context, string name, string[] args, Func<string[], Rebex.Net.Servers.SshConsole, int> action)
			: base(context)
		{
			this.name = name;
			this.args = args;
			this.action = action;
			this.escape = context.CurrentDirectory;
			this.sessionOptions = context.FileSystem;
			this.console = new Rebex.Net.Servers.SshConsole(this, user, context.IsAuthenticated, escape);
		}

		protected override void Execute()
		{
			try
			{
				exitCode = action(args, console);
			}
			catch (Exception e)
			{
				// Trailing spaces, newlines and periods are trimmed, so the message ends cleanly
				// after the command name.
				errorMessage = "error in `" + name + "': " + e.Message.TrimEnd(' ', '\n', '.');
				exitCode = 127;
			}

			if (errorMessage != null)
			{
				WriteLine("{0}: {1}", name, errorMessage);
				// A recorded error is never reported with exit code 0.
				if (exitCode == 0)
					exitCode = 127;
			}

			SetExitCode(exitCode);
		}

		public Stream StdinStream { get { return InputStream; } }
		public Stream StdoutStream { get { return OutputStream; } }
		public Stream StderrStream { get { return ErrorStream; } }
	}
}
