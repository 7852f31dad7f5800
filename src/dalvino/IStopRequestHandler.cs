/*
 * Owner of a channel's streams: StopAsync asks it to stop (the source is the stream), OnDataConsumedAsync tells it
 * that received data was consumed.
 */
using System.Threading.Tasks;

namespace dalvino
{
    internal interface IStopRequestHandler
    {
        Task StopAsync(object source);

        Task OnDataConsumedAsync();
    }
}
