/*
 * Options of the channel streams. QuietWhenStopped: an operation on a stopped stream ends quietly (a read
 * gives 0, a write is dropped) instead of throwing. NotifyDataConsumed: each read hands back consumed space to
 * the owner (IStopRequestHandler.OnDataConsumedAsync) so the window re-opens.
 */
using System;

namespace dalvino
{
    [Flags]
    internal enum ChannelStreamOptions
    {
        None = 0,
        QuietWhenStopped = 1,
        NotifyDataConsumed = 2,
    }
}
