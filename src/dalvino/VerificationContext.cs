/*
 * Holds only an empty sealed class, with no declared members or state.
 */
namespace dalvino
{
	internal sealed class VerificationContext
	{
	}
}
