/*
 * Declares an empty sealed class without fields or methods.
 */
namespace dalvino
{
	internal sealed class ListenerState
	{
	}
}
