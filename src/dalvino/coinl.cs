/*
 * An internal interface with an empty body, so it demands no members.
 */
namespace dalvino
{
	internal interface coinl
	{
	}
}
