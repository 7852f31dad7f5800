/*
 * Carries one shell or subsystem command request to the host. The handler can answer in two ways.
 * It can write output at once through the Write methods, which go to the session's IReplyWriter stream.
 * Or it can set Action, a delegate with the same signature that SessionStdoutStream runs with an
 * SshConsole, whose return value becomes the exit code. ExitCode starts at 0. m_onWriteCalled
 * records whether any direct write was attempted.
 */
using System;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Provides data for the ShellCommand and the SubsystemCommand events.
	/// </summary>
	public class ShellCommandEventArgs : EventArgs
	{
		private ServerUser m_user;
		private string m_command;
		/// <summary>
		/// Never null: an empty array when no arguments were supplied.
		/// </summary>
		private string[] m_parsedArgs;
		private dalvino.CommandArguments m_args;
		/// <summary>
		/// Stays null unless the handler assigns an action.
		/// </summary>
		private Func<string[], SshConsole, int> m_actionDelegate;
		private ServerSession session;
		private dalvino.IReplyWriter m_stream;
		private string m_subsystemName;
		private int m_exitCode;
		private bool m_writeCalled;

		/// <summary>
		/// Gets the subsystem name. If the command is SUBSYSTEM, this will return the subsystem name for the request. Otherwise, it will return null.
		/// </summary>
		public string SubsystemName
		{
			get { return m_subsystemName; }
			private set { m_subsystemName = value; }
		}

		/// <summary>
		/// Gets the session within which the event occured.
		/// </summary>
		public ServerSession Session
		{
			get { return session; }
		}

		/// <summary>
		/// Gets the user who issued the command.
		/// </summary>
		public ServerUser User
		{
			get { return m_user; }
		}

		/// <summary>
		/// Gets the command that the user issued when entering the command.
		/// </summary>
		public string Command
		{
			get { return m_command; }
		}

		/// <summary>
		/// Gets an array of arguments supplied with the command.
		/// </summary>
		public string[] Arguments
		{
			get { return m_parsedArgs; }
		}

		/// <summary>
		/// Gets a string of raw arguments for the command, without any parsing performed.
		/// </summary>
		public string RawArguments
		{
			get { return m_args != null ? m_args.RawText : string.Empty; }
		}

		/// <summary>
		/// Sets the action to be performed as a reply of this command.
		/// The command shall return the number that will be used as the exit code.
		/// </summary>
		public Func<string[], SshConsole, int> Action
		{
			get { return m_actionDelegate; }
			set { m_actionDelegate = value; }
		}

		/// <summary>
		/// Gets and sets exit code of the command. This is used to inform the client whether the command completed successfully,
		/// or if an error occurred.
		/// </summary>
		public int ExitCode
		{
			get { return m_exitCode; }
			set { m_exitCode = value; }
		}

		// internal methods

		internal bool m_onWriteCalled
		{
			// Each Write method sets this before writing, so it stays true even when the write
			// throws.
			get { return m_writeCalled; }
			private set { m_writeCalled = value; }
		}

		/// <summary>
		/// Writes the string representation of the specified object to the stream used for standard output.
		/// </summary>
		public void Write(object value)
		{
			m_onWriteCalled = true;

			try
			{
				m_stream.WriteValue(value);
			}
			catch (ObjectDisposedException)
			{
				throw SshConsole.ChannelClosedException();
			}
		}

		/// <summary>
		/// Writes the specified object to the stream used for standard output, followed by a line terminator.
		/// </summary>
		public void WriteLine(object value)
		{
			m_onWriteCalled = true;
			try
			{
				m_stream.WriteFinal(value);
			}
			catch (ObjectDisposedException)
			{
				throw SshConsole.ChannelClosedException();
			}
		}

		/// <summary>
		/// Writes the text representation of the specified object or objects to the stream used for standard output.
		/// </summary>
		public void Write(string format, params object[] args)
		{
			m_onWriteCalled = true;
			try
			{
				m_stream.WriteLines(format, args);
			}
			catch (ObjectDisposedException)
			{
				throw SshConsole.ChannelClosedException();
			}
		}

		/// <summary>
		/// Writes the text representation of the specified object or objects to the stream used for standard output, followed by a line terminator.
		/// </summary>
		public void WriteLine(string format, params object[] args)
		{
			m_onWriteCalled = true;
			try
			{
				m_stream.WriteLine(format, args);
			}
			catch (ObjectDisposedException)
			{
				throw SshConsole.ChannelClosedException();
			}
		}

		/// <summary>
		/// Writes the line terminator to the stream used for standard output.
		/// </summary>
		public void WriteLine()
		{
			m_onWriteCalled = true;
			try
			{
				m_stream.Flush();
			}
			catch (ObjectDisposedException)
			{
				throw SshConsole.ChannelClosedException();
			}
		}

		internal ShellCommandEventArgs(ServerUser user, string command, dalvino.CommandArguments commandArguments, ServerSession session, dalvino.IReplyWriter stream, string subName)
		{
			m_user = user;
			m_command = command;
			m_args = commandArguments;
			// A null argument object gives an empty Arguments array; otherwise Words is converted
			// with ToArray.
			if (commandArguments == null)
				m_parsedArgs = new string[0];
			else
				m_parsedArgs = commandArguments.Words.ToArray();
			this.session = session;
			this.m_stream = stream;
			// Stored as given; the documentation says it is null for commands that are not
			// SUBSYSTEM.
			SubsystemName = subName;
		}
	}
}
