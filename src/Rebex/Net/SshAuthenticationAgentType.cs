/*
 * Declares an internal enum with no members, so only its zero value exists.
 */
namespace Rebex.Net
{
	internal enum SshAuthenticationAgentType
	{
	}
}
