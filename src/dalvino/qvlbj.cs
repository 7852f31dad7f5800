/*
 * A directory listing whose calls run through the invoker of the vnujp that opened it.
 */
using System;

namespace dalvino
{
	internal class qvlbj : pbwiq
	{
		private readonly pbwiq inner;
		private readonly Func<Func<object>, object> invoker;

		public qvlbj(pbwiq directory, Func<Func<object>, object> invoke)
		{
			inner = directory;
			invoker = invoke;
		}

		public vhaib Read() => (vhaib)invoker(() => inner.Read());

		public void SetItemInfo(vhaib info) => invoker(() => { inner.SetItemInfo(info); return null; });

		public void Close(bool closeRequested) => invoker(() => { inner.Close(closeRequested); return null; });
	}
}
