namespace Rebex.Net
{
	/// <summary>
	/// When TLS starts on an FTP control connection.
	/// </summary>
	internal enum SslMode
	{
		/// <summary>No TLS.</summary>
		None = 0,

		/// <summary>TLS starts on the client's AUTH TLS command.</summary>
		Explicit = 1,

		/// <summary>TLS starts as soon as the connection is accepted.</summary>
		Implicit = 2,
	}
}
