using System;
using System.Threading.Tasks;

namespace dalvino
{
	/// <summary>
	/// A byte channel under a session: a socket or a caller's stream.
	/// </summary>
	internal interface ISessionChannel : IDisposableAsync
	{
		/// <summary>Reads into the buffer; 0 at the end of the data.</summary>
		Task<int> ReceiveAsync(ArraySegment<byte> buffer);

		/// <summary>Writes all the data.</summary>
		Task SendAsync(ArraySegment<byte> data);
	}
}
