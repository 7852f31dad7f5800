using System.Threading.Tasks;
using Rebex.IO;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// An open file with asynchronous reads and writes.
	/// </summary>
	internal interface IAsyncFileServerFile : IAsyncFileServerHandle
	{
		long Seek(FileSeekOrigin origin, long offset);
		Task<int> ReadAsync(byte[] buffer, int offset, int count);
		Task WriteAsync(byte[] buffer, int offset, int count);
		/// <summary>
		/// Flushes written data to storage; NotSupportedException when the file system cannot.
		/// </summary>
		Task LockAsync();
	}
}
