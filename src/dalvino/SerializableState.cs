/*
 * Serializable state carried by a IStateHolder.
 */
namespace dalvino
{
    internal class SerializableState
    {
    }
}
