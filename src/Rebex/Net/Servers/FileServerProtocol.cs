namespace Rebex.Net.Servers
{
	/// <summary>
	/// Protocols a <see cref="FileServer"/> can be bound to.
	/// </summary>
	public enum FileServerProtocol
	{
		/// <summary>A custom SSH subsystem.</summary>
		Custom = 0,

		/// <summary>SFTP over SSH.</summary>
		Sftp = 1,

		/// <summary>SCP over SSH.</summary>
		Scp = 2,

		/// <summary>Shell and exec over SSH.</summary>
		Shell = 3,

		/// <summary>SSH port forwarding.</summary>
		Tunneling = 4,

		/// <summary>FTP with explicit TLS (AUTH TLS).</summary>
		Ftp = 5,

		/// <summary>FTP with implicit TLS.</summary>
		FtpImplicit = 6,
	}
}
