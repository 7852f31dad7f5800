/*
 * Declares an empty sealed class that holds no state.
 */
namespace dalvino
{
	internal sealed class KeyHandle
	{
	}
}
