/*
 * Declares an empty sealed class that has no members, fields or behavior.
 */
namespace dalvino
{
	internal sealed class Tls13RecordReader
	{
	}
}
