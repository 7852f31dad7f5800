/*
 * The pseudo-terminal of a shell session: the terminal type and size from pty-req and
 * window-change, and Write, which puts raw bytes (ServerSession.SendMessage) on the shell's output.
 */
using System.IO;

namespace dalvino
{
	internal class PseudoTerminal
	{
		private readonly ISessionContext shell;
		private string terminal;
		private int columns;
		private int rows;

		public PseudoTerminal(ISessionContext shell)
		{
			this.shell = shell;
		}

		public void SetTerminal(string terminal, int columns, int rows)
		{
			this.terminal = terminal;
			this.columns = columns;
			this.rows = rows;
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			Stream output = shell.OpenOutput();
			output.Write(buffer, offset, count);
			output.Flush();
		}
	}
}
