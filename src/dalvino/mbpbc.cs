/*
 * Handler of one SSH channel (the SFTP server, a shell or exec, a tunnel). The connection layer
 * binds it with hlwxk, starts it once with saief, then passes data (awnff), end of input (dvtbd),
 * terminal size (cejzn) and the close (hoidm), and finally disposes it. gfltj is the free receive
 * space, which the client gets as its window.
 */
using System;
using System.Threading.Tasks;

namespace dalvino
{
    internal interface mbpbc : yrtwy
    {
        Task hlwxk(qcfml channel, string argument);

        Task saief();

        Task awnff(lqewi<byte> data);

        Task dvtbd();

        Task hoidm();

        void cejzn(string terminalType, int columns, int rows);

        int gfltj { get; }

        int faxrz { get; }

        Type vpbyj { get; }

        string gdajx { get; }

        Task fvjrf { get; }

        Task rvfwr { get; }
    }
}
