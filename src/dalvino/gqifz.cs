/*
 * Ready-made tasks and task factories.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace dalvino
{
	internal static class gqifz
	{
		/// <summary>A completed task.</summary>
		public static readonly Task nazqk = Task.CompletedTask;

		/// <summary>A completed task.</summary>
		public static readonly Task yyvnn = Task.CompletedTask;

		/// <summary>A completed task whose result is false.</summary>
		public static readonly Task<bool> cwmfr = Task.FromResult(false);

		public static Task<T> vyptj<T>(T value)
		{
			return Task.FromResult(value);
		}

		public static Task lxezn(IEnumerable<Task> tasks)
		{
			return Task.WhenAll(tasks);
		}

		/// <summary>Awaiting it continues asynchronously (on the pool).</summary>
		public static YieldAwaitable gkfti()
		{
			return Task.Yield();
		}

		/// <summary>Runs the function on the thread pool.</summary>
		public static Task wuqjh(Func<Task> function)
		{
			return Task.Run(function);
		}

		/// <summary>Runs the function on the thread pool.</summary>
		public static Task<T> lsdda<T>(Func<Task<T>> function)
		{
			return Task.Run(function);
		}
	}
}
