/*
 * Declares an internal interface that lists no members of any kind.
 */
namespace dalvino
{
	internal interface nlhfr
	{
	}
}
