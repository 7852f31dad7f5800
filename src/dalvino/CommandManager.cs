/*
 * An empty sealed class; it declares no members and carries no state.
 */
namespace dalvino
{
	internal sealed class CommandManager
	{
	}
}
