/*
 * Declares an empty sealed class with no members or state.
 */
namespace dalvino
{
	internal sealed class KeyDerivationInfo
	{
	}
}
