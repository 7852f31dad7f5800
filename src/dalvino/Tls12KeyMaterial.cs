/*
 * Declares an empty sealed class that has no fields or members.
 */
namespace dalvino
{
	internal sealed class Tls12KeyMaterial
	{
	}
}
