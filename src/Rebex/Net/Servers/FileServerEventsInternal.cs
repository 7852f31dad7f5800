/*
 * Raises the server's public events for internal callers and supplies per-module settings: which
 * file system to use, which text encoding to use, and shell environment values. Each On method
 * reads its delegate into a local once, runs it inside session.SetCurrent, and logs handler
 * exceptions instead of rethrowing them. The return values differ by event. With no subscriber,
 * PathAccessAuthorization allows access, ShellCommand reports false and TunnelRequested reports
 * true. A handler that throws gives false for all three.
 */
using System;
using System.Text;
using Rebex.Net.Servers.Core;
using Rebex.Net.Servers.Ftp;

namespace Rebex.Net.Servers
{
	public partial class FileServer
	{
		//
		// event: FileDownloaded
		//

		/// <summary>
		/// Occurs when a file has been downloaded.
		/// </summary>
		public event EventHandler<FileTransferredEventArgs> FileDownloaded;

		internal virtual void OnFileDownloaded(ServerSession session, FileServerUser user, VirtualObject path, long length, bool failed)
		{
			// When EnableEventsForFailedTransfers is off, a failed download raises nothing. A
			// successful download always goes on to the handler check.
			if ((!this.settings.EnableEventsForFailedTransfers) && failed)
				return;

			EventHandler<FileTransferredEventArgs> h = this.FileDownloaded;
			if (h != null)
			{
				FileTransferredEventArgs args = new FileTransferredEventArgs(session, user, path, length, failed);
				using (session.SetCurrent())
				{
					try { h(this, args); }
					catch (Exception e) { this.OnHandlerException(e, "FileDownloaded"); }
				}
			}
		}
		//
		// event: FileUploaded
		//

		/// <summary>
		/// Occurs when a file has been uploaded.
		/// </summary>
		public event EventHandler<FileTransferredEventArgs> FileUploaded;

		internal virtual void OnFileUploaded(ServerSession session, FileServerUser user, VirtualObject path, long length, bool failed)
		{
			// The same rule as for downloads applies: failed uploads are reported only when
			// EnableEventsForFailedTransfers is on.
			if ((!this.settings.EnableEventsForFailedTransfers) && failed)
				return;

			EventHandler<FileTransferredEventArgs> h = this.FileUploaded;
			if (h != null)
			{
				FileTransferredEventArgs args = new FileTransferredEventArgs(session, user, path, length, failed);
				using (session.SetCurrent())
				{
					try { h(this, args); }
					catch (Exception e) { this.OnHandlerException(e, "FileUploaded"); }
				}
			}
		}

		/// <summary>
		/// Reports whether any FileUploaded subscriber exists at the moment of the call.
		/// </summary>
		internal bool HasFileUploadedEventHandlers { get { return this.FileUploaded != null; } }


		//
		// event: PathAccessAuthorization
		//

		/// <summary>
		/// Occurs when a path is about to be accessed.
		/// </summary>
		public event EventHandler<PathAccessAuthorizationEventArgs> PathAccessAuthorization;

		internal virtual bool OnPathAccessAuthorization(ServerSession session, FileServerUser user, VirtualObject virtualPath, FileSystemOperation operation, FileServerAction action)
		{
			EventHandler<PathAccessAuthorizationEventArgs> h = this.PathAccessAuthorization;
			if (h != null)
			{
				PathAccessAuthorizationEventArgs args = new PathAccessAuthorizationEventArgs(session, user, virtualPath, operation, action);
				using (session.SetCurrent())
				{
					try { h(this, args); }
					catch (Exception e) { this.OnHandlerException(e, "PathAccessAuthorization"); return false; }
					// Access is granted only if a handler ran without throwing and left the
					// result allowed.
					return args.Result;
				}
			}
			else
				return true;
		}

		internal bool HasPathAccessAuthorizationEventHandlers { get { return this.PathAccessAuthorization != null; } }

		//
		// event: ShellCommand
		//

		/// <summary>
		/// Occurs when a shell command is executed.
		/// </summary>
		public event EventHandler<ShellCommandEventArgs> ShellCommand;

		/// <summary>
		/// The caller builds args and keeps it, so any handler output stays on args. True here only
		/// means that a handler ran to completion.
		/// </summary>
		internal virtual bool OnShellCommand(ServerSession session, ShellCommandEventArgs args)
		{
			EventHandler<ShellCommandEventArgs> h = this.ShellCommand;
			if (h != null)
			{
				using (session.SetCurrent())
				{
					try { h(this, args); }
					catch (Exception e) { this.OnHandlerException(e, "ShellCommand"); return false; }
					return true;
				}
			}
			else
				return false;
		}

		//
		// event: TunnelRequested
		//

		/// <summary>
		/// Occurs when a tunnel is requested.
		/// </summary>
		public event EventHandler<TunnelRequestedEventArgs> TunnelRequested;

		/// <summary>
		/// Unlike OnShellCommand, having no subscriber gives true. The caller again owns args,
		/// which holds whatever the handler set on it.
		/// </summary>
		internal bool OnTunnelRequested(ServerSession session, TunnelRequestedEventArgs args)
		{
			EventHandler<TunnelRequestedEventArgs> h = this.TunnelRequested;
			if (h != null)
			{
				using (session.SetCurrent())
				{
					try	{ h(this, args); }
					catch (Exception e) { this.OnHandlerException(e, "TunnelRequested"); return false; }
					return true;
				}
			}
			else
				return true;
		}

		//
		// event: TunnelClosed
		//

		/// <summary>
		/// Occurs when a tunnel has been closed.
		/// </summary>
		public event EventHandler<TunnelClosedEventArgs> TunnelClosed;

		/// <summary>
		/// This is a notification only: exceptions are logged and nothing is returned.
		/// </summary>
		internal void OnTunnelClosed(ServerSession session, TunnelClosedEventArgs args)
		{
			EventHandler<TunnelClosedEventArgs> h = this.TunnelClosed;
			if (h != null)
			{
				using (session.SetCurrent())
				{
					try { h(this, args); }
					catch (Exception e) { this.OnHandlerException(e, "TunnelClosed"); }
				}
			}
		}

		//
		// event: shell environment
		//

		internal string GetShellEnvironmentValue(ShellEnvironmentValue name)
		{
			switch (name)
			{
				// HostName and SystemVersion are the only values with a fallback. A null setting
				// here falls back to the short machine name.
				case ShellEnvironmentValue.HostName: return this.settings.ShellHostName ?? SystemHelper.GetShortMachineName();
				case ShellEnvironmentValue.Name: return this.settings.ShellName;
				case ShellEnvironmentValue.SystemType: return this.settings.ShellSystemType;
				case ShellEnvironmentValue.SystemVersion: return this.settings.ShellSystemVersion ?? Rebex.OS.OperatingSystem.GetInstance().GetVersionHR();
				case ShellEnvironmentValue.WelcomeMessage: return this.settings.ShellWelcomeMessage;
				// LogonMessage repeats the welcome message only when ForceShellWelcomeMessage is
				// set. Otherwise it is an empty string, never null.
				case ShellEnvironmentValue.LogonMessage: return this.settings.ForceShellWelcomeMessage ? this.settings.ShellWelcomeMessage : string.Empty;
				case ShellEnvironmentValue.Prompt: return this.settings.ShellPrompt;
			}
			// Names not handled above yield null.
			return null;
		}

		//
		// filesystem interface
		//

		internal ServerFileSystem CreateFilesystem()
		{
			// A volatile file system is used whenever TinyPreinit requires one, regardless of
			// UseNativeFilesystem. Both kinds get the same share mode and directory cache limit.
			if (TinyPreinit.RequiresVolatileFileSystem || !this.settings.UseNativeFilesystem)
				return new VolatileFileSystem(this.settings.FileShareMode, this.settings.MaxCachedDirectories);
			else
				return new NativeFileSystem(this.settings.FileShareMode, this.settings.MaxCachedDirectories);
		}

		private ServerFileSystem defaultFileSystem;

		/// <summary>
		/// Serves the users given a local folder: built on first use and then shared by all
		/// sessions, so files kept in memory stay there between sessions.
		/// </summary>
		internal ServerFileSystem GetDefaultFileSystemProvider()
		{
			return System.Threading.LazyInitializer.EnsureInitialized(ref this.defaultFileSystem, this.CreateFilesystem);
		}

		//
		// encoding
		//

		internal Encoding GetModuleEncoding(ServerModule module)
		{
			// For SSH subsystem modules the encoding depends on the protocol. SFTP has its own
			// setting, shell and SCP share ShellEncoding, and any other subsystem protocol gets
			// ISO-8859-1.
			SshSubsystemModule m = module as SshSubsystemModule;
			if (m != null)
			{
				switch (m.Protocol)
				{
					case FileServerProtocol.Sftp:
						return this.settings.SftpEncoding;

					case FileServerProtocol.Shell:
					case FileServerProtocol.Scp:
						return this.settings.ShellEncoding;
				}
				return EncodingTools.GetEncoding("iso-8859-1");
			}

			// FTP modules use FtpEncoding. Any module that is neither a subsystem nor FTP gets
			// UTF-8.
			if (module is FtpModule)
				return this.settings.FtpEncoding;

			return EncodingTools.UTF8;
		}
	}
}
