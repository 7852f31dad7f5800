/*
 * An empty sealed class; nothing in it holds data or acts.
 */
namespace dalvino
{
	internal sealed class DataWaitResult
	{
	}
}
