using Rebex.IO;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// An open file.
	/// </summary>
	internal interface IFileServerFile : IFileServerHandle
	{
		long Length { get; }
		int Read(byte[] buffer, int offset, int count);
		void Write(byte[] buffer, int offset, int count);
		long Seek(FileSeekOrigin origin, long offset);
		/// <summary>
		/// Flushes written data to storage; NotSupportedException when the file system cannot.
		/// </summary>
		void Lock();
	}
}
