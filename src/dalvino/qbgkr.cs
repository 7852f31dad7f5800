using System.Net;
using System.Net.Sockets;

namespace dalvino
{
	/// <summary>
	/// An authenticated SSH user as the connection service sees it: channel and tunnel requests go
	/// through it to the module host.
	/// </summary>
	internal interface qbgkr
	{
		mbpbc plwit(string name, string argument, out string error);

		bool vwhdy(string host, int port);

		bool uyhyo(Socket socket, out int port);

		void jhshc(EndPoint endPoint, int port);

		aeilu iooea(Socket socket, int port);

		object sblvi();
	}
}
