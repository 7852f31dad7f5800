/*
 * Task helpers: configured awaits, blocking waits for synchronous
 * callers, fire-and-forget with the exception observed, and continuations.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace dalvino
{
	internal static class TaskUtils
	{
		/// <summary>Awaits the task with the given context capture (ConfigureAwait).</summary>
		public static ConfiguredTaskAwaitable ConfigureAwait(Task task, bool continueOnCapturedContext)
		{
			return task.ConfigureAwait(continueOnCapturedContext);
		}

		/// <summary>Awaits the task with the given context capture (ConfigureAwait).</summary>
		public static ConfiguredTaskAwaitable<T> ConfigureAwait<T>(Task<T> task, bool continueOnCapturedContext)
		{
			return task.ConfigureAwait(continueOnCapturedContext);
		}

		/// <summary>Blocks until the task ends; rethrows its exception unwrapped.</summary>
		public static void ForceSynchronous(Task task)
		{
			task.GetAwaiter().GetResult();
		}

		/// <summary>Blocks until the task ends and returns its result.</summary>
		public static T ForceSynchronous<T>(Task<T> task)
		{
			return task.GetAwaiter().GetResult();
		}

		/// <summary>Lets the task run on without waiting; its exception is observed.</summary>
		public static void FireAndForget(Task task)
		{
			if (task != null && !task.IsCompleted)
			{
				task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
			}
			else if (task != null && task.IsFaulted)
			{
				_ = task.Exception;
			}
		}

		/// <summary>A task that completes when the given one does, never faulted or cancelled.</summary>
		public static async Task IgnoreExceptions(Task task)
		{
			try
			{
				await task.ConfigureAwait(false);
			}
			catch
			{
				// ignored by design
			}
		}

		/// <summary>Runs the action once the task has ended (in any state).</summary>
		public static Task ContinueWith(Task task, Action<Task> continuation)
		{
			return task.ContinueWith(continuation, TaskScheduler.Default);
		}

		/// <summary>The task of a continuation, ended with the continuation's own exception, if any.</summary>
		public static async Task Wrap(Task task)
		{
			await task.ConfigureAwait(false);
		}
	}
}
