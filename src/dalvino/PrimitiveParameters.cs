/*
 * Declares a sealed class with no members; it holds no state.
 */
namespace dalvino
{
	internal sealed class PrimitiveParameters
	{
	}
}
