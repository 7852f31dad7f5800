/*
 * Declares an empty sealed class with no members.
 */
namespace dalvino
{
	internal sealed class KeyInfo
	{
	}
}
