/*
 * The pseudo-terminal of a shell session: the terminal type and size from pty-req and
 * window-change, and mbuwi, which puts raw bytes (ServerSession.SendMessage) on the shell's output.
 */
using System.IO;

namespace dalvino
{
	internal class pgqgw
	{
		private readonly ISessionContext shell;
		private string terminal;
		private int columns;
		private int rows;

		public pgqgw(ISessionContext shell)
		{
			this.shell = shell;
		}

		public void mnbev(string terminal, int columns, int rows)
		{
			this.terminal = terminal;
			this.columns = columns;
			this.rows = rows;
		}

		public void mbuwi(byte[] buffer, int offset, int count)
		{
			Stream output = shell.OpenOutput();
			output.Write(buffer, offset, count);
			output.Flush();
		}
	}
}
