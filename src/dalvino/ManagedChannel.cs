/*
 * Declares an empty sealed class that carries no state.
 */
namespace dalvino
{
	internal sealed class ManagedChannel
	{
	}
}
