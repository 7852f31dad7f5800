/*
 * Declares an empty sealed class with no declared members and no state.
 */
namespace dalvino
{
	internal sealed class ojorn
	{
	}
}
