// Starts a file server: SFTP, shell and tunnels on one port, FTP on another (and implicit FTPS on a
// third when a PFX certificate is given) for one user with a root folder, with two custom shell
// commands. Runs until Enter or Ctrl+C.
using System;
using System.Net;
using System.Threading;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Security.Certificates;

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length != 6 && args.Length != 9)
		{
			Console.Error.WriteLine("usage: Example <user> <password> <folder> <ssh-host-key-file> <ssh-port> <ftp-port> [<pfx-file> <pfx-password> <ftps-port>]");
			return 2;
		}

		using (var server = new FileServer())
		{
			server.Keys.Add(new SshPrivateKey(args[3]));
			server.Users.Add(args[0], args[1], args[2]);

			server.Bind(int.Parse(args[4]), FileServerProtocol.Sftp);
			server.Bind(int.Parse(args[4]), FileServerProtocol.Shell);
			server.Bind(int.Parse(args[4]), FileServerProtocol.Tunneling);
			server.Bind(int.Parse(args[5]), FileServerProtocol.Ftp);
			if (args.Length == 9)
			{
				server.Certificates.Add(CertificateChain.LoadPfx(args[6], args[7]));
				server.Bind(int.Parse(args[8]), FileServerProtocol.FtpImplicit);
			}
			else
			{
				// without a certificate, FTP runs without TLS
				server.Settings.FtpControlProtection = FtpProtection.Disabled;
				server.Settings.FtpDataProtection = FtpProtection.Disabled;
			}

			// custom shell commands: "hello [name]" answers with exit code 0, "echo" reads a line and writes it back
			server.ShellCommand += (sender, e) =>
			{
				switch (e.Command)
				{
					case "hello":
						e.WriteLine("Hello, {0}!", e.Arguments.Length > 0 ? e.Arguments[0] : e.User.Name);
						break;
					case "echo":
						e.Action = (arguments, console) =>
						{
							console.WriteLine(console.ReadLine());
							return 0;
						};
						break;
				}
			};
			// lets clients ask for remote forwarding (ssh -R)
			server.Settings.EnableReverseTunneling = true;

			server.LogWriter = new ConsoleLogWriter();
			server.Start();
			Console.WriteLine("Server running. Press Enter or Ctrl+C to stop.");

			var stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
			// with no console input (end of file) only Ctrl+C stops it
			new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
			stop.Wait();

			server.Stop();
		}
		return 0;
	}

	sealed class ConsoleLogWriter : ILogWriter
	{
		public LogLevel Level { get; set; } = LogLevel.Info;

		public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
		{
			Console.WriteLine("{0:HH:mm:ss} {1} {2}({3}) {4}: {5}", DateTime.Now, level, objectType.Name, objectId, area, message);
		}

		public void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
		{
			Write(level, objectType, objectId, area, message + " [" + length + " bytes]");
		}
	}
}
