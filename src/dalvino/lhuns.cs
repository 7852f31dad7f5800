/*
 * Receive side of a channel stream: sjeav puts received data in, pwzcs marks end of input. Both
 * return false when the stream no longer takes anything.
 */
namespace dalvino
{
    internal interface lhuns
    {
        bool sjeav(lqewi<byte> data);

        bool pwzcs();
    }
}
