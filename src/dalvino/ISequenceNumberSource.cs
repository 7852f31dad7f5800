/*
 * Declares an empty internal interface that adds no members to implement.
 */
namespace dalvino
{
	internal interface ISequenceNumberSource
	{
	}
}
