/*
 * Wraps a kkpmh file system so that every call runs through a supplied invoker delegate, which
 * receives a factory and returns its result as object. Each explicit interface member forwards to
 * the inner instance inside that factory and casts the result back; void members return null from
 * the factory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Rebex.Net;
using Rebex.Security.Cryptography;

namespace dalvino
{
	internal class vnujp : kdtwp, kkpmh
	{
		public vnujp(kkpmh fileSystem, Func<Func<object>, object> invoke)
		{
			inner = fileSystem;
			invoker = invoke;
		}

		private readonly kkpmh inner;
		private readonly Func<Func<object>, object> invoker;

		/// <summary>
		/// The object returned by OpenDirectory is wrapped in a qvlbj sharing the same invoker, so later
		/// calls on that result also go through the invoker.
		/// </summary>
		pbwiq kkpmh.OpenDirectory(string path, string argument) => new qvlbj((pbwiq)invoker(() => inner.OpenDirectory(path, argument)), invoker);

		pvcya kkpmh.OpenFile(string path, haxgx mode, rmgth access) => (pvcya)invoker(() => inner.OpenFile(path, mode, access));

		rvvfo kdtwp.OpenFileAsync(string path, haxgx mode, rmgth access) => (rvvfo)invoker(() => quoim.ToAsync(inner.OpenFile(path, mode, access)));

		void kkpmh.CreateDirectory(string path) => invoker(() => { inner.CreateDirectory(path); return null; });
		void kkpmh.RemoveDirectory(string path) => invoker(() => { inner.RemoveDirectory(path); return null; });
		void kkpmh.DeleteFile(string path) => invoker(() => { inner.DeleteFile(path); return null; });
		vhaib kkpmh.GetItemInfo(string path) => (vhaib)invoker(() => inner.GetItemInfo(path));
		void kkpmh.SetItemInfo(string path, vhaib info) => invoker(() => { inner.SetItemInfo(path, info); return null; });
		void kkpmh.CopyFile(string path, string argument) => invoker(() => { inner.CopyFile(path, argument); return null; });

		void kkpmh.MoveFile(string path, string argument) => invoker(() => { inner.MoveFile(path, argument); return null; });
		/// <summary>
		/// GetFeatures is the only member that calls the inner file system directly, without the invoker.
		/// </summary>
		yazyk kkpmh.GetFeatures() => inner.GetFeatures();
	}
}
