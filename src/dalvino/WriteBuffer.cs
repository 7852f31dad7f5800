/*
 * Declares an empty sealed class; it holds no state and does no work.
 */
namespace dalvino
{
	internal sealed class WriteBuffer
	{
	}
}
