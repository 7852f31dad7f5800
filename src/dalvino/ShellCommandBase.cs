/*
 * Base of a shell command. The body (Execute) runs synchronously on its own thread once the command
 * is started, with the session's streams at hand and the console of SshConsoleImpl. SetExitCode sets the
 * exit code that Result carries; a body that ends without it gives 0. Cancel asks the body to stop
 * (CancelRequested), Complete ends Result at once with the code so far.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Net.Servers;

namespace dalvino
{
	internal abstract class ShellCommandBase : SshConsoleImpl, IPendingOperation, IReplyWriter
	{
		private readonly TaskCompletionSource<int> result = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
		private Task run;
		private volatile bool stopRequested;
		private int exitCode;

		protected readonly ISessionContext shell;

		protected ShellCommandBase(ISessionContext shell)
			: base(shell)
		{
			this.shell = shell;
		}

		protected abstract void Execute();

		protected void SetExitCode(int exitCode)
		{
			this.exitCode = exitCode;
			result.TrySetResult(exitCode);
		}

		/// <summary>
		/// True once Cancel was called.
		/// </summary>
		protected bool CancelRequested { get { return stopRequested; } }

		protected Stream InputStream { get { return Input; } }
		protected Stream OutputStream { get { return Output; } }
		protected Stream ErrorStream { get { return Error; } }

		private void Run()
		{
			try
			{
				Execute();
				result.TrySetResult(exitCode);
			}
			catch (Exception ex) when (stopRequested && (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException))
			{
				// The channel went away while stopping.
				result.TrySetResult(exitCode);
			}
			catch (Exception ex)
			{
				result.TrySetException(ex);
			}
		}

		public void Start()
		{
			lock (result)
			{
				if (run == null)
					run = Task.Factory.StartNew(Run, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			}
		}

		public Task WaitAsync(CancellationToken cancellationToken = default)
		{
			Start();
			return result.Task.WaitAsync(cancellationToken);
		}

		public void Cancel()
		{
			stopRequested = true;
		}

		public void Complete()
		{
			result.TrySetResult(exitCode);
		}

		public Task<int> Result { get { return result.Task; } }

		void IReplyWriter.WriteLines(string format, params object[] args)
		{
			Write(format, args);
		}

		void IReplyWriter.WriteValue(object value)
		{
			Write(value);
		}

		void IReplyWriter.WriteFinal(object value)
		{
			WriteLine(value);
		}

		void IReplyWriter.Flush()
		{
			WriteLine();
		}
	}
}
