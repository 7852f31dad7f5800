/*
 * An empty internal interface that declares no methods, properties or events.
 */
namespace dalvino
{
	internal interface mytcu
	{
	}
}
