/*
 * Declares an empty internal interface, which places no obligations on implementing types.
 */
namespace dalvino
{
	internal interface mwqly
	{
	}
}
