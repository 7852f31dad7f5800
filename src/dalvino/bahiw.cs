/*
 * An empty internal interface; a type implementing it must provide no members.
 */
namespace dalvino
{
	internal interface bahiw
	{
	}
}
