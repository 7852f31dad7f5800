using dalvino;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers.Ftp
{
	/// <summary>
	/// Module that provides FTP and FTP over TLS.
	/// </summary>
	internal class FtpModule : ServerModule
	{
		private readonly SslMode sslMode;

		/// <summary>
		/// Initializes a new instance of this class.
		/// </summary>
		/// <param name="sslMode">Explicit (AUTH TLS, port 21) or implicit TLS (port 990).</param>
		public FtpModule(SslMode sslMode)
			: base(sslMode == SslMode.Implicit ? "FTP/SSL" : "FTP")
		{
			this.sslMode = sslMode;
		}

		public override int GetDefaultPort()
		{
			return sslMode == SslMode.Implicit ? 990 : 21;
		}

		protected internal override ServerModuleHost CreateHost(Server server)
		{
			return new FtpModuleHost(server, this, sslMode);
		}
	}
}
