/*
 * A directory listing whose calls run through the invoker of the CallbackFileSystemProvider that opened it.
 */
using System;
using Rebex.IO;
using Rebex.Net.Servers;

namespace dalvino
{
	internal class CallbackFileServerDirectory : IFileServerDirectory
	{
		private readonly IFileServerDirectory inner;
		private readonly Func<Func<object>, object> invoker;

		public CallbackFileServerDirectory(IFileServerDirectory directory, Func<Func<object>, object> invoke)
		{
			inner = directory;
			invoker = invoke;
		}

		public FilesystemItem Read() => (FilesystemItem)invoker(() => inner.Read());

		public void SetItemInfo(FilesystemItem info) => invoker(() => { inner.SetItemInfo(info); return null; });

		public void Close(bool closeRequested) => invoker(() => { inner.Close(closeRequested); return null; });
	}
}
