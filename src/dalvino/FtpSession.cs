/*
 * The FTP control session (RFC 959, with RFC 2228/4217 for TLS, RFC 2389 FEAT/OPTS, RFC 2428
 * EPSV/EPRT and RFC 3659 SIZE/MDTM/REST/MLSD/MLST). One loop reads command lines in the session's
 * encoding and answers each in turn; a data transfer runs beside the loop, so ABOR and STAT can
 * reach it while it runs, and any other command waits for it to end. Login goes through the host
 * (PreAuthentication and Authentication events); file commands go through the user's session file
 * system, whose wrapper raises the access and transfer events. TLS (implicit at accept, or AUTH
 * TLS) and protected data connections use TlsSocket. When the session ends, Closed is raised once
 * with the error that ended it, or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.IO;
using Rebex.IO.FileSystem;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Net.Servers.Ftp;
using Rebex.Security.Certificates;

namespace dalvino
{
	/// <summary>
	/// State is split by who touches it: the command loop owns the login, path and
	/// transfer-parameter fields, while the transfer task, ABOR and DisposeAsyncCore share
	/// transfer, transferCancel, transferAborted, closing and passiveListener. Replies from both
	/// sides go through WriteReplyAsync, so each reply is written whole.
	/// </summary>
	internal class FtpSession : ServerConnection
	{
		/// <summary>
		/// Size of each read or write chunk in a file transfer; the ASCII paths size their
		/// conversion buffers from it.
		/// </summary>
		private const int BufferSize = 64 * 1024;
		/// <summary>
		/// Longest command line accepted, line break included; a longer line gets 500 and ends the
		/// session, because ReadLineAsync then returns null.
		/// </summary>
		private const int MaxLineLength = 8192;

		private readonly FtpModuleHost host;
		private readonly Server server;
		private readonly FileServerSettings settings;
		private readonly Socket socket;
		private readonly SslMode sslMode;
		/// <summary>
		/// Server certificate chains; only the first one is used, and an empty array means TLS is
		/// not offered.
		/// </summary>
		private readonly CertificateChain[] chains;
		private readonly string connectMessage;
		/// <summary>
		/// Serializes replies: the transfer task sends its final 226 or 426 while the command loop
		/// may be answering ABOR or STAT.
		/// </summary>
		private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Receive buffer of the control connection; bytes between lineStart and lineEnd have
		/// arrived but not yet been returned as a line, and they are kept between ReadLineAsync
		/// calls.
		/// </summary>
		private readonly byte[] lineBuffer = new byte[MaxLineLength];
		private int lineStart;
		private int lineEnd;

		/// <summary>
		/// Current control stream: a plain NetworkStream at first, replaced by the TLS stream after
		/// AUTH or implicit TLS, and by a new plain stream after CCC.
		/// </summary>
		private Stream control;
		private TlsSocket controlTls;
		/// <summary>
		/// Decodes commands and encodes replies and listings; OPTS UTF8 switches it between UTF-8
		/// and the configured FtpEncoding.
		/// </summary>
		private Encoding encoding;
		private ServerSession session;
		/// <summary>
		/// 0 until Closed has been raised; Interlocked.Exchange on it keeps the event to a single
		/// raise.
		/// </summary>
		private int closeRaised;
		/// <summary>
		/// Set first in DisposeAsyncCore. When it is set, the transfer task reports 426 and sends
		/// no final reply, and NegotiateAsync records no error.
		/// </summary>
		private volatile bool closing;
		/// <summary>
		/// True after CCC until the first byte that is not a TLS alert or application-data record
		/// type arrives; see SkipTlsRecords.
		/// </summary>
		private bool skipTlsRecords;

		// login
		private string userName;
		/// <summary>
		/// Set by an accepted USER and cleared by PASS, so PassAsync can tell whether a name came
		/// first.
		/// </summary>
		private bool userGiven;
		/// <summary>
		/// A user that BeginLoginAsync accepted without authentication; PASS logs it in without
		/// checking the password.
		/// </summary>
		private ServerUser preAuthenticatedUser;
		/// <summary>
		/// Non-null once logged in; while it is null, ExecuteAsync refuses every command outside
		/// the pre-login list with 530.
		/// </summary>
		private ServerUser user;
		/// <summary>
		/// The logged-in user's file system; every path command goes through it and currentPath.
		/// </summary>
		private IFileStreamProvider fileSystem;
		/// <summary>
		/// Absolute virtual path that CWD and CDUP change and Resolve uses for relative arguments.
		/// </summary>
		private string currentPath = "/";

		// transfer parameters
		private bool binaryType;
		/// <summary>
		/// Offset from REST; ExecuteAsync hands it to the next command and clears it, unless that
		/// command only sets up the data connection or the type.
		/// </summary>
		private long restartOffset;
		/// <summary>
		/// Resolved source path from RNFR; ExecuteAsync clears it on the next logged-in command, so
		/// only an RNTO that follows at once can use it.
		/// </summary>
		private string renameFrom;
		/// <summary>
		/// Set by PBSZ; on an explicit connection, PROT is refused until then.
		/// </summary>
		private bool bufferSizeSet;
		/// <summary>
		/// Whether data connections get TLS. The constructor, AUTH and PROT set it, and
		/// RunTransferAsync reads it when a connection opens.
		/// </summary>
		private bool dataProtected;
		/// <summary>
		/// Listener opened by PASV or EPSV that waits for its one data connection;
		/// StartTransferAsync takes it, or ClosePassiveListener closes it.
		/// </summary>
		private Socket passiveListener;
		/// <summary>
		/// Target of PORT or EPRT. It stays set, so later transfers connect to it again until PASV,
		/// EPSV or another PORT replaces it.
		/// </summary>
		private IPEndPoint activeEndPoint;

		// the running transfer
		private Task transfer = Task.CompletedTask;
		/// <summary>
		/// Cancels the running transfer: its timer is the data idle limit, and ABOR or disposal
		/// cancel it at once.
		/// </summary>
		private CancellationTokenSource transferCancel;
		/// <summary>
		/// Set by ABOR before it cancels, so RunTransferAsync reports the cancellation as an
		/// aborted transfer rather than as an idle timeout.
		/// </summary>
		private volatile bool transferAborted;

		/// <summary>
		/// RunAsync hands session to the server in its first steps, so SetServerSession has to come
		/// before Start for those calls to get it.
		/// </summary>
		public FtpSession(FtpModuleHost host, int id, Socket socket, SslMode sslMode, CertificateChain[] chains, string connectMessage)
			: base(id, socket.LocalEndPoint, socket.RemoteEndPoint)
		{
			this.host = host;
			this.server = host.Server;
			this.settings = host.FileSettings;
			this.socket = socket;
			this.sslMode = sslMode;
			this.chains = chains;
			this.connectMessage = connectMessage;
			this.encoding = settings.FtpEncoding;
			// Implicit FTPS protects data connections from the start, unless the settings disable that.
			this.dataProtected = sslMode == SslMode.Implicit && settings.FtpDataProtection != FtpProtection.Disabled;
		}

		/// <summary>Raised once when the session is over, with the error that ended it or null.</summary>
		internal event EventHandler<ValueEventArgs<Exception>> Closed;

		/// <summary>The control connection's TLS cipher; null while it is not secured.</summary>
		internal TlsCipher TlsCipher => controlTls?.Cipher;

		/// <summary>The certificate chain the client sent on the control connection, or null.</summary>
		internal CertificateChain ClientCertificateChain => controlTls?.RemoteChain;

		/// <summary>
		/// Ties this connection to its ServerSession; the host callbacks, the SITE handler and the
		/// endpoint callback all receive this object.
		/// </summary>
		internal void SetServerSession(ServerSession serverSession)
		{
			session = serverSession;
			WrappingSession = serverSession;
		}

		/// <summary>Starts the session; it runs on its own.</summary>
		internal void Start()
		{
			// FireAndForget runs NegotiateAsync without awaiting it; NegotiateAsync catches what
			// RunAsync throws, and the end of the session is reported through Closed.
			TaskUtils.FireAndForget(NegotiateAsync());
		}

		/// <summary>
		/// Tears the session down in a fixed order: record the outcome, dispose, wait for the
		/// transfer, then raise Closed.
		/// </summary>
		internal override async Task NegotiateAsync()
		{
			// Stays null for an end without an exception, such as QUIT, a refused connection or an
			// idle timeout, because RunAsync then returns normally.
			Exception error = null;
			try
			{
				await RunAsync().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				// A client that drops the connection, or a close from the server side, is a
				// normal end.
				if (!closing && !(ex is IOException) && !(ex is SocketException) && !(ex is ObjectDisposedException))
				{
					error = ex;
				}
				Log(LogLevel.Debug, "Session ended: {0}", ex.Message);
			}
			Complete(error);
			await DisposeAsync().ConfigureAwait(false);
			// A transfer cut short closes its file before the session reports its end.
			await transfer.ConfigureAwait(false);
			// Exchange returns the old value, so only the first caller sees 0 and raises the
			// event.
			if (Interlocked.Exchange(ref closeRaised, 1) == 0)
			{
				Closed?.Invoke(this, new ValueEventArgs<Exception>(error));
			}
		}

		/// <summary>
		/// Cancelling the transfer and closing the listener and sockets make any pending accept,
		/// read or write fail. Because closing is already true, those failures count as a normal
		/// end.
		/// </summary>
		protected override Task DisposeAsyncCore()
		{
			closing = true;
			transferCancel?.Cancel();
			ClosePassiveListener();
			controlTls?.Close();
			try
			{
				// Shutdown throws when the socket is already closed or not connected; that is
				// ignored so that Close still runs.
				socket.Shutdown(SocketShutdown.Both);
			}
			catch (Exception)
			{
				// already closed
			}
			socket.Close();
			return Task.CompletedTask;
		}

		private async Task RunAsync()
		{
			// false: the stream does not own the socket, so replacing it for TLS or CCC leaves the
			// socket open; DisposeAsyncCore closes the socket itself.
			control = new NetworkStream(socket, false);
			if (sslMode == SslMode.Implicit)
			{
				// Implicit FTPS negotiates TLS before anything is sent, so even the greeting or a
				// refusal goes out encrypted.
				await StartTlsAsync().ConfigureAwait(false);
			}

			// The flag is the event's IsRenegotiation: an FTP session negotiates once.
			var negotiation = await server.OnPreNegotiationAsync(session, false).ConfigureAwait(false);
			// A refusal answers 421 and returns normally, so the session ends without an error.
			if (!negotiation.Accept)
			{
				await ReplyAsync("421", negotiation.Message ?? "Connection refused.").ConfigureAwait(false);
				return;
			}

			await ReplyAsync("220", GetGreeting()).ConfigureAwait(false);

			// The read task outlives the idle checks: the inner loop waits on it in slices, and
			// only a finished read is consumed, so no line is lost between waits.
			Task<string> pending = null;
			while (true)
			{
				if (pending == null)
				{
					pending = ReadLineAsync();
				}
				// A limit of 0 or less turns the idle timeout off: the inner loop is skipped and
				// the read is awaited without limit.
				long idle = settings.FtpMaxIdleDurationMilliseconds;
				// Example with a limit of 300000 ms: if the last activity was 240 s ago, 60 s are
				// left to wait; if that time passes with no line and no transfer running, the
				// session replies 421 and ends.
				while (idle > 0 && !pending.IsCompleted)
				{
					// Data transfers count as activity; a running one keeps the session alive.
					TimeSpan left = TimeSpan.FromMilliseconds(idle) - (DateTime.UtcNow - LastActivity);
					if (left <= TimeSpan.Zero)
					{
						// While a transfer is still running the session stays open, and the next
						// check comes a full idle period later.
						if (transfer.IsCompleted)
						{
							await ReplyAsync("421", "Idle timeout, closing control connection.").ConfigureAwait(false);
							return;
						}
						left = TimeSpan.FromMilliseconds(idle);
					}
					// Returns when a line arrives or the wait runs out; in either case the loop
					// checks again.
					await Task.WhenAny(pending, Task.Delay(left)).ConfigureAwait(false);
				}

				string line = await pending.ConfigureAwait(false);
				pending = null;
				// null means the end of the stream or an over-long line; the session then ends
				// normally.
				if (line == null)
				{
					return;
				}
				// Every command line counts as activity, even one that then fails.
				LastActivity = DateTime.UtcNow;
				// false comes from QUIT, or from an FtpSessionException that asks for the session
				// to close.
				if (!await ProcessLineAsync(line).ConfigureAwait(false))
				{
					return;
				}
			}
		}

		/// <summary>
		/// A non-empty connectMessage is used as it is. Otherwise, with no version set, the default
		/// name gives "FTP server ready.".
		/// </summary>
		private string GetGreeting()
		{
			if (!string.IsNullOrEmpty(connectMessage))
			{
				return connectMessage;
			}
			string name = settings.FtpSoftwareName ?? "FTP server";
			string version = settings.FtpSoftwareVersion;
			return string.IsNullOrEmpty(version) ? name + " ready." : name + " " + version + " ready.";
		}

		#region Control connection I/O

		/// <summary>Reads one line without its line break; null at the end of the stream.</summary>
		private async Task<string> ReadLineAsync()
		{
			while (true)
			{
				// Searches only the unread part from lineStart to lineEnd, so a line already
				// returned is never found again.
				int index = Array.IndexOf(lineBuffer, (byte)'\n', lineStart, lineEnd - lineStart);
				if (index >= 0)
				{
					int length = index - lineStart;
					// A CR just before the LF is stripped, and a bare LF also ends a line.
					// Example: the bytes "NOOP\r\n" give "NOOP" and move lineStart past the LF.
					if (length > 0 && lineBuffer[index - 1] == '\r')
					{
						length--;
					}
					string line = encoding.GetString(lineBuffer, lineStart, length);
					lineStart = index + 1;
					return line;
				}

				// With no complete line yet, the unread tail is moved to the front to make room.
				// Example: lineStart 8190 and lineEnd 8192 leave two bytes at offsets 0 and 1,
				// with lineEnd 2.
				if (lineStart > 0)
				{
					Buffer.BlockCopy(lineBuffer, lineStart, lineBuffer, 0, lineEnd - lineStart);
					lineEnd -= lineStart;
					lineStart = 0;
				}
				// The whole buffer holds one line that has no LF yet, so the line is longer than
				// MaxLineLength; the session answers 500 and ends.
				if (lineEnd == lineBuffer.Length)
				{
					await ReplyAsync("500", "Command line too long.").ConfigureAwait(false);
					return null;
				}

				// Reads from the current control stream, so after AUTH the bytes arrive already
				// decrypted.
				int read = await control.ReadAsync(lineBuffer, lineEnd, lineBuffer.Length - lineEnd).ConfigureAwait(false);
				if (read == 0)
				{
					return null;
				}
				lineEnd += read;
				// Runs after every read, because the client's TLS records after CCC can arrive
				// split across reads.
				SkipTlsRecords();
			}
		}

		/// <summary>
		/// After CCC, drops the TLS records (alert, or application data in TLS 1.3) that come
		/// before the first plain command; a command line never starts with those bytes.
		/// </summary>
		private void SkipTlsRecords()
		{
			// Loops while a full 5-byte record header is buffered: one type byte, two version
			// bytes and a big-endian 16-bit length.
			while (skipTlsRecords && lineEnd - lineStart >= 5)
			{
				byte type = lineBuffer[lineStart];
				// A first byte of any other kind means plain text has begun, so skipping stops for
				// the rest of the session.
				if (type != (byte)TlsRecordType.Alert && type != (byte)TlsRecordType.ApplicationData)
				{
					skipTlsRecords = false;
					return;
				}
				// The record size is the header plus its length field; length bytes 0x00 and 0x02
				// give 5 + 2 = 7 bytes to drop.
				int length = 5 + (lineBuffer[lineStart + 3] << 8 | lineBuffer[lineStart + 4]);
				// A record that has not fully arrived waits for the next read, so no partial
				// record is dropped.
				if (lineEnd - lineStart < length)
				{
					return;
				}
				lineStart += length;
			}
		}

		private Task ReplyAsync(string code, string text)
		{
			return WriteReplyAsync(FtpReplyEncoder.Encode(code, text, encoding));
		}

		private Task ReplyAsync(string code, FtpReplyLines lines)
		{
			return WriteReplyAsync(FtpReplyEncoder.Encode(code, lines, encoding));
		}

		private async Task WriteReplyAsync(ArraySegment<byte> reply)
		{
			await writeLock.WaitAsync().ConfigureAwait(false);
			try
			{
				// The reply is decoded for the log only when debug logging is on.
				if (server.IsLogEnabled(LogLevel.Debug))
				{
					Log(LogLevel.Debug, "Response: {0}", encoding.GetString(reply.Array, reply.Offset, reply.Count).TrimEnd());
				}
				await control.WriteAsync(reply.Array, reply.Offset, reply.Count).ConfigureAwait(false);
				await control.FlushAsync().ConfigureAwait(false);
			}
			finally
			{
				writeLock.Release();
			}
		}

		private void Log(LogLevel level, string format, params object[] args)
		{
			server.LogFtp(level, GetType(), Id, format, args);
		}

		#endregion

		#region Command dispatch

		/// <summary>
		/// Splits at the first space only: the verb is upper-cased and the argument is kept as
		/// sent, so "stor my file.txt" gives the verb STOR and the argument "my file.txt".
		/// </summary>
		private async Task<bool> ProcessLineAsync(string line)
		{
			int space = line.IndexOf(' ');
			string verb = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
			string argument = space < 0 ? "" : line.Substring(space + 1);
			// The password is masked in the debug log; every other line is logged whole.
			Log(LogLevel.Debug, "Command: {0}", verb == "PASS" ? "PASS ********" : line);

			// Only ABOR and a bare STAT act during a transfer. The loop awaits each command, so no
			// further line is read while another command waits here.
			if (!transfer.IsCompleted)
			{
				if (verb == "ABOR")
				{
					await AbortAsync().ConfigureAwait(false);
					return true;
				}
				// STAT with an argument asks for a listing, so it waits like any other command.
				if (verb == "STAT" && argument.Length == 0)
				{
					await ReplyAsync("213", "Status: data transfer in progress.").ConfigureAwait(false);
					return true;
				}
				// Other commands wait for the transfer, in the order they came.
				await transfer.ConfigureAwait(false);
			}

			try
			{
				return await ExecuteAsync(verb, argument).ConfigureAwait(false);
			}
			catch (FtpSessionException ex)
			{
				// Before login an FtpSessionException is answered with 530, after login with 550;
				// its CloseSession flag decides whether the loop goes on.
				await ReplyAsync(user == null ? "530" : "550", ex.Message).ConfigureAwait(false);
				return !ex.CloseSession;
			}
			catch (FilesystemException ex)
			{
				await ReplyAsync("550", ex.Message).ConfigureAwait(false);
				return true;
			}
			catch (Exception ex) when (!(ex is IOException) && !(ex is SocketException) && !(ex is ObjectDisposedException))
			{
				// Any other failure is logged, answered with 451, and the session goes on. I/O and
				// disposal errors skip this handler, end RunAsync, and NegotiateAsync counts them
				// as a normal end.
				Log(LogLevel.Info, "Error while processing {0}: {1}", verb, ex);
				await ReplyAsync("451", "Requested action aborted: local error in processing.").ConfigureAwait(false);
				return true;
			}
		}

		/// <summary>
		/// Dispatches in two stages: a small set of commands works before login and everything else
		/// needs a user, so an unknown verb gets 530 before login and 502 after.
		/// </summary>
		private async Task<bool> ExecuteAsync(string verb, string argument)
		{
			// Commands allowed before login.
			switch (verb)
			{
				case "QUIT":
					await ReplyAsync("221", "Goodbye.").ConfigureAwait(false);
					return false;
				case "NOOP":
					await ReplyAsync("200", "NOOP command successful.").ConfigureAwait(false);
					return true;
				case "SYST":
					await ReplyAsync("215", "UNIX Type: L8").ConfigureAwait(false);
					return true;
				case "FEAT":
					await ReplyAsync("211", GetFeatures()).ConfigureAwait(false);
					return true;
				case "HELP":
					await ReplyAsync("214", GetHelp()).ConfigureAwait(false);
					return true;
				case "OPTS":
					await OptionsAsync(argument).ConfigureAwait(false);
					return true;
				case "AUTH":
					await AuthAsync(argument).ConfigureAwait(false);
					return true;
				case "PBSZ":
					await ProtectionBufferSizeAsync(argument).ConfigureAwait(false);
					return true;
				case "PROT":
					await ProtectionAsync(argument).ConfigureAwait(false);
					return true;
				case "CCC":
					await ClearCommandChannelAsync().ConfigureAwait(false);
					return true;
				case "USER":
					await UserAsync(argument).ConfigureAwait(false);
					return true;
				case "PASS":
					await PassAsync(argument).ConfigureAwait(false);
					return true;
				case "ABOR":
					await AbortAsync().ConfigureAwait(false);
					return true;
			}

			if (user == null)
			{
				await ReplyAsync("530", "Please login with USER and PASS.").ConfigureAwait(false);
				return true;
			}

			// RNTO must follow RNFR directly; REST holds until the next transfer or file command.
			string from = renameFrom;
			// Taken and cleared before dispatch, so any logged-in command between RNFR and RNTO
			// cancels the rename; the commands of the first switch return earlier and keep it.
			renameFrom = null;
			long offset = restartOffset;
			// REST survives only commands that set up the data connection or the type. Example:
			// REST 100, PASV, TYPE I, RETR starts at byte 100, while any other command in between
			// drops the offset.
			if (verb != "PASV" && verb != "EPSV" && verb != "PORT" && verb != "EPRT" && verb != "TYPE")
			{
				restartOffset = 0;
			}

			switch (verb)
			{
				case "TYPE": await TypeAsync(argument).ConfigureAwait(false); break;
				case "MODE":
					// Only stream mode and file structure exist; any other value is refused with
					// 504 and changes nothing.
					if (argument.Trim().ToUpperInvariant() == "S")
						await ReplyAsync("200", "Mode set to S.").ConfigureAwait(false);
					else
						await ReplyAsync("504", "Only stream mode is supported.").ConfigureAwait(false);
					break;
				case "STRU":
					if (argument.Trim().ToUpperInvariant() == "F")
						await ReplyAsync("200", "Structure set to F.").ConfigureAwait(false);
					else
						await ReplyAsync("504", "Only file structure is supported.").ConfigureAwait(false);
					break;
				case "PWD":
				case "XPWD": await ReplyAsync("257", Quote(currentPath) + " is current directory.").ConfigureAwait(false); break;
				case "CWD":
				case "XCWD": await ChangeDirectoryAsync(argument).ConfigureAwait(false); break;
				case "CDUP":
				// CDUP is CWD to "..", which Resolve stops at the root.
				case "XCUP": await ChangeDirectoryAsync("..").ConfigureAwait(false); break;
				case "MKD":
				case "XMKD": await MakeDirectoryAsync(argument).ConfigureAwait(false); break;
				case "RMD":
				case "XRMD": await RemoveDirectoryAsync(argument).ConfigureAwait(false); break;
				case "DELE": await DeleteAsync(argument).ConfigureAwait(false); break;
				case "RNFR": await RenameFromAsync(argument).ConfigureAwait(false); break;
				// RNTO gets the value taken before the field was cleared, because renameFrom
				// itself is already null here.
				case "RNTO": await RenameToAsync(from, argument).ConfigureAwait(false); break;
				case "SIZE": await SizeAsync(argument).ConfigureAwait(false); break;
				case "MDTM": await ModificationTimeAsync(argument).ConfigureAwait(false); break;
				case "REST": await RestartAsync(argument).ConfigureAwait(false); break;
				case "PASV": await PassiveAsync(false).ConfigureAwait(false); break;
				case "EPSV": await PassiveAsync(true).ConfigureAwait(false); break;
				// A malformed argument parses to null, which ActiveAsync answers with 501.
				case "PORT": await ActiveAsync(ParsePort(argument)).ConfigureAwait(false); break;
				case "EPRT": await ActiveAsync(ParseExtendedPort(argument)).ConfigureAwait(false); break;
				case "LIST": await ListAsync(argument, ListFormat.Long).ConfigureAwait(false); break;
				case "NLST": await ListAsync(argument, ListFormat.Names).ConfigureAwait(false); break;
				case "MLSD": await ListAsync(argument, ListFormat.Machine).ConfigureAwait(false); break;
				case "MLST": await MachineStatusAsync(argument).ConfigureAwait(false); break;
				case "STAT": await StatusAsync(argument).ConfigureAwait(false); break;
				// RETR and STOR get the REST offset, while APPE and STOU always start at 0.
				case "RETR": await RetrieveAsync(argument, offset).ConfigureAwait(false); break;
				case "STOR": await StoreAsync(argument, offset, false, false).ConfigureAwait(false); break;
				case "APPE": await StoreAsync(argument, 0, true, false).ConfigureAwait(false); break;
				case "STOU": await StoreAsync(argument, 0, false, true).ConfigureAwait(false); break;
				case "SITE": await SiteAsync(argument).ConfigureAwait(false); break;
				default:
					await ReplyAsync("502", "Command not implemented.").ConfigureAwait(false);
					break;
			}
			// Only QUIT, in the first switch, returns false; every command that reaches this point
			// keeps the session open.
			return true;
		}

		/// <summary>
		/// Each feature line starts with a space. The AUTH and CCC lines appear only when TLS is
		/// offered, while PBSZ and PROT also appear on implicit connections.
		/// </summary>
		private FtpReplyLines GetFeatures()
		{
			FtpReplyLines lines = new FtpReplyLines();
			lines.Add("Features:");
			if (TlsOffered)
			{
				lines.Add(" AUTH TLS");
				lines.Add(" CCC");
			}
			if (TlsOffered || sslMode == SslMode.Implicit)
			{
				lines.Add(" PBSZ");
				lines.Add(" PROT");
			}
			lines.Add(" EPRT");
			lines.Add(" EPSV");
			lines.Add(" MDTM");
			lines.Add(" MLST type*;size*;modify*;perm*;");
			lines.Add(" REST STREAM");
			lines.Add(" SIZE");
			lines.Add(" TVFS");
			lines.Add(" UTF8");
			// "Features:" and "End" become the first and last lines, so the reply runs from
			// "211-Features:" to "211 End".
			lines.Add("End");
			return lines;
		}

		private static FtpReplyLines GetHelp()
		{
			FtpReplyLines lines = new FtpReplyLines();
			lines.Add("The following commands are recognized:");
			lines.Add(" ABOR APPE AUTH CCC CDUP CWD DELE EPRT EPSV FEAT HELP LIST MDTM MKD MLSD MLST MODE");
			lines.Add(" NLST NOOP OPTS PASS PASV PBSZ PORT PROT PWD QUIT REST RETR RMD RNFR RNTO SITE SIZE");
			lines.Add(" STAT STOR STOU STRU SYST TYPE USER");
			lines.Add("Help OK.");
			return lines;
		}

		/// <summary>
		/// "OPTS UTF8" and "OPTS UTF8 ON" switch to UTF-8, and any second word other than ON
		/// returns to FtpEncoding. The change applies to this reply and to the next line read.
		/// </summary>
		private async Task OptionsAsync(string argument)
		{
			string[] parts = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length >= 1 && parts[0].ToUpperInvariant() == "UTF8")
			{
				bool on = parts.Length < 2 || parts[1].ToUpperInvariant() == "ON";
				encoding = on ? EncodingTools.UTF8 : settings.FtpEncoding;
				await ReplyAsync("200", on ? "UTF8 mode enabled." : "UTF8 mode disabled.").ConfigureAwait(false);
				return;
			}
			await ReplyAsync("501", "Option not understood.").ConfigureAwait(false);
		}

		private async Task TypeAsync(string argument)
		{
			string type = argument.Trim().ToUpperInvariant();
			if (type == "I" || type == "L 8")
			{
				binaryType = true;
				await ReplyAsync("200", "Type set to I.").ConfigureAwait(false);
			}
			else if (type == "A" || type == "A N")
			{
				binaryType = false;
				await ReplyAsync("200", "Type set to A.").ConfigureAwait(false);
			}
			else
			{
				await ReplyAsync("504", "Type not supported.").ConfigureAwait(false);
			}
		}

		#endregion

		#region TLS

		private bool Secure => controlTls != null;

		/// <summary>TLS is offered on an explicit connection with a certificate, unless disabled.</summary>
		private bool TlsOffered => sslMode == SslMode.Explicit && chains.Length > 0 && settings.FtpControlProtection != FtpProtection.Disabled;

		/// <summary>
		/// Wraps the current control stream, and the data idle limit bounds the handshake;
		/// controlTls and control change only after the handshake succeeds.
		/// </summary>
		private async Task StartTlsAsync()
		{
			TlsSocket tls = new TlsSocket(control);
			using (CancellationTokenSource timeout = CreateDataTimeout())
			{
				// The first chain is the certificate presented to the client.
				await tls.AuthenticateAsServerAsync(chains[0], settings.TlsParameters, true, timeout.Token).ConfigureAwait(false);
			}
			controlTls = tls;
			control = tls.Stream;
			Log(LogLevel.Info, "TLS negotiated: {0}.", tls.Cipher);
		}

		/// <summary>
		/// Checks run in this order: already secure 503, TLS not allowed 534, unknown mechanism
		/// 504, no certificate 431. Only then is 234 sent, in plain text, before the handshake.
		/// </summary>
		private async Task AuthAsync(string argument)
		{
			string mechanism = argument.Trim().ToUpperInvariant();
			if (Secure)
			{
				await ReplyAsync("503", "Already using TLS.").ConfigureAwait(false);
			}
			else if (sslMode != SslMode.Explicit || settings.FtpControlProtection == FtpProtection.Disabled)
			{
				await ReplyAsync("534", "TLS is not allowed.").ConfigureAwait(false);
			}
			else if (mechanism != "TLS" && mechanism != "TLS-C" && mechanism != "SSL" && mechanism != "TLS-P")
			{
				await ReplyAsync("504", "Unsupported security mechanism.").ConfigureAwait(false);
			}
			else if (chains.Length == 0)
			{
				await ReplyAsync("431", "No server certificate available.").ConfigureAwait(false);
			}
			else
			{
				await ReplyAsync("234", "Using authentication type " + mechanism + ".").ConfigureAwait(false);
				// A new security context starts a new login (RFC 4217 section 4).
				userGiven = false;
				user = null;
				AuthenticatedUser = null;
				await StartTlsAsync().ConfigureAwait(false);
				// SSL and TLS-P (the old drafts) protect data connections too.
				dataProtected = mechanism == "SSL" || mechanism == "TLS-P";
			}
		}

		/// <summary>
		/// Any PBSZ argument is accepted and the reply is always PBSZ=0; what matters is the flag,
		/// which unlocks PROT on explicit connections.
		/// </summary>
		private async Task ProtectionBufferSizeAsync(string argument)
		{
			if (!Secure)
			{
				await ReplyAsync("503", "PBSZ needs a secure control connection.").ConfigureAwait(false);
				return;
			}
			bufferSizeSet = true;
			await ReplyAsync("200", "PBSZ=0").ConfigureAwait(false);
		}

		/// <summary>
		/// C and P are checked against FtpDataProtection: Required refuses C and Disabled refuses
		/// P, while S, E and other levels get 504.
		/// </summary>
		private async Task ProtectionAsync(string argument)
		{
			string level = argument.Trim().ToUpperInvariant();
			if (!Secure)
			{
				await ReplyAsync("503", "PROT needs a secure control connection.").ConfigureAwait(false);
			}
			else if (!bufferSizeSet && sslMode != SslMode.Implicit)
			{
				await ReplyAsync("503", "PBSZ must come first.").ConfigureAwait(false);
			}
			else if (level == "C")
			{
				if (settings.FtpDataProtection == FtpProtection.Required)
				{
					await ReplyAsync("534", "Policy requires protected data connections.").ConfigureAwait(false);
					return;
				}
				dataProtected = false;
				await ReplyAsync("200", "Protection level set to C.").ConfigureAwait(false);
			}
			else if (level == "P")
			{
				if (settings.FtpDataProtection == FtpProtection.Disabled)
				{
					await ReplyAsync("534", "Protected data connections are not allowed.").ConfigureAwait(false);
					return;
				}
				dataProtected = true;
				await ReplyAsync("200", "Protection level set to P.").ConfigureAwait(false);
			}
			else
			{
				await ReplyAsync("504", "Protection level not supported.").ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Refused when policy requires protection or the connection is implicit, so CCC only works
		/// after AUTH on an explicit connection whose control protection is not Required.
		/// </summary>
		private async Task ClearCommandChannelAsync()
		{
			if (!Secure)
			{
				await ReplyAsync("533", "Control connection is not protected.").ConfigureAwait(false);
				return;
			}
			if (settings.FtpControlProtection == FtpProtection.Required || sslMode == SslMode.Implicit)
			{
				await ReplyAsync("534", "Policy requires a protected control connection.").ConfigureAwait(false);
				return;
			}
			await ReplyAsync("200", "Control connection will be unprotected.").ConfigureAwait(false);

			// Our close_notify goes first; the client's, if it sends one, is skipped by
			// ReadLineAsync before the first plain command.
			await controlTls.ShutdownAsync().ConfigureAwait(false);
			// Clearing controlTls makes Secure false again, so a later AUTH can secure the
			// connection anew, and PBSZ and PROT are refused until then.
			controlTls = null;
			// A fresh non-owning stream over the same socket; bytes already in lineBuffer stay
			// queued for ReadLineAsync.
			control = new NetworkStream(socket, false);
			skipTlsRecords = true;
		}

		/// <summary>With a Required control protection, USER and PASS need TLS as the settings say.</summary>
		private bool RefusedInPlain(bool secureRequired)
		{
			// Example: with no TLS, FtpClientRequiresSecurePassword set and control protection
			// Required, PASS is refused; if protection is merely allowed, the same PASS is
			// accepted in plain text.
			return !Secure && secureRequired && settings.FtpControlProtection == FtpProtection.Required;
		}

		#endregion

		#region Login

		/// <summary>
		/// Once past the TLS policy check, every earlier login state is cleared before the host is
		/// asked, so USER while logged in logs the user out even if the new name is refused.
		/// </summary>
		private async Task UserAsync(string name)
		{
			if (RefusedInPlain(settings.FtpClientRequiresSecureUserName))
			{
				await ReplyAsync("530", "Policy requires TLS; use AUTH TLS first.").ConfigureAwait(false);
				return;
			}

			user = null;
			AuthenticatedUser = null;
			fileSystem = null;
			userGiven = false;
			preAuthenticatedUser = null;
			userName = name;

			// Item1 says whether the name is accepted, Item2 is a user accepted without a password
			// or null, and Item3 is an optional reply text.
			Tuple<bool, ServerUser, string> result = await host.BeginLoginAsync(session, name).ConfigureAwait(false);
			if (!result.Item1)
			{
				await ReplyAsync("530", result.Item3 ?? "Login incorrect.").ConfigureAwait(false);
				return;
			}

			userGiven = true;
			if (result.Item2 != null)
			{
				// Accepted without authentication.
				preAuthenticatedUser = result.Item2;
				// Without FtpLoginRequiresPassword, the pre-authenticated user is logged in at
				// once with 230; otherwise the client still gets 331, and a PASS with any password
				// completes the login.
				if (!settings.FtpLoginRequiresPassword)
				{
					await LoginAsync(result.Item2, result.Item3).ConfigureAwait(false);
					return;
				}
			}
			await ReplyAsync("331", result.Item3 ?? "Password required for " + name + ".").ConfigureAwait(false);
		}

		/// <summary>
		/// Refusals come first: TLS policy gives 530, already logged in gives 230, and a missing
		/// USER gives 503 when FtpLoginRequiresUserName is set.
		/// </summary>
		private async Task PassAsync(string password)
		{
			if (RefusedInPlain(settings.FtpClientRequiresSecurePassword))
			{
				await ReplyAsync("530", "Policy requires TLS; use AUTH TLS first.").ConfigureAwait(false);
				return;
			}
			if (user != null)
			{
				await ReplyAsync("230", "Already logged in.").ConfigureAwait(false);
				return;
			}
			if (!userGiven && settings.FtpLoginRequiresUserName)
			{
				await ReplyAsync("503", "Login with USER first.").ConfigureAwait(false);
				return;
			}
			// Each USER allows one PASS, so after a failed PASS the client needs USER again when
			// names are required.
			userGiven = false;

			if (preAuthenticatedUser != null)
			{
				await LoginAsync(preAuthenticatedUser, null).ConfigureAwait(false);
				return;
			}

			// Without USER, this authenticates an empty name; Item1 is the user or null, and Item2
			// is an optional reply text.
			Tuple<ServerUser, string> result = await host.AuthenticateAsync(session, userName ?? "", password).ConfigureAwait(false);
			if (result.Item1 == null)
			{
				await ReplyAsync("530", result.Item2 ?? "Login incorrect.").ConfigureAwait(false);
				return;
			}
			await LoginAsync(result.Item1, result.Item2).ConfigureAwait(false);
		}

		/// <summary>
		/// Builds the user's file system first and sets the login fields only afterwards, so if the
		/// host throws, the session stays logged out.
		/// </summary>
		private async Task LoginAsync(ServerUser authenticated, string message)
		{
			IServerContext handler = host.CreateSessionHandler(session, authenticated);
			IFileStreamProvider fs = host.GetFileSystem(session, authenticated, handler);

			// The user's initial virtual path, if any, is combined with the root. A path that is
			// missing, not a directory, or whose lookup throws a FilesystemException falls back to
			// "/".
			string initial = fs.GetFeatures().CombinePath("/", (authenticated as FileServerUser)?.GetInitialVirtualPath() ?? "/");
			FilesystemItem item = TryGetItem(fs, initial);
			currentPath = item != null && item.Type == ItemType.Directory ? initial : "/";

			fileSystem = fs;
			user = authenticated;
			AuthenticatedUser = authenticated;
			preAuthenticatedUser = null;
			await ReplyAsync("230", message ?? "User logged in.").ConfigureAwait(false);
		}

		#endregion

		#region Paths and file commands

		/// <summary>Makes an absolute virtual path with . and .. resolved; .. stops at the root.</summary>
		private string Resolve(string path)
		{
			// An empty argument means the current directory, so a bare LIST, for example, lists
			// currentPath.
			if (string.IsNullOrEmpty(path))
			{
				return currentPath;
			}
			return fileSystem.GetFeatures().CombinePath(currentPath, path);
		}

		private static string Quote(string path)
		{
			// Doubles any embedded quote for 257 replies, so a"b becomes "a""b".
			return "\"" + path.Replace("\"", "\"\"") + "\"";
		}

		private static FilesystemItem TryGetItem(IFileStreamProvider fs, string path)
		{
			try
			{
				// Turns a FilesystemException into null so that login can fall back to the root; a
				// null from GetItemInfo for a missing item passes through.
				return fs.GetItemInfo(path);
			}
			catch (FilesystemException)
			{
				return null;
			}
		}

		/// <summary>
		/// A missing item becomes an FtpSessionException that keeps the session open; after login,
		/// ProcessLineAsync answers it with 550.
		/// </summary>
		private FilesystemItem GetItem(string path)
		{
			FilesystemItem item = fileSystem.GetItemInfo(path);
			if (item == null)
			{
				throw new FtpSessionException(path + ": No such file or directory.", false);
			}
			return item;
		}

		private async Task ChangeDirectoryAsync(string argument)
		{
			string path = Resolve(argument);
			FilesystemItem item = GetItem(path);
			if (item.Type != ItemType.Directory)
			{
				await ReplyAsync("550", argument + ": Not a directory.").ConfigureAwait(false);
				return;
			}
			// currentPath changes only after the target has been found to be a directory.
			currentPath = path;
			await ReplyAsync("250", "Directory changed to " + path + ".").ConfigureAwait(false);
		}

		private async Task MakeDirectoryAsync(string argument)
		{
			string path = Resolve(argument);
			// File system failures surface as a FilesystemException, which ProcessLineAsync
			// answers with 550; the same holds for the other file commands here.
			fileSystem.CreateDirectory(path);
			await ReplyAsync("257", Quote(path) + " directory created.").ConfigureAwait(false);
		}

		private async Task RemoveDirectoryAsync(string argument)
		{
			fileSystem.RemoveDirectory(Resolve(argument));
			await ReplyAsync("250", "Directory removed.").ConfigureAwait(false);
		}

		private async Task DeleteAsync(string argument)
		{
			fileSystem.DeleteFile(Resolve(argument));
			await ReplyAsync("250", "File deleted.").ConfigureAwait(false);
		}

		private async Task RenameFromAsync(string argument)
		{
			string path = Resolve(argument);
			// Only checks that the source exists; the move itself happens on RNTO.
			GetItem(path);
			renameFrom = path;
			await ReplyAsync("350", "Ready for destination name.").ConfigureAwait(false);
		}

		private async Task RenameToAsync(string from, string argument)
		{
			if (from == null)
			{
				await ReplyAsync("503", "RNFR must come first.").ConfigureAwait(false);
				return;
			}
			// The source was resolved at RNFR; only the target is resolved here.
			fileSystem.MoveFile(from, Resolve(argument));
			await ReplyAsync("250", "Rename successful.").ConfigureAwait(false);
		}

		private async Task SizeAsync(string argument)
		{
			FilesystemItem item = GetItem(Resolve(argument));
			// Directories and other non-files get 550 instead of a size.
			if (item.Type != ItemType.File)
			{
				await ReplyAsync("550", argument + ": Not a regular file.").ConfigureAwait(false);
				return;
			}
			await ReplyAsync("213", item.Length.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
		}

		private async Task ModificationTimeAsync(string argument)
		{
			FilesystemItem item = GetItem(Resolve(argument));
			// Unlike SIZE, MDTM also answers for directories, with the time formatted by
			// FormatMachineTime.
			await ReplyAsync("213", FormatMachineTime(item.Modified)).ConfigureAwait(false);
		}

		private async Task RestartAsync(string argument)
		{
			long offset;
			// NumberStyles.None accepts digits only: "REST 100" sets 100, while "REST -1", "REST
			// +5" or a value above long.MaxValue get 501 and leave the offset at 0, because
			// ExecuteAsync has already cleared it.
			if (!long.TryParse(argument.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out offset))
			{
				await ReplyAsync("501", "Invalid restart position.").ConfigureAwait(false);
				return;
			}
			restartOffset = offset;
			await ReplyAsync("350", "Restarting at " + offset + ". Send STORE or RETRIEVE.").ConfigureAwait(false);
		}

		/// <summary>
		/// The first word, upper-cased, selects the subcommand, and the rest is passed on as sent.
		/// </summary>
		private async Task SiteAsync(string argument)
		{
			int space = argument.IndexOf(' ');
			string command = (space < 0 ? argument : argument.Substring(0, space)).ToUpperInvariant();
			string arguments = space < 0 ? "" : argument.Substring(space + 1);

			// A configured handler sees every SITE command first and can answer it itself.
			Func<FtpSiteCommandHandlerArgs, Task> handler = settings.FtpSiteCommandHandler;
			if (handler != null)
			{
				FtpSiteCommandHandlerArgs args = new FtpSiteCommandHandlerArgs(session, command, arguments);
				Task task;
				// The current-session scope covers only the handler's synchronous part; the
				// returned task is awaited after the scope has been disposed.
				using (session.SetCurrent())
				{
					task = handler(args);
				}
				if (task != null)
				{
					await task.ConfigureAwait(false);
				}
				// ResponseCode 0 leaves the command to the built-in handling.
				if (args.ResponseCode != 0)
				{
					// Example: ResponseCode 200 with no description gives the reply "200 OK.".
					await ReplyAsync(args.ResponseCode.ToString(CultureInfo.InvariantCulture), args.ResponseDescription ?? "OK.").ConfigureAwait(false);
					return;
				}
			}

			switch (command)
			{
				case "HELP":
					FtpReplyLines lines = new FtpReplyLines();
					if (!string.IsNullOrEmpty(settings.FtpSiteHelpMotd))
					{
						foreach (string line in settings.FtpSiteHelpMotd.Replace("\r\n", "\n").Split('\n'))
						{
							lines.Add(line);
						}
					}
					lines.Add("SITE commands: HELP PSWD");
					await ReplyAsync("214", lines).ConfigureAwait(false);
					break;

				case "PSWD":
					// SITE PSWD <old> <new>: the ChangePassword event decides.
					string[] passwords = arguments.Split(new[] { ' ' }, 2);
					// Splits at the first space only, so the old password cannot contain spaces
					// but the new one can: "a b c" gives the old password "a" and the new one "b
					// c".
					if (passwords.Length != 2)
					{
						await ReplyAsync("501", "Syntax: SITE PSWD <old password> <new password>").ConfigureAwait(false);
						break;
					}
					// A null result means the handler failed.
					Tuple<bool, string> changed = await host.ValidateAsync(session, user.Name, passwords[0], passwords[1]).ConfigureAwait(false);
					// The handler's text, when given, is used for both outcomes; otherwise a fixed
					// text that matches the result is sent.
					bool saved = changed != null && changed.Item1;
					await ReplyAsync(saved ? "200" : "530", changed?.Item2 ?? (saved ? "Password changed." : "Password not changed.")).ConfigureAwait(false);
					break;

				default:
					await ReplyAsync("500", "Unknown SITE command.").ConfigureAwait(false);
					break;
			}
		}

		#endregion

		#region Listings

		/// <summary>
		/// Long is the ls -l form of LIST, Names the bare names of NLST, and Machine the facts of
		/// MLSD.
		/// </summary>
		private enum ListFormat
		{
			Long,
			Names,
			Machine,
		}

		/// <summary>
		/// Lists a directory, or a single file. The items are read before the data connection
		/// opens, so a missing path gets its 550 at once.
		/// </summary>
		private async Task ListAsync(string argument, ListFormat format)
		{
			string path = argument;
			// MLSD never strips options. LIST and NLST strip them only when FtpAllowListOptions is
			// set, so "LIST -la /pub" then lists /pub.
			if (format != ListFormat.Machine && settings.FtpAllowListOptions)
			{
				path = StripListOptions(argument);
			}
			path = Resolve(path);
			FilesystemItem target = GetItem(path);
			// The protection check comes after the path check, so a missing path gets 550 and an
			// unprotected connection 521, both without any data connection.
			if (!await CheckDataProtectionAsync().ConfigureAwait(false))
			{
				return;
			}

			List<FilesystemItem> items = new List<FilesystemItem>();
			if (target.Type == ItemType.Directory)
			{
				items = ReadDirectory(path);
			}
			else if (format == ListFormat.Machine)
			{
				// MLSD needs a directory, while LIST or NLST of a file lists just that file.
				await ReplyAsync("501", argument + ": Not a directory.").ConfigureAwait(false);
				return;
			}
			else
			{
				items.Add(target);
			}

			// The whole listing is built and encoded before 150 is sent, so the transfer only
			// writes bytes; each entry ends with CRLF.
			StringBuilder sb = new StringBuilder();
			DateTime now = DateTime.UtcNow;
			foreach (FilesystemItem item in items)
			{
				switch (format)
				{
					case ListFormat.Long: sb.Append(FormatLong(item, now)); break;
					case ListFormat.Names: sb.Append(item.Name); break;
					// A machine line is the facts, one space, then the bare name, for example
					// "type=dir;modify=...;perm=flcdmpe; docs".
					default: sb.Append(FormatFacts(item)).Append(' ').Append(item.Name); break;
				}
				sb.Append("\r\n");
			}
			byte[] data = encoding.GetBytes(sb.ToString());

			// No onFailure is passed, because nothing is open that would need closing if the data
			// connection fails.
			await StartTransferAsync("Opening data connection for directory listing.", async (stream, cancel) =>
			{
				await WriteDataAsync(stream, data, 0, data.Length, cancel).ConfigureAwait(false);
			}).ConfigureAwait(false);
		}

		/// <summary>Drops leading "-la"-style options from a LIST or NLST argument.</summary>
		private static string StripListOptions(string argument)
		{
			// "-la -h docs" loses both option words and gives "docs"; "-l" alone gives "", which
			// Resolve turns into the current directory.
			string rest = argument.Trim();
			while (rest.StartsWith("-", StringComparison.Ordinal))
			{
				int space = rest.IndexOf(' ');
				rest = space < 0 ? "" : rest.Substring(space + 1).TrimStart();
			}
			return rest;
		}

		private List<FilesystemItem> ReadDirectory(string path)
		{
			List<FilesystemItem> items = new List<FilesystemItem>();
			IFileServerDirectory directory = fileSystem.OpenDirectory(path, "*");
			try
			{
				FilesystemItem item;
				while ((item = directory.Read()) != null)
				{
					items.Add(item);
				}
			}
			finally
			{
				// Closed in finally, so a failing Read still releases the directory.
				directory.Close(true);
			}
			return items;
		}

		/// <summary>An ls -l line: "drwxr-xr-x 1 owner group size Mon dd HH:mm name".</summary>
		private string FormatLong(FilesystemItem item, DateTime now)
		{
			// Permissions come only from the item type and its ReadOnly attribute.
			bool directory = item.Type == ItemType.Directory;
			bool readOnly = (item.Attributes & FilesystemItemAttributes.ReadOnly) != 0;
			string permissions = directory ? (readOnly ? "dr-xr-xr-x" : "drwxr-xr-x") : (readOnly ? "-r--r--r--" : "-rw-r--r--");
			DateTime modified = ToUtc(item.Modified);
			// Entries within 180 days of now, in either direction, show the time and others show
			// the year; the double space keeps both forms the same width.
			string date = Math.Abs((now - modified).TotalDays) < 180
				? modified.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture)
				: modified.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture);
			// Owner and group are the logged-in user's name and group, and the name is reused when
			// the group is empty.
			string owner = user.Name;
			string group = string.IsNullOrEmpty(user.Group) ? owner : user.Group;
			// The size is right-aligned in 12 columns, and directories show 0.
			return string.Format(CultureInfo.InvariantCulture, "{0} 1 {1} {2} {3,12} {4} {5}", permissions, owner, group, directory ? 0 : item.Length, date, item.Name);
		}

		/// <summary>MLSD/MLST facts (RFC 3659), each followed by ';'.</summary>
		private string FormatFacts(FilesystemItem item)
		{
			// Directories have no size fact. The perm letters follow RFC 3659: files get r w a d f
			// and read-only files only r; directories get f l c d m p e and read-only ones only e
			// and l.
			bool directory = item.Type == ItemType.Directory;
			bool readOnly = (item.Attributes & FilesystemItemAttributes.ReadOnly) != 0;
			StringBuilder sb = new StringBuilder();
			sb.Append("type=").Append(directory ? "dir" : "file").Append(';');
			if (!directory)
			{
				sb.Append("size=").Append(item.Length.ToString(CultureInfo.InvariantCulture)).Append(';');
			}
			sb.Append("modify=").Append(FormatMachineTime(item.Modified)).Append(';');
			sb.Append("perm=").Append(directory ? (readOnly ? "el" : "flcdmpe") : (readOnly ? "r" : "rwadf")).Append(';');
			return sb.ToString();
		}

		private static DateTime ToUtc(DateTime time)
		{
			// Local times are converted, while Utc and Unspecified values are used as they are, so
			// an Unspecified time is taken to be UTC already.
			return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
		}

		private static string FormatMachineTime(DateTime time)
		{
			// Fourteen digits with no separators, year first, as used by MDTM and the modify fact.
			return ToUtc(time).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Answers over the control connection without a data connection; the facts line starts
		/// with one space and names the full resolved path, not just the item name.
		/// </summary>
		private async Task MachineStatusAsync(string argument)
		{
			string path = Resolve(argument);
			FilesystemItem item = GetItem(path);
			FtpReplyLines lines = new FtpReplyLines();
			lines.Add("Listing " + path);
			lines.Add(" " + FormatFacts(item) + " " + path);
			lines.Add("End");
			await ReplyAsync("250", lines).ConfigureAwait(false);
		}

		/// <summary>
		/// Reached only with no transfer running; a bare STAT during a transfer is answered in
		/// ProcessLineAsync.
		/// </summary>
		private async Task StatusAsync(string argument)
		{
			FtpReplyLines lines = new FtpReplyLines();
			if (argument.Length == 0)
			{
				lines.Add("FTP server status:");
				lines.Add(" Connected to " + RemoteEndPoint);
				// user is non-null here, because STAT is refused before login.
				lines.Add(" Logged in as " + user.Name);
				lines.Add(" TYPE: " + (binaryType ? "BINARY" : "ASCII") + ", STRUcture: File, MODE: Stream");
				lines.Add(" Control connection: " + (Secure ? controlTls.Cipher.ToString() : "plain") + ", data connections: " + (dataProtected ? "protected" : "plain"));
				lines.Add("End of status");
				await ReplyAsync("211", lines).ConfigureAwait(false);
				return;
			}

			// With an argument, STAT lists in ls -l form over the control connection with 213, and
			// list options are stripped whatever FtpAllowListOptions says.
			string path = Resolve(StripListOptions(argument));
			FilesystemItem target = GetItem(path);
			List<FilesystemItem> items = target.Type == ItemType.Directory ? ReadDirectory(path) : new List<FilesystemItem> { target };
			DateTime now = DateTime.UtcNow;
			lines.Add("Status of " + path + ":");
			foreach (FilesystemItem item in items)
			{
				lines.Add(FormatLong(item, now));
			}
			lines.Add("End of status");
			await ReplyAsync("213", lines).ConfigureAwait(false);
		}

		#endregion

		#region File transfers

		private async Task RetrieveAsync(string argument, long offset)
		{
			// With FtpSetRestartPointOnlyForStor set, a REST offset is ignored for downloads,
			// which then start at byte 0.
			if (settings.FtpSetRestartPointOnlyForStor)
			{
				offset = 0;
			}
			string path = Resolve(argument);
			FilesystemItem item = GetItem(path);
			if (item.Type != ItemType.File)
			{
				await ReplyAsync("550", argument + ": Not a regular file.").ConfigureAwait(false);
				return;
			}
			if (!await CheckDataProtectionAsync().ConfigureAwait(false))
			{
				return;
			}

			// The file is opened before 150 is sent; if no data connection is ready, onFailure
			// closes it again.
			IAsyncFileServerFile file = fileSystem.OpenFileAsync(path, OpenModeKind.Open, NodeContentAccess.Read);
			if (offset > 0)
			{
				file.Seek(FileSeekOrigin.Begin, offset);
			}
			// binaryType is copied so that the transfer body, which runs beside the command loop,
			// keeps the type that was in force when RETR came.
			bool binary = binaryType;
			await StartTransferAsync("Opening data connection for " + argument + ".", async (stream, cancel) =>
			{
				bool success = false;
				try
				{
					byte[] buffer = new byte[BufferSize];
					// ASCII output can at most double in size, when every byte is an LF, so a
					// buffer of twice the read size always fits.
					byte[] converted = binary ? null : new byte[BufferSize * 2];
					bool lastWasCr = false;
					int read;
					while ((read = await file.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
					{
						if (binary)
						{
							await WriteDataAsync(stream, buffer, 0, read, cancel).ConfigureAwait(false);
						}
						else
						{
							int length = ToNetworkAscii(buffer, read, converted, ref lastWasCr);
							await WriteDataAsync(stream, converted, 0, length, cancel).ConfigureAwait(false);
						}
					}
					success = true;
				}
				finally
				{
					await file.CloseAsync(success).ConfigureAwait(false);
				}
			}, () => file.CloseAsync(false)).ConfigureAwait(false);
		}

		private async Task StoreAsync(string argument, long offset, bool append, bool unique)
		{
			// The protection check runs before the file is opened, so a refused STOR creates or
			// truncates nothing.
			if (!await CheckDataProtectionAsync().ConfigureAwait(false))
			{
				return;
			}
			string path;
			IAsyncFileServerFile file;
			if (unique)
			{
				path = UniquePath(argument);
				file = fileSystem.OpenFileAsync(path, OpenModeKind.CreateNew, NodeContentAccess.Write);
			}
			else
			{
				path = Resolve(argument);
				// REST n then STOR writes from n on; APPE writes at the end. Otherwise the file is
				// replaced.
				file = fileSystem.OpenFileAsync(path, append || offset > 0 ? OpenModeKind.OpenOrCreate : OpenModeKind.Create, NodeContentAccess.Write);
				if (append)
				{
					file.Seek(FileSeekOrigin.End, 0);
				}
				else if (offset > 0)
				{
					file.Seek(FileSeekOrigin.Begin, offset);
				}
			}

			bool binary = binaryType;
			// STOU sends 150 with "FILE: " and the bare generated name, for example "FILE:
			// report.2"; the other stores repeat the argument.
			string text = unique ? "FILE: " + path.Substring(path.LastIndexOf('/') + 1) : "Opening data connection for " + argument + ".";
			await StartTransferAsync(text, async (stream, cancel) =>
			{
				bool success = false;
				try
				{
					byte[] buffer = new byte[BufferSize];
					// Binary writes straight from the read buffer; ASCII needs one extra byte for
					// a CR held back from the previous block.
					byte[] converted = binary ? buffer : new byte[BufferSize + 1];
					bool pendingCr = false;
					int read;
					while ((read = await ReadDataAsync(stream, buffer, cancel).ConfigureAwait(false)) > 0)
					{
						int length = binary ? read : FromNetworkAscii(buffer, read, converted, ref pendingCr);
						await file.WriteAsync(converted, 0, length).ConfigureAwait(false);
					}
					success = true;
				}
				finally
				{
					await file.CloseAsync(success).ConfigureAwait(false);
				}
			}, () => file.CloseAsync(false)).ConfigureAwait(false);
		}

		/// <summary>A name for STOU that does not exist yet: the argument (or "file") with .1, .2, ... added.</summary>
		private string UniquePath(string argument)
		{
			// Example: with "report" and "report.1" present, "STOU report" gives "report.2"; an
			// empty argument starts from "file".
			string basePath = Resolve(string.IsNullOrEmpty(argument) ? "file" : argument);
			string path = basePath;
			for (int i = 1; fileSystem.GetItemInfo(path) != null; i++)
			{
				path = basePath + "." + i.ToString(CultureInfo.InvariantCulture);
			}
			return path;
		}

		/// <summary>ASCII download: bare LF becomes CRLF.</summary>
		private static int ToNetworkAscii(byte[] source, int count, byte[] target, ref bool lastWasCr)
		{
			// lastWasCr carries across blocks, so a CRLF split between two reads does not get a
			// second CR. Example: "a\nb" gives "a\r\nb", while "a\r\nb" stays as it is.
			int length = 0;
			for (int i = 0; i < count; i++)
			{
				byte b = source[i];
				if (b == '\n' && !lastWasCr)
				{
					target[length++] = (byte)'\r';
				}
				target[length++] = b;
				lastWasCr = b == '\r';
			}
			return length;
		}

		/// <summary>ASCII upload: CRLF becomes the local line break where that is LF.</summary>
		private static int FromNetworkAscii(byte[] source, int count, byte[] target, ref bool pendingCr)
		{
			// On systems whose line break is not LF, the data is copied unchanged, CRLF included.
			if (Environment.NewLine != "\n")
			{
				Buffer.BlockCopy(source, 0, target, 0, count);
				return count;
			}
			// A CR at the end of the previous block was held back; it is only dropped before LF.
			int length = 0;
			if (pendingCr && source[0] != '\n')
			{
				target[length++] = (byte)'\r';
			}
			pendingCr = false;
			for (int i = 0; i < count; i++)
			{
				byte b = source[i];
				// A CR is dropped before an LF, and a CR that ends the block is held in pendingCr
				// until the next block's first byte decides. Example: "a\r\nb" gives "a\nb", while
				// a lone CR as in "a\rb" stays.
				if (b == '\r' && (i + 1 == count || source[i + 1] == '\n'))
				{
					pendingCr = i + 1 == count;
					continue;
				}
				target[length++] = b;
			}
			return length;
		}

		private async Task<bool> CheckDataProtectionAsync()
		{
			// 521 is sent only when data is unprotected, the policy is Required and the SSL mode
			// is anything but None; with None, transfers go on in plain text.
			if (!dataProtected && settings.FtpDataProtection == FtpProtection.Required && sslMode != SslMode.None)
			{
				await ReplyAsync("521", "Data connections must be protected; use PROT P.").ConfigureAwait(false);
				return false;
			}
			return true;
		}

		#endregion

		#region Data connections

		private async Task PassiveAsync(bool extended)
		{
			// Each PASV or EPSV replaces any earlier listener and PORT target, so the last of
			// these commands decides how the next transfer connects.
			ClosePassiveListener();
			activeEndPoint = null;

			IPAddress localAddress = ((IPEndPoint)LocalEndPoint).Address;
			// An IPv4 client on a dual-stack socket appears as a mapped IPv6 address; unmapping it
			// lets PASV report four bytes.
			if (localAddress.IsIPv4MappedToIPv6)
			{
				localAddress = localAddress.MapToIPv4();
			}
			if (!extended && localAddress.AddressFamily != AddressFamily.InterNetwork)
			{
				await ReplyAsync("425", "PASV needs IPv4; use EPSV.").ConfigureAwait(false);
				return;
			}

			Socket listener = Listen(localAddress);
			if (listener == null)
			{
				await ReplyAsync("425", "No free port for a data connection.").ConfigureAwait(false);
				return;
			}
			passiveListener = listener;
			// The port is read back from the socket, which matters when no range is set and the
			// system picked the port.
			int port = ((IPEndPoint)listener.LocalEndPoint).Port;

			if (extended)
			{
				// EPSV gives only the port, for example "(|||50000|)"; no address is sent.
				await ReplyAsync("229", "Entering Extended Passive Mode (|||" + port + "|)").ConfigureAwait(false);
				return;
			}

			// FtpServerAddress changes only the address announced; the listener stays bound to the
			// local address.
			IPEndPoint reported = new IPEndPoint(settings.FtpServerAddress ?? localAddress, port);
			Func<FtpGetServerEndPointArgs, Task> callback = settings.FtpGetServerEndPoint;
			if (callback != null)
			{
				FtpGetServerEndPointArgs args = new FtpGetServerEndPointArgs(session, reported);
				Task task;
				using (session.SetCurrent())
				{
					task = callback(args);
				}
				if (task != null)
				{
					await task.ConfigureAwait(false);
				}
				// A callback that leaves EndPoint null keeps the endpoint that was going to be
				// announced.
				reported = args.EndPoint ?? reported;
			}
			byte[] address = reported.Address.GetAddressBytes();
			// The port is sent as two bytes, high byte first: 50000 becomes 195,80, since 195 *
			// 256 + 80 = 50000.
			await ReplyAsync("227", string.Format(CultureInfo.InvariantCulture, "Entering Passive Mode ({0},{1},{2},{3},{4},{5}).", address[0], address[1], address[2], address[3], reported.Port >> 8, reported.Port & 0xFF)).ConfigureAwait(false);
		}

		/// <summary>Listens on the given address at a port of FtpDataPortRange (any port without one).</summary>
		private Socket Listen(IPAddress address)
		{
			// With MinPort 50000 and MaxPort 50009, count is 10 and the search starts at a random
			// offset; start 7 tries 50007, 50008, 50009, 50000 and so on, each port once. Without
			// a range, a single attempt binds port 0 and the system picks the port.
			PortRange range = settings.FtpDataPortRange;
			int first = range == null ? 0 : range.MinPort;
			int count = range == null ? 1 : range.MaxPort - range.MinPort + 1;
			int start = Random.Shared.Next(count);
			for (int i = 0; i < count; i++)
			{
				int port = range == null ? 0 : first + (start + i) % count;
				Socket listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					listener.Bind(new IPEndPoint(address, port));
					// A backlog of 1, since a data listener takes a single connection.
					listener.Listen(1);
					return listener;
				}
				catch (SocketException)
				{
					// A port that cannot be bound is skipped; if every port fails, the null result
					// makes the caller reply 425.
					listener.Close();
				}
			}
			return null;
		}

		private void ClosePassiveListener()
		{
			// Exchange takes the field atomically, so a listener goes either to one transfer or to
			// Close.
			Socket listener = Interlocked.Exchange(ref passiveListener, null);
			listener?.Close();
		}

		private async Task ActiveAsync(IPEndPoint endPoint)
		{
			if (endPoint == null)
			{
				await ReplyAsync("501", "Syntax error in parameters or arguments.").ConfigureAwait(false);
				return;
			}
			// PORT and EPRT drop a waiting passive listener, so the next transfer connects out.
			ClosePassiveListener();
			activeEndPoint = endPoint;
			await ReplyAsync("200", "Command okay.").ConfigureAwait(false);
		}

		/// <summary>PORT h1,h2,h3,h4,p1,p2.</summary>
		private static IPEndPoint ParsePort(string argument)
		{
			// Example: "h1,h2,h3,h4,195,80" gives port 195 * 256 + 80 = 50000. byte.TryParse
			// rejects signs and values above 255, so each field stays within one byte.
			string[] parts = argument.Trim().Split(',');
			if (parts.Length != 6)
			{
				return null;
			}
			byte[] values = new byte[6];
			for (int i = 0; i < 6; i++)
			{
				if (!byte.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out values[i]))
				{
					return null;
				}
			}
			return new IPEndPoint(new IPAddress(new[] { values[0], values[1], values[2], values[3] }), values[4] << 8 | values[5]);
		}

		/// <summary>EPRT |1|address|port| (2 for IPv6); the first character is the delimiter.</summary>
		private static IPEndPoint ParseExtendedPort(string argument)
		{
			// The first character is the delimiter, so "|2|address|50000|" splits into five parts
			// whose first and last parts are empty; the protocol must be 1 or 2 and the port
			// between 1 and 65535.
			argument = argument.Trim();
			if (argument.Length < 2)
			{
				return null;
			}
			string[] parts = argument.Split(argument[0]);
			IPAddress address;
			int port;
			if (parts.Length != 5 || (parts[1] != "1" && parts[1] != "2") ||
				!IPAddress.TryParse(parts[2], out address) ||
				!int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
			{
				return null;
			}
			return new IPEndPoint(address, port);
		}

		private CancellationTokenSource CreateDataTimeout()
		{
			// The caller owns and disposes the source; with a limit of 0 or less no timer is set,
			// so only an explicit Cancel ends the wait.
			CancellationTokenSource cts = new CancellationTokenSource();
			long idle = settings.FtpDataTransferMaxIdleDurationMilliseconds;
			if (idle > 0)
			{
				cts.CancelAfter(TimeSpan.FromMilliseconds(idle));
			}
			return cts;
		}

		/// <summary>
		/// Replies 150, opens the data connection (passive or active, with TLS under PROT P) and
		/// runs the body on it beside the command loop. The final reply is 226, or 425/426/451/550
		/// on failure. onFailure runs when the connection could not be opened.
		/// </summary>
		private async Task StartTransferAsync(string text, Func<Stream, CancellationTokenSource, Task> body, Func<Task> onFailure = null)
		{
			// The passive listener is taken here, so each transfer needs its own PASV or EPSV,
			// while a PORT target stays for later transfers.
			Socket listener = Interlocked.Exchange(ref passiveListener, null);
			IPEndPoint active = activeEndPoint;
			if (listener == null && active == null)
			{
				await ReplyAsync("425", "Use PASV, EPSV, PORT or EPRT first.").ConfigureAwait(false);
				if (onFailure != null)
				{
					await onFailure().ConfigureAwait(false);
				}
				return;
			}
			// 150 is sent before connecting; the final reply comes later from RunTransferAsync.
			await ReplyAsync("150", text).ConfigureAwait(false);

			CancellationTokenSource cancel = CreateDataTimeout();
			transferCancel = cancel;
			transferAborted = false;
			// Not awaited, so the command loop returns to reading lines, which is how ABOR and
			// STAT reach the running transfer; other commands await this task in ProcessLineAsync.
			transfer = RunTransferAsync(listener, active, body, onFailure, cancel);
		}

		private async Task RunTransferAsync(Socket listener, IPEndPoint active, Func<Stream, CancellationTokenSource, Task> body, Func<Task> onFailure, CancellationTokenSource cancel)
		{
			Socket data = null;
			Stream stream = null;
			TlsSocket tls = null;
			bool opened = false;
			string code = "226";
			string text = "Transfer complete.";
			try
			{
				if (listener != null)
				{
					// The listener is closed as soon as one connection is accepted or the accept
					// fails; the cancel token bounds the wait by the data idle limit.
					using (listener)
					{
						data = await listener.AcceptAsync(cancel.Token).ConfigureAwait(false);
					}
				}
				else
				{
					data = new Socket(active.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					await data.ConnectAsync(active, cancel.Token).ConfigureAwait(false);
				}
				// true: the stream owns the data socket; the finally block still closes both.
				stream = new NetworkStream(data, true);
				if (dataProtected)
				{
					tls = new TlsSocket(stream);
					CertificateChain clientChain = ClientCertificateChain;
					// Credentials are matched only when the client showed a certificate on the
					// control connection and FtpRequireCredentialsMatch is set; the two leaf
					// thumbprints must then be equal.
					bool matchCredentials = clientChain != null && settings.FtpRequireCredentialsMatch;
					await tls.AuthenticateAsServerAsync(chains[0], settings.TlsParameters, matchCredentials, cancel.Token).ConfigureAwait(false);
					if (matchCredentials && (tls.RemoteChain == null || tls.RemoteChain.LeafCertificate.Thumbprint != clientChain.LeafCertificate.Thumbprint))
					{
						// Thrown before opened is set, so the client gets 425 for this, as for a
						// failed handshake.
						throw new FtpSessionException("Data connection credentials do not match the control connection.", false);
					}
					stream = tls.Stream;
				}
				opened = true;
				// Infinite stops the opening timer; from here on, each read or write restarts it
				// through RestartIdleTimer.
				cancel.CancelAfter(Timeout.InfiniteTimeSpan);
				await body(stream, cancel).ConfigureAwait(false);
				try
				{
					if (tls != null)
					{
						await tls.ShutdownAsync().ConfigureAwait(false);
					}
					// Shutting down the send side tells the client that the data has ended, before
					// the socket is closed.
					data.Shutdown(SocketShutdown.Send);
				}
				catch (Exception ex) when (ex is IOException || ex is SocketException)
				{
					// After an upload the client may close first; the data is complete anyway.
				}
			}
			catch (Exception ex)
			{
				// Checked first, so a cancellation caused by ABOR or disposal is never reported as
				// an idle timeout: ABOR cancels the token, the body throws
				// OperationCanceledException, and the client gets this text instead.
				if (transferAborted || closing)
				{
					code = "426";
					text = "Connection closed; transfer aborted.";
				}
				else if (!opened)
				{
					code = "425";
					text = "Cannot open data connection.";
				}
				else if (ex is FilesystemException || ex is FtpSessionException)
				{
					// Errors from the file system or a session rule after the connection opened
					// send their own text to the client.
					code = "550";
					text = ex.Message;
				}
				else if (ex is OperationCanceledException)
				{
					code = "426";
					text = "Data connection idle timeout; transfer aborted.";
				}
				else if (ex is IOException || ex is SocketException)
				{
					code = "426";
					text = "Connection closed; transfer aborted.";
				}
				else
				{
					code = "451";
					text = "Transfer failed: local error in processing.";
					Log(LogLevel.Info, "Transfer failed: {0}", ex);
				}
				// onFailure is for files opened before the connection; once the connection has
				// opened, the body's own finally closes them instead.
				if (!opened && onFailure != null)
				{
					try
					{
						await onFailure().ConfigureAwait(false);
					}
					catch (Exception)
					{
						// the transfer already failed
					}
				}
			}
			finally
			{
				// Closed from TLS down to the socket, whether the transfer ended well or not.
				tls?.Close();
				stream?.Dispose();
				data?.Close();
			}

			// During disposal no reply is sent, as the control connection is going away.
			if (!closing)
			{
				try
				{
					await ReplyAsync(code, text).ConfigureAwait(false);
				}
				catch (Exception)
				{
					// the control connection is gone; the command loop ends the session
				}
			}
		}

		/// <summary>Each read or write must finish within the data idle limit.</summary>
		private async Task WriteDataAsync(Stream stream, byte[] buffer, int offset, int count, CancellationTokenSource cancel)
		{
			// The timer restarts before each operation, so the limit bounds a single stalled read
			// or write, not the whole transfer; updating LastActivity also keeps the command
			// loop's idle check from firing.
			RestartIdleTimer(cancel);
			await stream.WriteAsync(buffer, offset, count, cancel.Token).ConfigureAwait(false);
			LastActivity = DateTime.UtcNow;
		}

		private async Task<int> ReadDataAsync(Stream stream, byte[] buffer, CancellationTokenSource cancel)
		{
			RestartIdleTimer(cancel);
			int read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token).ConfigureAwait(false);
			LastActivity = DateTime.UtcNow;
			return read;
		}

		private void RestartIdleTimer(CancellationTokenSource cancel)
		{
			long idle = settings.FtpDataTransferMaxIdleDurationMilliseconds;
			if (idle > 0)
			{
				cancel.CancelAfter(TimeSpan.FromMilliseconds(idle));
			}
		}

		private async Task AbortAsync()
		{
			// With nothing running, ABOR still drops a waiting passive listener and answers 225.
			if (transfer.IsCompleted)
			{
				ClosePassiveListener();
				await ReplyAsync("225", "No transfer to abort.").ConfigureAwait(false);
				return;
			}
			// The flag is set before Cancel, so the failing transfer picks the aborted 426 text.
			transferAborted = true;
			transferCancel?.Cancel();
			// The transfer answers 426 first.
			await transfer.ConfigureAwait(false);
			// This 226 follows the transfer's 426, because the transfer task was awaited first.
			await ReplyAsync("226", "ABOR command successful.").ConfigureAwait(false);
		}

		#endregion
	}
}
