/*
 * Receive side of a channel stream: TryAddData puts received data in, TrySetEndOfInput marks end of input. Both
 * return false when the stream no longer takes anything.
 */
namespace dalvino
{
    internal interface IReceiveBuffer
    {
        bool TryAddData(ArraySequence<byte> data);

        bool TrySetEndOfInput();
    }
}
