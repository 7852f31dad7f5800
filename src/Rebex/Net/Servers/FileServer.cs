/*
 * Turns protocol choices into server modules, passes them to the base server's binding and hosting
 * logic, and runs the pre-negotiation hook for each accepted connection. Every Bind and BindAsync
 * overload maps a FileServerProtocol to a new module through GetModule and forwards it to the
 * matching base overload, so each call gets its own module instance. The constructor puts one
 * settings object in both its own field and the base Settings, and wraps the base user dictionary
 * in a typed collection, so both views share state. OnPreNegotiationAsync runs the subscriber
 * synchronously, awaits any task the subscriber left on the event arguments, and then copies the
 * subscriber's context onto the session.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Rebex;
using Rebex.IO;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Net.Servers.Ftp;
using dalvino;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Implements file server functionality: accepts connections on the 
	/// specified port, communicates with the client using SSH and FTP and shares files using SFTP and FTP.
	/// </summary>
	public partial class FileServer: Server
	{
		//
		// internal components
		//

		readonly FileServerSettings settings;
		/// <summary>
		/// The constructor builds this over the serverUsers dictionary. It is exposed through the
		/// new Users property, which hides the base property.
		/// </summary>
		readonly FileServerUserCollection users;

		//
		// constructors
		//

		/// <summary>
		/// Initializes a new instance of the <see cref="FileServer"/> class. 
		/// </summary>
		public FileServer()
		{
			TinyPreinit.PreinitVersion();

			// One FileServerSettings instance is assigned to both the base Settings and the
			// settings field, so changes made through either property reach the same object.
			base.Settings = this.settings = new FileServerSettings();
			this.users = new FileServerUserCollection(UsersInternal);
		}

		//
		// external components
		//

		/// <summary>
		/// Gets the server settings.
		/// </summary>
		public new FileServerSettings Settings { get { return this.settings; } }

		/// <summary>
		/// Gets structure containing configuration of users.
		/// </summary>
		public new FileServerUserCollection Users { get { return this.users; } }

		//
		// modules handling
		//

		static ServerModule GetModule(FileServerProtocol p)
		{
			// Each call builds a new module. Ftp and FtpImplicit both produce FtpModule and differ
			// only in the SslMode passed in, explicit or implicit.
			switch (p)
			{
				case FileServerProtocol.Sftp: return new SftpModule();
				case FileServerProtocol.Scp: return new ScpModule();
				case FileServerProtocol.Shell: return new ShellModule();
				case FileServerProtocol.Tunneling: return new TunnelingModule();
				case FileServerProtocol.Ftp: return new FtpModule(SslMode.Explicit);
				case FileServerProtocol.FtpImplicit: return new FtpModule(SslMode.Implicit);
				// A value outside the listed cases, such as an integer cast to the enum, ends in
				// an exception instead of a null module.
				default: throw TF.CreateEnumOutOfRangeException("module", p, "Invalid module.");
			}
		}

		/// <summary>
		/// GetModule builds a separate module for each array entry, duplicates included, and the
		/// modules are added to the host in array order.
		/// </summary>
		protected ServerModuleHost CreateModuleHost(params FileServerProtocol[] modules)
		{
			// Only null is rejected. An empty array passes and returns a host with no modules
			// added.
			if (modules == null)
				throw new ArgumentException("Collection cannot be empty.");
			SshModuleHost host = new SshModuleHost(this);
			AddModuleHost(host);
			foreach (FileServerProtocol p in modules)
			{
				ServerModule m = GetModule(p);
				host.Add(m);
			}
			return host;
		}

		//
		// bind
		//

		/// <summary>
		/// Binds to default interface on default port.
		/// </summary>
		/// <param name="module">Module to bind.</param>
		public void Bind(FileServerProtocol module)
		{
			// Each Bind overload builds a new module from the protocol and leaves port and
			// endpoint checks to the matching base overload.
			this.Bind(GetModule(module));
		}

		/// <summary>
		/// Binds to all interfaces on specified port.
		/// </summary>
		/// <param name="module">Module to bind.</param>
		/// <param name="port">Port to listen on.</param>
		public void Bind(int port, FileServerProtocol module)
		{
			this.Bind(port, GetModule(module));
		}

		/// <summary>
		/// Binds to the specified interface and port.
		/// </summary>
		/// <param name="endPoint">Endpoint to listen on.</param>
		/// <param name="module">Module to bind.</param>
		public void Bind(IPEndPoint endPoint, FileServerProtocol module)
		{
			this.Bind(endPoint, GetModule(module));
		}

		/// <summary>
		/// Binds to default interface on default port.
		/// </summary>
		/// <param name="module">Module to bind.</param>
		/// <exception cref="System.InvalidOperationException">Cannot bind when the server is active.</exception>
		/// <exception cref="ObjectDisposedException">The corresponding <see cref="FileServer"/> instance has been disposed.</exception>
		/// <exception cref="CertificateException">No valid certificates were found.</exception>
		/// <remarks>
		/// This method creates a listening socket and registers it to the server.
		/// </remarks>
		public async Task BindAsync(FileServerProtocol module)
		{
			// ConfigureAwait(false) keeps the continuation off the caller's synchronization
			// context. Otherwise the async overloads behave like the synchronous ones.
			await this.BindAsync(GetModule(module)).ConfigureAwait(false);
		}

		/// <summary>
		/// Binds to the specified interface and port.
		/// </summary>
		/// <param name="endPoint">Endpoint to listen on.</param>
		/// <param name="module">Module to bind.</param>
		/// <exception cref="System.ArgumentNullException"><i>endPoint</i> is null.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException">Port specified in <i>endPoint</i> is less then or equal to zero.</exception>
		/// <exception cref="System.InvalidOperationException">Adapter has already been bound.</exception>
		/// <exception cref="System.InvalidOperationException">Cannot bind when the server is active.</exception>
		/// <exception cref="CertificateException">No valid certificates were found.</exception>
		public async Task BindAsync(IPEndPoint endPoint, FileServerProtocol module)
		{
			await this.BindAsync(endPoint, GetModule(module)).ConfigureAwait(false);
		}

		/// <summary>
		/// Binds to all interfaces on specified port.
		/// </summary>
		/// <param name="port">Port to listen to.</param>
		/// <param name="module">Module to bind.</param>
		/// <exception cref="ObjectDisposedException">The corresponding <see cref="FileServer"/> instance has been disposed.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException"><i>port</i> is out of range.</exception>
		/// <exception cref="InvalidOperationException">Cannot bind when the client is busy.</exception>
		/// <exception cref="CertificateException">No valid certificates were found.</exception>
		public async Task BindAsync(int port, FileServerProtocol module)
		{
			await this.BindAsync(port, GetModule(module)).ConfigureAwait(false);
		}

		//
		// event: pre-negotiation
		//

		/// <summary>
		/// Occurs immediately after the connection has been accepted, performed in asynchronous mode.
		/// </summary>
		/// <remarks>
		/// <para>
		/// <para>This event occurs immediately after the connection has been accepted for every incomming connection.</para>
		/// <para>The main purpose of this event is to allow custom logic to handle new connections before anything is sent to the client.</para>
		/// <para>Event is asynchronous and can be used to perform long-running tasks applications before the control is returned to the server's internal logic.</para>
		/// </para>
		/// </remarks>
		public event EventHandler<PreNegotiationEventArgs> PreNegotiation;

		/// <summary>
		/// The result is built from true when nobody subscribes, from false when the handler or its
		/// task throws, and otherwise from the event arguments.
		/// </summary>
		internal override async Task<Server.PreNegotiationResponse> OnPreNegotiationAsync(ServerSession session, bool sslNegotiated)
		{
			// check state
			var h = this.PreNegotiation;
			if (h == null)
			{
				return new Server.PreNegotiationResponse(true);
			}

			// fire event
			PreNegotiationEventArgs args = new PreNegotiationEventArgs(session, sslNegotiated);

			// The handler runs inside the session's acquired context, which the using block
			// releases even if the handler throws.
			using (session.SetCurrent())
			{
				try { h(this, args); }
				catch (Exception e) { this.OnHandlerException(e, "PreNegotiation"); return new Server.PreNegotiationResponse(false); }
			}

			// execute asynchronous tasks
			var t = args.Task;
			// A handler can put long work in args.Task. That task is awaited outside the acquired
			// context, and if it faults, the fault is logged and the result is built from false.
			if (t != null)
			{
				try { await t.ConfigureAwait(false); }
				catch (Exception e) { this.OnHandlerException(e, "PreNegotiation"); return new Server.PreNegotiationResponse(false); }
			}
			// This copy happens only after the task completes, so the session gets whatever
			// context the handler or its task left in args.Context. Both exception paths return
			// before this line and leave session.Context unchanged.
			session.Context = args.Context;

			return new Server.PreNegotiationResponse(args);
		}
	}
}
