/*
 * Declares an internal interface with no members for implementers to provide.
 */
namespace dalvino
{
	internal interface cgkyd
	{
	}
}
