/*
 * Empty result value of a completion that carries no data.
 */
namespace dalvino
{
    internal struct VoidResult
    {
        public static readonly VoidResult Value = default(VoidResult);
    }
}
