/*
 * Empty result value of a completion that carries no data.
 */
namespace dalvino
{
    internal struct vyykz
    {
        public static readonly vyykz rqihx = default(vyykz);
    }
}
