/*
 * Handler of one SSH channel (the SFTP server, a shell or exec, a tunnel). The connection layer
 * binds it with InitializeAsync, starts it once with StartAsync, then passes data (ProcessAsync), end of input (EndOfFileAsync),
 * terminal size (SetTerminal) and the close (StopAsync), and finally disposes it. ReceiveWindow is the free receive
 * space, which the client gets as its window.
 */
using System;
using System.Threading.Tasks;

namespace dalvino
{
    internal interface IAsyncSubSystem : IDisposableAsync
    {
        Task InitializeAsync(IOutgoingChannel channel, string argument);

        Task StartAsync();

        Task ProcessAsync(ArraySequence<byte> data);

        Task EndOfFileAsync();

        Task StopAsync();

        void SetTerminal(string terminalType, int columns, int rows);

        int ReceiveWindow { get; }

        int Id { get; }

        Type OwnerType { get; }

        string Name { get; }

        Task Started { get; }

        Task Stopped { get; }
    }
}
