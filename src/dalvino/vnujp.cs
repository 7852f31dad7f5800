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
		/// The object returned by wueww is wrapped in a qvlbj sharing the same invoker, so later
		/// calls on that result also go through the invoker.
		/// </summary>
		pbwiq kkpmh.wueww(string path, string argument) => new qvlbj((pbwiq)invoker(() => inner.wueww(path, argument)), invoker);

		pvcya kkpmh.foxjt(string path, haxgx mode, rmgth access) => (pvcya)invoker(() => inner.foxjt(path, mode, access));

		rvvfo kdtwp.dgjuq(string path, haxgx mode, rmgth access) => (rvvfo)invoker(() => quoim.gyqwb(inner.foxjt(path, mode, access)));

		void kkpmh.ukakh(string path) => invoker(() => { inner.ukakh(path); return null; });
		void kkpmh.pwfup(string path) => invoker(() => { inner.pwfup(path); return null; });
		void kkpmh.mpxwn(string path) => invoker(() => { inner.mpxwn(path); return null; });
		vhaib kkpmh.sbhrh(string path) => (vhaib)invoker(() => inner.sbhrh(path));
		void kkpmh.crtcx(string path, vhaib info) => invoker(() => { inner.crtcx(path, info); return null; });
		void kkpmh.yejbx(string path, string argument) => invoker(() => { inner.yejbx(path, argument); return null; });

		void kkpmh.sudth(string path, string argument) => invoker(() => { inner.sudth(path, argument); return null; });
		/// <summary>
		/// milmw is the only member that calls the inner file system directly, without the invoker.
		/// </summary>
		yazyk kkpmh.milmw() => inner.milmw();
	}
}
