/*
 * Waits on a task that give up on cancellation or after a timeout, leaving the task running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace dalvino
{
	internal static class TaskWaitHelper
	{
		// Throws OperationCanceledException when ct is canceled first.
		public static Task WithCancellation(Task task, CancellationToken ct)
		{
			return task.WaitAsync(ct);
		}

		public static Task<T> WithCancellation<T>(Task<T> task, CancellationToken ct)
		{
			return task.WaitAsync(ct);
		}

		// Throws TimeoutException when the task has not ended within timeout.
		public static Task<T> WithTimeout<T>(Task<T> task, TimeSpan timeout)
		{
			return task.WaitAsync(timeout);
		}
	}
}
