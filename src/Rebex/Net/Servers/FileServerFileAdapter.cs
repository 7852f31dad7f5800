/*
 * Wraps a synchronous IFileServerFile so it can be used through the asynchronous contract. Each
 * operation runs on the calling thread and returns a task that is already complete, and any
 * exception is carried in a faulted task instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using Rebex.IO;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Gives a synchronous file the asynchronous contract; each call completes before it returns.
	/// </summary>
	internal static class FileServerFileAdapter
	{
		public static IAsyncFileServerFile ToAsync(IFileServerFile file)
		{
			// A null file maps to null rather than to a wrapper.
			if (file == null)
				return null;
			return new AsyncFile(file);
		}

		private sealed class AsyncFile : IAsyncFileServerFile
		{
			private readonly IFileServerFile file;

			public AsyncFile(IFileServerFile file)
			{
				this.file = file;
			}

			public long Seek(FileSeekOrigin origin, long offset)
			{
				return file.Seek(origin, offset);
			}

			public Task<int> ReadAsync(byte[] buffer, int offset, int count)
			{
				// Exceptions become faulted tasks, so awaiting callers see them as they would from
				// a real asynchronous read. Seek and SetItemInfo stay synchronous and throw
				// directly.
				try { return Task.FromResult(file.Read(buffer, offset, count)); }
				catch (Exception ex) { return Task.FromException<int>(ex); }
			}

			public Task WriteAsync(byte[] buffer, int offset, int count)
			{
				try { file.Write(buffer, offset, count); return Task.CompletedTask; }
				catch (Exception ex) { return Task.FromException(ex); }
			}

			public Task LockAsync()
			{
				try { file.Lock(); return Task.CompletedTask; }
				catch (Exception ex) { return Task.FromException(ex); }
			}

			public Task CloseAsync(bool closeRequested)
			{
				try { file.Close(closeRequested); return Task.CompletedTask; }
				catch (Exception ex) { return Task.FromException(ex); }
			}

			public void SetItemInfo(FilesystemItem item)
			{
				file.SetItemInfo(item);
			}
		}
	}
}
