/*
 * Declares an empty internal sealed class with no members or behavior.
 */
namespace dalvino
{
	internal sealed class SshSignature
	{
	}
}
