using System.Net;

namespace dalvino
{
	internal static class EndPointHelper
	{
		/// <summary>The address of an IP endpoint; null for other endpoints.</summary>
		public static IPAddress GetAddress(EndPoint endPoint)
		{
			return (endPoint as IPEndPoint)?.Address;
		}
	}
}
