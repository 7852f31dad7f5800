namespace Rebex.Net.Servers
{
	/// <summary>
	/// Protection mode of an FTP control or data connection.
	/// </summary>
	public enum FtpProtection
	{
		/// <summary>TLS is not offered.</summary>
		Disabled = 0,

		/// <summary>TLS is offered, plain connections are allowed as well.</summary>
		Optional = 1,

		/// <summary>TLS is required.</summary>
		Required = 2,
	}
}
