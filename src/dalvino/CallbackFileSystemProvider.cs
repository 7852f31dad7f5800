/*
 * Wraps a IFileSystemProvider file system so that every call runs through a supplied invoker delegate, which
 * receives a factory and returns its result as object. Each explicit interface member forwards to
 * the inner instance inside that factory and casts the result back; void members return null from
 * the factory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Rebex.IO;
using Rebex.IO.FileSystem;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Security.Cryptography;

namespace dalvino
{
	internal class CallbackFileSystemProvider : IFileStreamProvider, IFileSystemProvider
	{
		public CallbackFileSystemProvider(IFileSystemProvider fileSystem, Func<Func<object>, object> invoke)
		{
			inner = fileSystem;
			invoker = invoke;
		}

		private readonly IFileSystemProvider inner;
		private readonly Func<Func<object>, object> invoker;

		/// <summary>
		/// The object returned by OpenDirectory is wrapped in a CallbackFileServerDirectory sharing the same invoker, so later
		/// calls on that result also go through the invoker.
		/// </summary>
		IFileServerDirectory IFileSystemProvider.OpenDirectory(string path, string argument) => new CallbackFileServerDirectory((IFileServerDirectory)invoker(() => inner.OpenDirectory(path, argument)), invoker);

		IFileServerFile IFileSystemProvider.OpenFile(string path, OpenModeKind mode, NodeContentAccess access) => (IFileServerFile)invoker(() => inner.OpenFile(path, mode, access));

		IAsyncFileServerFile IFileStreamProvider.OpenFileAsync(string path, OpenModeKind mode, NodeContentAccess access) => (IAsyncFileServerFile)invoker(() => FileServerFileAdapter.ToAsync(inner.OpenFile(path, mode, access)));

		void IFileSystemProvider.CreateDirectory(string path) => invoker(() => { inner.CreateDirectory(path); return null; });
		void IFileSystemProvider.RemoveDirectory(string path) => invoker(() => { inner.RemoveDirectory(path); return null; });
		void IFileSystemProvider.DeleteFile(string path) => invoker(() => { inner.DeleteFile(path); return null; });
		FilesystemItem IFileSystemProvider.GetItemInfo(string path) => (FilesystemItem)invoker(() => inner.GetItemInfo(path));
		void IFileSystemProvider.SetItemInfo(string path, FilesystemItem info) => invoker(() => { inner.SetItemInfo(path, info); return null; });
		void IFileSystemProvider.CopyFile(string path, string argument) => invoker(() => { inner.CopyFile(path, argument); return null; });

		void IFileSystemProvider.MoveFile(string path, string argument) => invoker(() => { inner.MoveFile(path, argument); return null; });
		/// <summary>
		/// GetFeatures is the only member that calls the inner file system directly, without the invoker.
		/// </summary>
		FilesystemFeatures IFileSystemProvider.GetFeatures() => inner.GetFeatures();
	}
}
