namespace Rebex.Security.Authentication
{
	/// <summary>
	/// Settings of an SSPI security context for gssapi-with-mic. The module offers that method on
	/// Windows only; this build has no SSPI token exchange, so the userauth service refuses it.
	/// </summary>
	internal class SspiAuthentication
	{
		internal SspiAuthentication(string package, SspiCredentialUsage usage, SspiDataRepresentation dataRepresentation, string targetName, SspiRequirements requirements, string userName, string password, string domain)
		{
		}
	}
}
