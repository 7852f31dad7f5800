/*
 * One SSH channel as its handler sees it: send data (moeig) or extended data, report consumed
 * received data (pnxlb, which re-opens the client's window) and close with an optional exit status
 * (clhyc).
 */
using System.Threading;
using System.Threading.Tasks;

namespace dalvino
{
    internal interface qcfml
    {
        int qoaby { get; }

        string fwkkp { get; }

        Task<int> moeig(lqewi<byte> data, CancellationToken cancellationToken);

        Task<int> SendExtendedAsync(int dataType, lqewi<byte> data, CancellationToken cancellationToken);

        Task pnxlb();

        Task clhyc(int? exitStatus);
    }
}
