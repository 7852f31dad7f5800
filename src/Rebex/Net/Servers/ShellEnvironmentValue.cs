/*
 * Shell settings the shell reads through the server (FileServer.GetShellEnvironmentValue).
 */
namespace Rebex.Net.Servers
{
	internal enum ShellEnvironmentValue
	{
		HostName,
		Name,
		SystemType,
		SystemVersion,
		WelcomeMessage,
		LogonMessage,
		Prompt,
	}
}
