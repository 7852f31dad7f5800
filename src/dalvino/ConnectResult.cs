/*
 * An empty sealed class with no fields, methods or declared constructors.
 */
namespace dalvino
{
	internal sealed class ConnectResult
	{
	}
}
