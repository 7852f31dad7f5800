/*
 * Declares an internal sealed generic class whose body is empty and uses no T.
 */
namespace dalvino
{
	internal sealed class SourceBuffer<T>
	{
	}
}
