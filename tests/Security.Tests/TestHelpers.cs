using System.Net;
using System.Net.Sockets;

namespace Security.Tests
{
	// What every test class needs: a free loopback port and the path of a test data file.
	static class TestHelpers
	{
		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);
	}
}
