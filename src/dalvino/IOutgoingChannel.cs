/*
 * One SSH channel as its handler sees it: send data (SendAsync) or extended data, report consumed
 * received data (AdjustWindowAsync, which re-opens the client's window) and close with an optional exit status
 * (CloseAsync).
 */
using System.Threading;
using System.Threading.Tasks;

namespace dalvino
{
    internal interface IOutgoingChannel
    {
        int ChannelId { get; }

        string ClientSoftwareIdentifier { get; }

        Task<int> SendAsync(ArraySequence<byte> data, CancellationToken cancellationToken);

        Task<int> SendExtendedAsync(int dataType, ArraySequence<byte> data, CancellationToken cancellationToken);

        Task AdjustWindowAsync();

        Task CloseAsync(int? exitStatus);
    }
}
