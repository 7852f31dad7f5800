/*
 * The shell interpreter ShellSubsystem runs for a session channel. With no command it is an interactive
 * shell: it shows the welcome message, then prompts, reads lines and runs them until exit or the
 * end of input. With a command (exec) it runs that one line. A line runs `exit`, else what a
 * ShellCommand handler answers (its output, or its Action on a console), else a built-in command
 * the shell type permits (ISessionContext.IsEnabled): `scp -t` / `scp -f`, the classic SCP protocol over the
 * user's file system. Anything else gets an error line and exit code 127. The exit code of the
 * last command is the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Rebex.IO;
using Rebex.IO.FileSystem;
using Rebex.Net.Servers;

namespace dalvino
{
	/// <summary>
	/// Runs one exec command or an interactive prompt-read-run loop on the command thread from
	/// ShellCommandBase, then passes the final exit code to SetExitCode. Each line goes through
	/// RunLine, which tries exit first, then the server context's handlers, then the built-in scp.
	/// RunScp parses the scp flags and hands the transfer to the nested Scp class. Scp speaks the
	/// RCP record protocol directly over the channel's Input and Output streams against the
	/// session's file system. lastExitCode is shared by the loop and RunLine, so blank lines and a
	/// bare exit keep the previous code.
	/// </summary>
	internal class ShellInterpreter : ShellCommandBase
	{
		private const int CommandNotFound = 127;

		private readonly IServerContext context;
		private readonly string command;
		/// <summary>
		/// Exit code of the most recent line. It starts at 0 and is returned again for a line with
		/// nothing to run and for exit without a number.
		/// </summary>
		private int lastExitCode;

		public ShellInterpreter(ISessionContext shell, IServerContext context, string command)
			: base(shell)
		{
			this.context = context;
			this.command = command;
		}

		protected override void Execute()
		{
			bool exit;
			if (command != null)
			{
				string logon = context.GetOption<string>(ShellEnvironmentValue.LogonMessage, null);
				// The logon message is left out when the command starts with "scp ", so no text is
				// written ahead of the scp protocol bytes.
				if (!string.IsNullOrEmpty(logon) && !command.StartsWith("scp ", StringComparison.Ordinal))
					WriteLine(logon);
				SetExitCode(RunLine(command, out exit));
				return;
			}

			string welcome = context.GetOption<string>(ShellEnvironmentValue.WelcomeMessage, null);
			if (!string.IsNullOrEmpty(welcome))
				WriteLine(welcome);

			// The loop ends on Cancel, at end of input when ReadLine returns null, or when RunLine
			// sets exit. Cancel is only seen between lines, not while ReadLine is waiting.
			while (!CancelRequested)
			{
				Write(GetPrompt());
				string line = ReadLine(false);
				if (line == null)
					break;
				lastExitCode = RunLine(line, out exit);
				if (exit)
					break;
			}
			SetExitCode(lastExitCode);
		}

		private string GetPrompt()
		{
			// A configured Prompt option wins. Otherwise the prompt is built from the session:
			// user "u", HOSTNAME "h" and directory "/d" give "u@h:/d$ ". A missing HOSTNAME leaves
			// host null, which concatenates as empty.
			string prompt = context.GetOption<string>(ShellEnvironmentValue.Prompt, null);
			if (prompt != null)
				return prompt;
			string host;
			shell.Variables.TryGetValue("HOSTNAME", out host);
			return shell.UserName + "@" + host + ":" + shell.CurrentDirectory + "$ ";
		}

		private int RunLine(string line, out bool exit)
		{
			exit = false;
			CommandArguments arguments;
			string name = CommandArguments.Parse(line, out arguments);
			// A null name means the line has nothing to run, and the previous exit code is kept.
			if (name == null)
				return lastExitCode;

			// exit is honoured only if the shell permits the whole line. A first word that parses
			// as an integer becomes the code, so "exit 3" gives 3, while "exit x" keeps the last
			// code.
			if (name == "exit" && shell.IsEnabled(line))
			{
				exit = true;
				int code;
				if (arguments.Words.Count > 0 && int.TryParse(arguments.Words[0], out code))
					return code;
				return lastExitCode;
			}

			int exitCode;
			IPendingOperation action;
			// Handlers are tried before the built-ins. A handler may return a pending operation
			// instead of a code, and then the code comes from shell.Wait on that operation.
			if (context.TryExecute(shell, this, name, arguments, out exitCode, out action))
			{
				if (action != null)
					exitCode = shell.Wait(action);
				return exitCode;
			}

			// scp is tried only after the handlers, so a handler answering to the name scp takes
			// its place.
			if (name == "scp" && shell.IsEnabled(line))
				return RunScp(arguments.Words);

			WriteErrorLine(name + ": command not found");
			return CommandNotFound;
		}

		private int RunScp(List<string> args)
		{
			bool sink = false, source = false, recursive = false, preserve = false, targetIsDirectory = false;
			List<string> paths = new List<string>();
			bool options = true;
			foreach (string arg in args)
			{
				if (options && arg == "--")
				{
					options = false;
					continue;
				}
				// Flags may be grouped, as in -rt. "--" ends option parsing, and a lone "-" counts
				// as a path; -v and -q are accepted and have no effect.
				if (options && arg.Length > 1 && arg[0] == '-')
				{
					foreach (char c in arg.Substring(1))
					{
						switch (c)
						{
							case 't': sink = true; break;
							case 'f': source = true; break;
							case 'r': recursive = true; break;
							case 'p': preserve = true; break;
							case 'd': targetIsDirectory = true; break;
							case 'v': case 'q': break;
							default:
								WriteErrorLine("scp: unknown option -" + c);
								return 1;
						}
					}
					continue;
				}
				paths.Add(arg);
			}

			// Exactly one of -t and -f is required, along with at least one path, and a sink takes
			// a single target; "scp -t a b" and "scp -tf x" both get the usage line.
			if (sink == source || paths.Count == 0 || (sink && paths.Count > 1))
			{
				WriteErrorLine("usage: scp -t|-f [-r] [-p] [-d] path");
				return 1;
			}

			Scp scp = new Scp(this, recursive, preserve);
			try
			{
				return sink ? scp.Sink(paths[0], targetIsDirectory) : scp.Source(paths);
			}
			catch (IOException)
			{
				// Protocol error, fatal error from the peer or the channel went away.
				return 1;
			}
		}

		/// <summary>
		/// One scp run over the channel's raw streams (RCP protocol: C/D/E/T records, each answered
		/// by a 0 byte, or 1/2 followed by a message line for a warning/fatal error).
		/// </summary>
		private sealed class Scp
		{
			private readonly ShellInterpreter owner;
			private readonly IFileSystemProvider fs;
			private readonly Stream input;
			private readonly Stream output;
			private readonly Encoding encoding;
			private readonly bool recursive;
			private readonly bool preserve;
			/// <summary>
			/// One 32 KiB buffer is shared by receiving and sending file data and bounds each
			/// chunk.
			/// </summary>
			private readonly byte[] buffer = new byte[32768];
			/// <summary>
			/// Counts warnings sent and received. The run carries on after a warning, but any
			/// nonzero count makes Sink and Source return 1.
			/// </summary>
			private int errors;

			public Scp(ShellInterpreter owner, bool recursive, bool preserve)
			{
				this.owner = owner;
				this.fs = owner.shell.FileSystem;
				this.input = owner.Input;
				this.output = owner.Output;
				this.encoding = owner.shell.Encoding;
				this.recursive = recursive;
				this.preserve = preserve;
			}

			private string Resolve(string path)
			{
				string cwd = owner.shell.CurrentDirectory;
				// Relative paths are joined to the session's current directory, and empty or "."
				// means that directory: cwd "/home/" with "a.txt" gives "/home/a.txt".
				if (path.Length == 0 || path == ".")
					return cwd;
				if (path[0] == '/')
					return path;
				return cwd.TrimEnd('/') + "/" + path;
			}

			private static string Combine(string directory, string name)
			{
				return directory.TrimEnd('/') + "/" + name;
			}

			private static string GetName(string path)
			{
				// Trailing slashes are dropped before the last segment is taken, so "/x/dir/"
				// gives "dir" and "file" stays "file".
				string trimmed = path.TrimEnd('/');
				int slash = trimmed.LastIndexOf('/');
				return slash < 0 ? trimmed : trimmed.Substring(slash + 1);
			}

			private FilesystemItem GetInfo(string path)
			{
				try
				{
					return fs.GetItemInfo(path);
				}
				catch (FilesystemException)
				{
					return null;
				}
			}

			private static bool IsDirectory(FilesystemItem item)
			{
				return item != null && item.Type == ItemType.Directory;
			}

			private void Send(string text)
			{
				byte[] data = encoding.GetBytes(text);
				output.Write(data, 0, data.Length);
				output.Flush();
			}

			private void Ack()
			{
				output.WriteByte(0);
				output.Flush();
			}

			private void SendError(string message)
			{
				// A leading 1 byte marks a warning record, so the peer can go on with the next
				// item.
				errors++;
				Send("\x01scp: " + message + "\n");
			}

			private string ReadRecord()
			{
				// Collects bytes up to a newline and decodes them with the session encoding. End
				// of input before any byte gives null; end of input in the middle of a line
				// throws.
				MemoryStream line = new MemoryStream();
				while (true)
				{
					int b = input.ReadByte();
					if (b < 0)
					{
						if (line.Length == 0)
							return null;
						throw new IOException("Unexpected end of input.");
					}
					if (b == '\n')
						return encoding.GetString(line.GetBuffer(), 0, (int)line.Length);
					line.WriteByte((byte)b);
				}
			}

			/// <summary>
			/// Reads the peer's answer: true for 0, false for a warning (1); a fatal error (2) or
			/// the end of input throws.
			/// </summary>
			private bool ReadResponse()
			{
				int b = input.ReadByte();
				if (b == 0)
					return true;
				if (b == 1 || b == 2)
				{
					string message = ReadRecord();
					owner.WriteErrorLine(message ?? string.Empty);
					errors++;
					if (b == 1)
						return false;
				}
				throw new IOException("scp: protocol error");
			}

			private static long ToUnixTime(DateTime time)
			{
				// Converting to UTC first makes local and UTC times give the same seconds since
				// the epoch.
				return new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeSeconds();
			}

			private static DateTime FromUnixTime(string seconds)
			{
				return DateTimeOffset.FromUnixTimeSeconds(long.Parse(seconds)).UtcDateTime;
			}

			private void SetTimes(string path, DateTime? modified, DateTime? accessed)
			{
				// Times are applied only with -p and only when a T record supplied a modified
				// time; accessed may still be null.
				if (preserve && modified.HasValue)
					fs.SetItemInfo(path, new FilesystemItem(null, null, null, null, null, modified, accessed));
			}

			// scp -t: receives files into target.
			public int Sink(string targetPath, bool targetMustBeDirectory)
			{
				string target = Resolve(targetPath);
				// This flag decides whether incoming names are joined to target or the one file is
				// written to target itself.
				bool isDirectory = IsDirectory(GetInfo(target));
				if (targetMustBeDirectory && !isDirectory)
				{
					SendError(targetPath + ": Not a directory");
					return 1;
				}
				// The first 0 byte tells the sending peer to start sending records.
				Ack();

				// Each D pushes the enclosing target, its directory flag and the times from the T
				// record that came before the D. The matching E pops them, restores target and
				// applies those times to the directory just finished.
				Stack<Tuple<string, bool, DateTime?, DateTime?>> directories = new Stack<Tuple<string, bool, DateTime?, DateTime?>>();
				DateTime? modified = null, accessed = null;
				string line;
				while ((line = ReadRecord()) != null)
				{
					if (line.Length == 0)
						throw new IOException("scp: protocol error");
					char type = line[0];
					// Warning and error records from the peer go to the error stream. Only a 2
					// ends the run.
					if (type == '\x01' || type == '\x02')
					{
						owner.WriteErrorLine(line.Substring(1));
						errors++;
						if (type == '\x02')
							return 1;
						continue;
					}
					if (type == 'T')
					{
						// A T record has the form "T<mtime> 0 <atime> 0", as SendTimes writes it,
						// so fields 0 and 2 hold the seconds.
						string[] t = line.Substring(1).Split(' ');
						modified = FromUnixTime(t[0]);
						accessed = FromUnixTime(t[2]);
						Ack();
						continue;
					}
					if (type == 'E')
					{
						if (directories.Count == 0)
						{
							// An E at the top level ends the run.
							Ack();
							break;
						}
						Tuple<string, bool, DateTime?, DateTime?> parent = directories.Pop();
						// If setting a directory's times fails, a warning takes the place of the
						// ack, but the directory is still left and target restored.
						try
						{
							SetTimes(target, parent.Item3, parent.Item4);
						}
						catch (Exception ex)
						{
							SendError(ex.Message);
							target = parent.Item1;
							isDirectory = parent.Item2;
							continue;
						}
						target = parent.Item1;
						isDirectory = parent.Item2;
						Ack();
						continue;
					}
					if (type != 'C' && type != 'D')
					{
						SendError("expected control record");
						return 1;
					}

					// Cmmmm <length> <name>
					string[] parts = line.Substring(1).Split(new[] { ' ' }, 3);
					long length;
					// Splitting into at most three parts keeps a name with spaces whole: "C0644 12
					// my file" gives the mode, 12 and "my file". The mode field is not used.
					if (parts.Length != 3 || !long.TryParse(parts[1], out length) || length < 0)
					{
						SendError("protocol error: bad record");
						return 1;
					}
					string name = parts[2];
					// Names holding a slash, or equal to "." or "..", are refused, so each record
					// names one entry directly inside the current target.
					if (name.Length == 0 || name.IndexOf('/') >= 0 || name == "." || name == "..")
					{
						SendError("error: unexpected filename: " + name);
						return 1;
					}
					// When target is not a directory, a file is written to target itself, whatever
					// name the record carries.
					string path = isDirectory ? Combine(target, name) : target;

					if (type == 'D')
					{
						if (!recursive)
						{
							SendError("received directory without -r");
							return 1;
						}
						try
						{
							FilesystemItem existing = GetInfo(path);
							// An existing directory is reused, while an existing non-directory
							// with that name is an error.
							if (existing == null)
								fs.CreateDirectory(path);
							else if (!IsDirectory(existing))
								throw new IOException(name + ": Not a directory");
						}
						catch (Exception ex)
						{
							SendError(ex.Message);
							return 1;
						}
						directories.Push(Tuple.Create(target, isDirectory, modified, accessed));
						target = path;
						isDirectory = true;
						// Times are cleared after each C or D record, so a T record applies only
						// to the item that follows it.
						modified = accessed = null;
						Ack();
						continue;
					}

					ReceiveFile(path, length, modified, accessed);
					modified = accessed = null;
				}
				return errors > 0 ? 1 : 0;
			}

			private void ReceiveFile(string path, long length, DateTime? modified, DateTime? accessed)
			{
				string error = null;
				IFileServerFile file = null;
				try
				{
					file = fs.OpenFile(path, OpenModeKind.Create, NodeContentAccess.Write);
				}
				catch (Exception ex)
				{
					error = ex.Message;
				}
				// The C record is acked even when the open failed. The failure is reported only
				// after the data, in place of the final ack.
				Ack();

				// The data always comes; after a failure it is read and dropped.
				long remaining = length;
				while (remaining > 0)
				{
					// Reads at most the remaining length so the next record's bytes stay unread;
					// 40000 bytes arrive as 32768, then 7232.
					int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
					if (n <= 0)
					{
						if (file != null)
							file.Close(false);
						throw new IOException("Unexpected end of input.");
					}
					remaining -= n;
					if (file != null && error == null)
					{
						try
						{
							file.Write(buffer, 0, n);
						}
						catch (Exception ex)
						{
							error = ex.Message;
						}
					}
				}

				if (file != null)
				{
					try
					{
						file.Close(error == null);
						if (error == null)
							SetTimes(path, modified, accessed);
					}
					catch (Exception ex)
					{
						// The first error is kept: a failure while closing or setting times is
						// recorded only if no write error came before it.
						error = error ?? ex.Message;
					}
				}

				// The peer's status byte after the data is read before this side answers, then the
				// answer is a warning or a 0.
				ReadResponse();
				if (error != null)
					SendError(error);
				else
					Ack();
			}

			// scp -f: sends the given files (and with -r, directories).
			public int Source(List<string> paths)
			{
				// Waits for the sink's first 0 before sending anything; a warning there ends the
				// run with 1.
				if (!ReadResponse())
					return 1;
				foreach (string path in paths)
					SendItem(Resolve(path), GetName(path));
				return errors > 0 ? 1 : 0;
			}

			private void SendTimes(FilesystemItem item)
			{
				if (preserve)
					Send("T" + ToUnixTime(item.Modified) + " 0 " + ToUnixTime(item.Accessed) + " 0\n");
			}

			private void SendItem(string path, string name)
			{
				FilesystemItem item = GetInfo(path);
				if (item == null)
				{
					SendError(name + ": No such file or directory");
					return;
				}

				if (IsDirectory(item))
				{
					if (!recursive)
					{
						SendError(name + ": not a regular file");
						return;
					}
					SendTimes(item);
					// With -p, the T record has to be answered before the D record is sent.
					if (preserve && !ReadResponse())
						return;
					// Directories are always announced with mode 0755 and files with 0644; the
					// size field of a D record is 0.
					Send("D0755 0 " + name + "\n");
					if (!ReadResponse())
						return;

					List<string> children = new List<string>();
					// Child names are collected and the listing closed before recursing, so only
					// one listing is open at a time.
					IFileServerDirectory directory = fs.OpenDirectory(path, "*");
					try
					{
						FilesystemItem child;
						while ((child = directory.Read()) != null)
						{
							if (child.Name != "." && child.Name != "..")
								children.Add(child.Name);
						}
					}
					finally
					{
						directory.Close(true);
					}
					foreach (string child in children)
						SendItem(Combine(path, child), child);

					// E closes the D record; the peer's answer is read, but a warning there is
					// only counted.
					Send("E\n");
					ReadResponse();
					return;
				}

				IFileServerFile file;
				try
				{
					file = fs.OpenFile(path, OpenModeKind.Open, NodeContentAccess.Read);
				}
				catch (Exception ex)
				{
					SendError(name + ": " + ex.Message);
					return;
				}

				bool ok = false;
				try
				{
					SendTimes(item);
					if (preserve && !ReadResponse())
						return;
					// The announced length comes from the item info. If the file is shorter, the
					// rest is sent as zero bytes; if it is longer, only the announced length goes
					// out.
					long length = item.Length;
					Send("C0644 " + length + " " + name + "\n");
					if (!ReadResponse())
						return;

					string error = null;
					long remaining = length;
					while (remaining > 0)
					{
						int n = 0;
						if (error == null)
						{
							try
							{
								n = file.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
								if (n <= 0)
									error = name + ": file has shrunk";
							}
							catch (Exception ex)
							{
								error = name + ": " + ex.Message;
							}
						}
						if (error != null)
						{
							// The announced length must still be sent.
							n = (int)Math.Min(buffer.Length, remaining);
							Array.Clear(buffer, 0, n);
						}
						output.Write(buffer, 0, n);
						remaining -= n;
					}
					output.Flush();

					// After a read failure the announced bytes are still completed, and a warning
					// then replaces the 0 that marks good data.
					if (error != null)
						SendError(error);
					else
						Ack();
					ok = error == null;
					ReadResponse();
				}
				finally
				{
					// ok is true only when every announced byte came from the file.
					file.Close(ok);
				}
			}
		}
	}
}
