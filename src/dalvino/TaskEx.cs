/*
 * Ready-made tasks and task factories.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace dalvino
{
	internal static class TaskEx
	{
		/// <summary>A completed task.</summary>
		public static readonly Task Completed = Task.CompletedTask;

		/// <summary>A completed task.</summary>
		public static readonly Task CompletedTask = Task.CompletedTask;

		/// <summary>A completed task whose result is false.</summary>
		public static readonly Task<bool> CompletedFalse = Task.FromResult(false);

		public static Task<T> FromResult<T>(T value)
		{
			return Task.FromResult(value);
		}

		public static Task WhenAll(IEnumerable<Task> tasks)
		{
			return Task.WhenAll(tasks);
		}

		/// <summary>Awaiting it continues asynchronously (on the pool).</summary>
		public static YieldAwaitable Yield()
		{
			return Task.Yield();
		}

		/// <summary>Runs the function on the thread pool.</summary>
		public static Task Run(Func<Task> function)
		{
			return Task.Run(function);
		}

		/// <summary>Runs the function on the thread pool.</summary>
		public static Task<T> Run<T>(Func<Task<T>> function)
		{
			return Task.Run(function);
		}
	}
}
