/*
 * An empty sealed class that declares no members and so holds no state.
 */
namespace dalvino
{
	internal sealed class EncodedRecord
	{
	}
}
