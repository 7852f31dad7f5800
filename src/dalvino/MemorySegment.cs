/*
 * Declares a sealed internal class that has no members, so instances carry no state or behaviour.
 */
namespace dalvino
{
	internal sealed class MemorySegment
	{
	}
}
