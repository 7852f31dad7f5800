/*
 * Declares an empty internal interface with no members to implement.
 */
namespace dalvino
{
	internal interface IKeyedHash
	{
	}
}
