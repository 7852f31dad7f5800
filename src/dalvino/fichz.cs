using System.Net;

namespace dalvino
{
	internal static class fichz
	{
		/// <summary>The address of an IP endpoint; null for other endpoints.</summary>
		public static IPAddress qgfls(EndPoint endPoint)
		{
			return (endPoint as IPEndPoint)?.Address;
		}
	}
}
