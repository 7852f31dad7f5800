/*
 * Owner of a channel's streams: pbgvr asks it to stop (the source is the stream), rglqc tells it
 * that received data was consumed.
 */
using System.Threading.Tasks;

namespace dalvino
{
    internal interface dtjic
    {
        Task pbgvr(object source);

        Task rglqc();
    }
}
