namespace Rebex.Security.Authentication
{
	/// <summary>
	/// Direction of SSPI credentials.
	/// </summary>
	internal enum SspiCredentialUsage
	{
		Inbound = 1,
	}
}
