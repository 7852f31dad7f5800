/*
 * Declares an internal sealed class that has no members, state or behavior.
 */
namespace dalvino
{
	internal sealed class SigningKey
	{
	}
}
