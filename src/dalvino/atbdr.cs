/*
 * Declares an empty internal interface that requires no members from its implementers.
 */
namespace dalvino
{
	internal interface atbdr
	{
	}
}
