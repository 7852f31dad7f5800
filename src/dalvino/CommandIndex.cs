/*
 * An empty sealed class that declares no fields or methods.
 */
namespace dalvino
{
	internal sealed class CommandIndex
	{
	}
}
