/*
 * An internal interface with no members, so implementing it requires nothing.
 */
namespace dalvino
{
	internal interface vubff
	{
	}
}
