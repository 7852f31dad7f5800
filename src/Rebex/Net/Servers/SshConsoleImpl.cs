/*
 * Console over a shell session's streams, behind SshConsole. Text is encoded with the session's
 * encoding. With a pseudo-terminal the client does not echo, so ReadLine echoes what it takes,
 * handles backspace and ends a line at CR; line ends written then go out as CR LF. Without one,
 * input lines end at LF and nothing is echoed.
 */
using System;
using System.IO;
using System.Text;
using dalvino;

namespace Rebex.Net.Servers
{
	internal class SshConsoleImpl
	{
		private readonly ISessionContext shell;
		private readonly Decoder decoder;
		private readonly byte[] inByte = new byte[1];
		private readonly char[] inChars = new char[2];
		private int inCount;
		private int inIndex;
		private bool afterCr;

		protected SshConsoleImpl(ISessionContext shell)
		{
			this.shell = shell;
			this.decoder = shell.Encoding.GetDecoder();
		}

		public Stream Input { get { return shell.OpenInput(); } }
		public Stream Output { get { return shell.OpenOutput(); } }
		public Stream Error { get { return shell.OpenError(); } }

		// True when the client asked for a pseudo-terminal.
		private bool Terminal { get { return shell.IsAuthenticated; } }

		private string NewLine { get { return Terminal ? "\r\n" : "\n"; } }

		private static string Format(string format, object[] args)
		{
			return (args == null || args.Length == 0) ? format : string.Format(format, args);
		}

		internal void WriteText(Stream stream, string text)
		{
			if (string.IsNullOrEmpty(text))
				return;
			if (Terminal)
				text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
			byte[] data = shell.Encoding.GetBytes(text);
			stream.Write(data, 0, data.Length);
			stream.Flush();
		}

		public void Clear()
		{
			// ANSI: erase the screen and home the cursor.
			WriteText(Output, "\x1b[2J\x1b[H");
		}

		public void Write(string format, params object[] args)
		{
			WriteText(Output, Format(format, args));
		}

		public void WriteLine(string format, params object[] args)
		{
			WriteText(Output, Format(format, args) + NewLine);
		}

		public void Write(object value)
		{
			WriteText(Output, Convert.ToString(value));
		}

		public void WriteLine(object value)
		{
			WriteText(Output, Convert.ToString(value) + NewLine);
		}

		public void WriteLine()
		{
			WriteText(Output, NewLine);
		}

		internal void WriteErrorLine(string text)
		{
			WriteText(Error, text + NewLine);
		}

		/// <summary>
		/// Next decoded character, or null at the end of input.
		/// </summary>
		public char? ReadChar()
		{
			while (inIndex >= inCount)
			{
				int n = Input.Read(inByte, 0, 1);
				if (n <= 0)
					return null;
				inIndex = 0;
				inCount = decoder.GetChars(inByte, 0, 1, inChars, 0);
			}
			return inChars[inIndex++];
		}

		/// <summary>
		/// Reads one line; null at the end of input (or Ctrl+D on an empty terminal line). In
		/// password mode nothing is echoed.
		/// </summary>
		public string ReadLine(bool passwordMode)
		{
			StringBuilder line = new StringBuilder();
			bool terminal = Terminal;
			while (true)
			{
				char? read = ReadChar();
				if (read == null)
					return line.Length > 0 ? line.ToString() : null;
				char c = read.Value;
				bool wasCr = afterCr;
				afterCr = c == '\r';

				if (!terminal)
				{
					if (c == '\n')
						return line.ToString();
					if (c != '\r')
						line.Append(c);
					continue;
				}

				if (c == '\n' && wasCr)
					continue;
				if (c == '\r' || c == '\n')
				{
					WriteText(Output, "\r\n");
					return line.ToString();
				}
				if (c == '\x7f' || c == '\b')
				{
					if (line.Length > 0)
					{
						line.Length--;
						if (!passwordMode)
							WriteText(Output, "\b \b");
					}
					continue;
				}
				if (c == '\x03')
				{
					// Ctrl+C drops the line.
					WriteText(Output, "^C\r\n");
					return string.Empty;
				}
				if (c == '\x04')
				{
					if (line.Length == 0)
						return null;
					continue;
				}
				if (c == '\x1b')
				{
					SkipEscapeSequence();
					continue;
				}
				if (c < ' ')
					continue;

				line.Append(c);
				if (!passwordMode)
					WriteText(Output, c.ToString());
			}
		}

		// Drops a terminal escape sequence such as an arrow key (ESC [ A or ESC O A).
		private void SkipEscapeSequence()
		{
			char? c = ReadChar();
			if (c != '[' && c != 'O')
				return;
			do
			{
				c = ReadChar();
			}
			while (c != null && (c < '@' || c > '~'));
		}
	}
}
