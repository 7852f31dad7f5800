/*
 * Declares an empty sealed type with no members or behavior.
 */
namespace dalvino
{
	internal sealed class HandshakeContext
	{
	}
}
