/*
 * What a listener calls on its UserState (a ServerModuleHost): cqbsw hands over an accepted
 * socket on the accepting thread, ncofw hands it over asynchronously, fyrrm logs a listener event.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex;

namespace dalvino
{
	internal interface iqhtq
	{
		void cqbsw(Socket socket);

		Task ncofw(Socket socket);

		void fyrrm(LogLevel level, string message, Exception exception);
	}
}
