/*
 * Runs one shell or exec session over a bound channel. The constructor fills the session
 * environment from the context and checks the home directory against the file system, falling back
 * to "/" when it is missing. InitializeCoreAsync binds the channel once and picks the command runner (_init),
 * and StartCoreAsync then starts RunCommandProcessing in the background. The output and error streams are
 * created lazily under _stdInGate, while the read stream is owned from construction. StopCoreAsync tears
 * down in a fixed order: the child command, the runner (with a grace period and then
 * cancellation), the command token, the streams, and finally the channel close carrying
 * _exitStatus.
 */
namespace dalvino
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Rebex.Net.Servers;
	using Rebex;
	using Rebex.IO;
	using Rebex.Net;

	internal class ShellSubsystem : SshChannelSubsystem, ISessionContext
	{
		/// <summary>
		/// Milliseconds StopCoreAsync waits for the processing task after calling Complete on the runner,
		/// before it cancels the processing token.
		/// </summary>
		private const int _shellTerminationDelay = 1000;
		private const string LocMsg_ShellNotInitialized = "IOutgoingChannel is not set. Call InitializeAsync first.";
		private const string LocMsg_InvalidLifecycleForShellStop = "Invalid lifecycle. Shell stop requested.";
		private const string LocMsg_ShellAlreadyInitialized = "Invalid lifecycle. Shell already initialized.";

		/// <summary>
		/// Guards the lazy creation of both write streams and the snapshot of all three streams in
		/// StopCoreAsync.
		/// </summary>
		private readonly object _stdInGate;
		private readonly string _environmentString;
		private readonly IServerContext _context;
		private readonly ShellType _shellType;
		private readonly SshChannelReadStream _readStream;
		private SshChannelWriteStream _stdin;
		private SshChannelWriteStream _stdErr;
		private PseudoTerminal _terminalSettings;
		/// <summary>
		/// Starts as _shellProcTaskCanceled, an already completed task with a null result. If StartCoreAsync
		/// never ran, StopCoreAsync sees IsCompleted and skips waiting.
		/// </summary>
		private Task<int?> _shellProcTask;
		private IPendingOperation _init;
		/// <summary>
		/// Command currently run by Wait or WaitAsync, cleared in their finally blocks; StopCoreAsync stops it
		/// before the runner.
		/// </summary>
		private IPendingOperation _childInit;
		private string _terminal;
		private int _columns;
		private int _rows;
		private readonly IFileSystemProvider _vfs;
		private string _currentDirectory;
		private readonly ConcurrentDictionary<string, string> _environment;
		/// <summary>
		/// Cancels the whole processing task, while _instopSourceCommand below cancels only nested
		/// commands. StopCoreAsync always cancels the command source, so any later Wait call throws at its
		/// token check.
		/// </summary>
		private readonly CancellationTokenSource _iostopSourceShellProc;
		private readonly CancellationTokenSource _instopSourceCommand;
		/// <summary>
		/// Written only in RunCommandProcessing's finally. It stays null when the run was canceled
		/// or failed, and is passed as-is to CloseAsync on close.
		/// </summary>
		private int? _exitStatus;
		private readonly OneShotLatch _outWriteState;
		private IOutgoingChannel _channel;

		/// <summary>
		/// Creates the read stream itself, so the private constructor always receives a non-null
		/// stream to own.
		/// </summary>
		public ShellSubsystem(IServerContext context, ShellType shellType, string environment, IPendingOperation init = null)
			: this(context, shellType, environment, new SshChannelReadStream(131072, null, ChannelStreamOptions.QuietWhenStopped | ChannelStreamOptions.NotifyDataConsumed), init)
		{
		}

		private ShellSubsystem(IServerContext context, ShellType shellType, string environment, SshChannelReadStream readStream = null, IPendingOperation init = null)
			: base(readStream, ContextLogWriter.CreateLogger(context))
		{
			_stdInGate = new object();

			_readStream = readStream;
			_readStream.SetOwner(this);

			_environment = new ConcurrentDictionary<string, string>();

			_context = context;

			_environmentString = environment;

			_shellType = shellType;

			// A context that supplies no file system gets an EmptyFileSystem instance instead.
			_vfs = context.GetFileSystem();
			if (_vfs == null)
			{
				_vfs = new EmptyFileSystem();
			}

			_currentDirectory = context.GetGreeting();
			// HOME is set before the directory check, so it keeps the configured path even when
			// the working directory falls back.
			_environment["HOME"] = _currentDirectory;
			FilesystemItem dir = _vfs.GetItemInfo(_currentDirectory);
			// A lookup that returns null or a non-directory moves the working directory to "/",
			// unless it already is "/".
			if (dir == null || dir.Type != Rebex.IO.ItemType.Directory)
			{
				if (_currentDirectory != "/")
				{
					_vfs.GetItemInfo("/");
					_currentDirectory = "/";
				}
			}

			_environment["USER"] = _context.ServerName;
			_environment["SHELL"] = _context.GetOption<string>(ShellEnvironmentValue.Name, "bash"); // "$SHELL: The file name of the user's login shell.  If this is unset, the program substitutes the value of the 'pw_shell' database field..."
			_environment["HOSTNAME"] = context.GetOption<string>(ShellEnvironmentValue.HostName, "localhost"); // "$HOSTNAME: The host name of this machine."
			// PWD holds the value after fallback: a configured "/home/x" that does not exist gives
			// HOME "/home/x" and PWD "/".
			_environment["PWD"] = _currentDirectory; // 'The PWD variable contains the name of the current working directory; it is set by the cd built-in command in bash'
			_environment["OSTYPE"] = context.GetOption<string>(ShellEnvironmentValue.SystemType, "Rebex Virtual Shell");
			_environment["OSVERSION"] = context.GetOption<string>(ShellEnvironmentValue.SystemVersion, "1.0");

			_iostopSourceShellProc = new CancellationTokenSource();
			_instopSourceCommand = new CancellationTokenSource();
			_shellProcTask = _shellProcTaskCanceled;
			_outWriteState = new OneShotLatch();
			_outWriteState.TryClaim();
			_init = init;
		}

		public override string Name { get { return "shell"; } }
		public override Type OwnerType { get { return GetType(); } }
		public IOutgoingChannel Channel { get { return _channel; } }
		/// <summary>
		/// Awaits the channel's AdjustWindowAsync only once a channel is bound; before InitializeCoreAsync it does nothing.
		/// </summary>
		protected override async Task OnDataConsumedCoreAsync()
		{
			IOutgoingChannel thisChannel = _channel;
			if (thisChannel != null)
			{
				await TaskUtils.ConfigureAwait(thisChannel.AdjustWindowAsync(), false);
			}
		}

		/// <summary>
		/// May run before InitializeCoreAsync. In that case _terminalSettings is still null and nothing is
		/// pushed, but InitializeCoreAsync later creates the settings because _terminal is set.
		/// </summary>
		protected override void SetTerminalCore(string terminal, int columns, int rows)
		{
			_terminal = terminal;
			_columns = columns;
			_rows = rows;

			PushTerminalSettings();
		}

		/// <summary>
		/// TERM, COLUMNS and ROWS enter the environment only once terminal settings exist, so a
		/// session without a terminal never has them.
		/// </summary>
		private void PushTerminalSettings()
		{
			PseudoTerminal thisTerminal = _terminalSettings;
			if (thisTerminal != null)
			{
				thisTerminal.SetTerminal(_terminal, _columns, _rows);
				_environment["TERM"] = _terminal;
				_environment["COLUMNS"] = _columns.ToString();
				_environment["ROWS"] = _rows.ToString();
			}
		}

		/// <summary>
		/// Allowed once per instance; a second call throws. A null subsystem means an interactive
		/// shell, otherwise it is an exec of that text. An ShellInterpreter runner is created only when no
		/// init was passed to the constructor.
		/// </summary>
		protected override Task InitializeCoreAsync(IOutgoingChannel channel, string subsystem)
		{
			if (_channel != null)
			{
				throw new InvalidOperationException(LocMsg_ShellAlreadyInitialized);
			}

			_channel = channel;
			_environment["SSH_CLIENT"] = channel.ClientSoftwareIdentifier;

			if (_init == null)
			{
				if (subsystem == null)
				{
					_context.Log(Rebex.LogLevel.Debug, "Starting 'shell' subsystem.");
				}
				else
				{
					_context.Log(Rebex.LogLevel.Debug, "Starting 'exec' subsystem for: {0}.", subsystem);
				}

				_init = new ShellInterpreter(this, _context, subsystem);
			}
			if (_terminal != null)
			{
				_terminalSettings = new PseudoTerminal(this);
				PushTerminalSettings();
			}

			return TaskEx.Completed;
		}

		/// <summary>
		/// Requires InitializeCoreAsync to have bound a channel and StopGuard.IsClaimed to be false. It replaces the
		/// completed placeholder task with the running processing task.
		/// </summary>
		protected override Task StartCoreAsync()
		{
			if (_channel == null)
			{
				throw new InvalidOperationException(LocMsg_ShellNotInitialized);
			}
			if (StopGuard.IsClaimed)
			{
				throw new InvalidOperationException(LocMsg_InvalidLifecycleForShellStop);
			}

			_shellProcTask = TaskEx.Run<int?>(DoShellProcessingAsync);

			return TaskEx.Completed;
		}

		private static readonly Task<int?> _shellProcTaskCanceled = TaskEx.FromResult<int?>(null);

		private Task<int?> DoShellProcessingAsync()
		{
			return RunCommandProcessing(_iostopSourceShellProc.Token);
		}

		bool ISessionContext.IsSecure { get { return StopGuard.IsClaimed; } }

		/// <summary>
		/// Refused once StopGuard.IsClaimed is set, the same flag exposed through IsSecure.
		/// </summary>
		Stream ISessionContext.OpenInput()
		{
			if (StopGuard.IsClaimed)
			{
				throw new InvalidOperationException(LocMsg_InvalidLifecycleForShellStop);
			}

			return _readStream;
		}

		/// <summary>
		/// Double-checked creation: the unlocked check skips the lock after the first call, and the
		/// check inside the lock makes concurrent first callers share one instance. Both write
		/// streams share _outWriteState and differ only in their last argument.
		/// </summary>
		Stream ISessionContext.OpenOutput()
		{
			if (_stdin == null)
			{
				lock (_stdInGate)
				{
					IOutgoingChannel thisChannel = _channel;
					if (thisChannel == null)
					{
						throw new InvalidOperationException(LocMsg_ShellNotInitialized);
					}
					if (StopGuard.IsClaimed)
					{
						throw new InvalidOperationException(LocMsg_InvalidLifecycleForShellStop);
					}

					if (_stdin == null)
					{
						_stdin = new SshChannelWriteStream(thisChannel, this, _outWriteState, ChannelStreamOptions.QuietWhenStopped, -1);
					}
				}
			}

			return _stdin;
		}

		Stream ISessionContext.OpenError()
		{
			if (_stdErr == null)
			{
				lock (_stdInGate)
				{
					IOutgoingChannel thisChannel = _channel;
					if (thisChannel == null)
					{
						throw new InvalidOperationException(LocMsg_ShellNotInitialized);
					}
					if (StopGuard.IsClaimed)
					{
						throw new InvalidOperationException(LocMsg_InvalidLifecycleForShellStop);
					}

					if (_stdErr == null)
					{
						_stdErr = new SshChannelWriteStream(thisChannel, this, _outWriteState, ChannelStreamOptions.QuietWhenStopped, 1);
					}
				}
			}

			return _stdErr;
		}

		protected override async Task StopCoreAsync(StopReason options)
		{
			// Stop the running command (if any).
			IPendingOperation thisInit = _init;
			// Both runners are read once here, so Wait clearing _childInit during teardown does
			// not change what gets stopped.
			IPendingOperation childInit = _childInit;
			if (childInit != null)
			{
				try
				{
					// Failures here are logged and reported through ReportError but never stop the rest
					// of the teardown.
					childInit.Cancel();
				}
				catch (Exception ex)
				{
					_context.Log(Rebex.LogLevel.Error, "Shell.DoStopSshChannelSubsystemCore encountered an error: {0}", ex);
					_context.ReportError(_channel, ex);
				}
			}

			// Stop the init task.
			if (options != StopReason.ProcessingEnded && thisInit != null)
			{
				try
				{
					// This block is skipped for StopReason.ProcessingEnded, the option RunCommandProcessing
					// passes to DoStopAsync when it ends.
					_init.Cancel();
				}
				catch (Exception ex)
				{
					_context.Log(Rebex.LogLevel.Error, "Shell.DoStopSshChannelSubsystemCore encountered an error: {0}", ex);
					_context.ReportError(_channel, ex);
				}

				// Give the shell a moment to finish on its own.
				if (!_shellProcTask.IsCompleted)
				{
					try
					{
						// After Complete, waits at most _shellTerminationDelay through TaskWaitHelper.WithTimeout. A
						// timeout is only reported through ReportError, and cancellation follows either
						// way.
						_init.Complete();
						await TaskUtils.ConfigureAwait(TaskWaitHelper.WithTimeout(_shellProcTask, TimeSpan.FromMilliseconds(_shellTerminationDelay)), false);
					}
					catch (TimeoutException ex)
					{
						_context.ReportError(_channel, ex);
					}
					catch (Exception ex)
					{
						_context.Log(Rebex.LogLevel.Error, "Shell.DoStopSshChannelSubsystemCore encountered an error: {0}", ex);
						_context.ReportError(_channel, ex);
					}

					// Stop the shell processing task.
					try
					{
						// RunCommandProcessing catches OperationCanceledException, so this await
						// normally returns instead of throwing.
						_iostopSourceShellProc.Cancel();
						await TaskUtils.ConfigureAwait(_shellProcTask, false);
					}
					catch (Exception ex)
					{
						_context.Log(Rebex.LogLevel.Error, "Shell.DoStopSshChannelSubsystemCore encountered an error: {0}", ex);
						_context.ReportError(_channel, ex);
					}
				}
			}

			if (childInit != null)
			{
				try
				{
					// Runs after the runner has been handled; failures here are only logged.
					childInit.Complete();
				}
				catch (Exception ex)
				{
					_context.Log(Rebex.LogLevel.Error, "Shell.DoStopSshChannelSubsystemCore encountered an error: {0}", ex);
				}
			}

			// Stop the command execution task.
			_instopSourceCommand.Cancel();

			// Read the streams under the access gate.
			SshChannelReadStream inputStream;
			SshChannelWriteStream stdin;
			SshChannelWriteStream stderr;
			// Snapshot under the gate, so a write stream created concurrently is either fully seen
			// or not seen at all. Streams are then stopped in order: input, output, error.
			lock (_stdInGate)
			{
				inputStream = _readStream;
				stdin = _stdin;
				stderr = _stdErr;
			}

			if (inputStream != null)
			{
				try
				{
					await TaskUtils.ConfigureAwait(inputStream.StopIoAsync(), false);
				}
				catch (Exception ex)
				{
					_context.Log(Rebex.LogLevel.Error, "DoStopSshChannelSubsystemCore encountered an error: {0}", ex);
				}
			}

			if (stdin != null)
			{
				try
				{
					await TaskUtils.ConfigureAwait(stdin.StopIoAsync(), false);
				}
				catch (Exception ex)
				{
					_context.Log(Rebex.LogLevel.Error, "DoStopSshChannelSubsystemCore encountered an error: {0}", ex);
				}
			}

			if (stderr != null)
			{
				try
				{
					await TaskUtils.ConfigureAwait(stderr.StopIoAsync(), false);
				}
				catch (Exception ex)
				{
					_context.Log(Rebex.LogLevel.Error, "DoStopSshChannelSubsystemCore encountered an error: {0}", ex);
				}
			}

			IOutgoingChannel thisChannel = _channel;
			if (thisChannel != null)
			{
				try
				{
					int? exitStatus = _exitStatus;
					// Closes with the recorded exit status, which is null unless the runner
					// finished normally.
					await TaskUtils.ConfigureAwait(thisChannel.CloseAsync(exitStatus), false);
				}
				catch (Exception ex)
				{
					SshException sshException = ex as SshException;
					// An SshException with IsQuiet set is not logged.
					if (sshException == null || !sshException.IsQuiet)
					{
						_context.Log(Rebex.LogLevel.Error, "Error while closing SSH channel: {0}", ex);
					}
				}
			}
		}

		/// <summary>
		/// Runs base cleanup first, then disposes the token sources and any streams that were
		/// created.
		/// </summary>
		protected override async Task DisposeCoreAsync()
		{
			await TaskUtils.ConfigureAwait(base.DisposeCoreAsync(), false);

			_iostopSourceShellProc.Dispose();
			_instopSourceCommand.Dispose();

			SshChannelReadStream readStream = _readStream;
			if (readStream != null)
			{
				await TaskUtils.ConfigureAwait(readStream.DisposeAsync(), false);
			}

			SshChannelWriteStream stdOut = _stdin;
			if (stdOut != null)
			{
				await TaskUtils.ConfigureAwait(stdOut.DisposeAsync(), false);
			}

			SshChannelWriteStream stdErr = _stdErr;
			if (stdErr != null)
			{
				await TaskUtils.ConfigureAwait(stdErr.DisposeAsync(), false);
			}
		}

		/// <summary>
		/// Awaits Started, then starts the runner with the token and awaits its Result result. Any
		/// failure or cancellation leaves the status null. It then always calls DoStopAsync, so the
		/// session stops itself whenever the command ends.
		/// </summary>
		private async Task<int?> RunCommandProcessing(CancellationToken cancel)
		{
			_context.Log(Rebex.LogLevel.Debug, "Shell.RunProcessingLoopAsync started.");
			int? exitStatus = null;
			try
			{
				await TaskUtils.ConfigureAwait(Started, false);
				await TaskUtils.ConfigureAwait(TaskWaitHelper.WithCancellation(_init.WaitAsync(cancel), cancel), false);
				exitStatus = await TaskUtils.ConfigureAwait(TaskWaitHelper.WithCancellation<int>(_init.Result, cancel), false);
			}
			catch (OperationCanceledException)
			{
				_context.Log(Rebex.LogLevel.Debug, "Shell.RunProcessingLoopAsync canceled.");
			}
			catch (Exception ex)
			{
				_context.Log(Rebex.LogLevel.Error, "Shell.RunProcessingLoopAsync failed with error: {0}", ex);
				_context.ReportError(_channel, ex);
			}
			finally
			{
				// Set in finally so the success, cancel and failure paths all record a value.
				_exitStatus = exitStatus;
			}

			try
			{
				await TaskUtils.ConfigureAwait(DoStopAsync(StopReason.ProcessingEnded), false);
				_context.Log(Rebex.LogLevel.Debug, "Shell.RunProcessingLoopAsync finished.");
			}
			catch (Exception ex)
			{
				_context.Log(Rebex.LogLevel.Debug, "Shell.RunProcessingLoopAsync failed when calling Stop: {0}", ex);
				_context.ReportError(_channel, ex);
			}

			return exitStatus;
		}

		string ISessionContext.ClientAddress { get { return _environmentString; } }
		string ISessionContext.UserName { get { return _context.ServerName; } }
		Encoding ISessionContext.Encoding { get { return _context.GetEncoding(); } }
		/// <summary>
		/// The setter keeps PWD in step with the working directory.
		/// </summary>
		string ISessionContext.CurrentDirectory
		{
			get
			{
				return _currentDirectory;
			}
			set
			{
				_currentDirectory = value;
				_environment["PWD"] = value;
			}
		}

		IFileSystemProvider ISessionContext.FileSystem { get { return _vfs; } }
		IDictionary<string, string> ISessionContext.Variables { get { return _environment; } }
		PseudoTerminal ISessionContext.Transfer { get { return _terminalSettings; } }
		/// <summary>
		/// True once SetTerminalCore has supplied a terminal name.
		/// </summary>
		bool ISessionContext.IsAuthenticated { get { return _terminal != null; } }


		/// <summary>
		/// An Scp session answers true for every command line. Otherwise only the exact text "exit"
		/// does, so "exit " or "Exit" gives false.
		/// </summary>
		bool ISessionContext.IsEnabled(string commandLine)
		{
			if (_shellType == ShellType.Scp)
			{
				return true;
			}
			if (commandLine == "exit")
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Throws at once if either token is already canceled. A linked source is made only when ct
		/// can be canceled, and only that linked source is disposed. _childInit lets StopCoreAsync stop the
		/// command during teardown.
		/// </summary>
		async Task<int> ISessionContext.WaitAsync(IPendingOperation cmd, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			CancellationTokenSource linkedSource = _instopSourceCommand;
			linkedSource.Token.ThrowIfCancellationRequested();

			if (ct.CanBeCanceled)
			{
				linkedSource = CancellationTokenSource.CreateLinkedTokenSource(linkedSource.Token, ct);
			}

			try
			{
				_childInit = cmd;

				await TaskUtils.ConfigureAwait(cmd.WaitAsync(linkedSource.Token), false);
				return await TaskUtils.ConfigureAwait(TaskWaitHelper.WithCancellation<int>(cmd.Result, linkedSource.Token), false);
			}
			finally
			{
				if (linkedSource != _instopSourceCommand)
				{
					linkedSource.Dispose();
				}

				_childInit = null;
			}
		}

		/// <summary>
		/// Synchronous variant: calls Start, then blocks on the wait through TaskUtils.FireAndForget before
		/// reading Result. Only the session's command token can cancel the wait, and errors are
		/// logged and rethrown.
		/// </summary>
		int ISessionContext.Wait(IPendingOperation cmd)
		{
			try
			{
				CancellationTokenSource linkedSource = _instopSourceCommand;
				_childInit = cmd;

				cmd.Start();
				TaskUtils.FireAndForget(TaskWaitHelper.WithCancellation<int>(cmd.Result, linkedSource.Token));

				return TaskUtils.ForceSynchronous<int>(cmd.Result);
			}
			catch (Exception ex)
			{
				_context.Log(Rebex.LogLevel.Error, "Shell.Execute encountered an error: {0}", ex);
				throw;
			}
			finally
			{
				_childInit = null;
			}
		}

		void ISessionContext.ReportError(Exception exception)
		{
			_context.ReportError(_channel, exception);
		}

		void ISessionContext.Log(Rebex.LogLevel level, string text)
		{
			_context.Log(level, text);
		}

		/// <summary>
		/// Routes log writes into the context. CreateLogger builds the ObjectLogger passed to the base
		/// constructor, so a null context throws ArgumentNullException before any field is set.
		/// </summary>
		private class ContextLogWriter : Rebex.ILogWriter
		{
			public static ObjectLogger CreateLogger(IServerContext context)
			{
				if (context == null)
				{
					throw new ArgumentNullException("context");
				}

				return new ObjectLogger(typeof(ShellSubsystem), 0, new ShellSubsystem.ContextLogWriter(context));
			}

			private readonly IServerContext _context;
			private Rebex.LogLevel _level;

			private ContextLogWriter(IServerContext context)
			{
				this._context = context;
				// Level starts at Verbose, but neither Write method reads it; every level is
				// forwarded.
				Level = Rebex.LogLevel.Verbose;
			}

			public Rebex.LogLevel Level
			{
				get
				{
					return _level;
				}

				set
				{
					_level = value;
				}
			}

			void Rebex.ILogWriter.Write(Rebex.LogLevel level, Type type, int instanceHashCode, string objectType, string text)
			{
				_context.Log(level, "{0}", text);
			}

			/// <summary>
			/// Buffer contents are never forwarded, only the text with a marker.
			/// </summary>
			void Rebex.ILogWriter.Write(Rebex.LogLevel level, Type type, int instanceHashCode, string objectType, string text, byte[] buffer, int offset, int count)
			{
				_context.Log(level, "{0} [data not logged]", text);
			}
		}
	}
}
