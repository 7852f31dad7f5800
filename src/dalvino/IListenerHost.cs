/*
 * What a listener calls on its UserState (a ServerModuleHost): HandOverSocket hands over an accepted
 * socket on the accepting thread, HandOverSocketAsync hands it over asynchronously, LogListenerEvent logs a listener event.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex;

namespace dalvino
{
	internal interface IListenerHost
	{
		void HandOverSocket(Socket socket);

		Task HandOverSocketAsync(Socket socket);

		void LogListenerEvent(LogLevel level, string message, Exception exception);
	}
}
