/*
 * Serializable state carried by a siexk.
 */
namespace dalvino
{
    internal class oasur
    {
    }
}
