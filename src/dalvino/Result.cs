/*
 * Declares a sealed generic class with no members, holding no state.
 */
namespace dalvino
{
	internal sealed class Result<T>
	{
	}
}
