using System;
using System.Threading.Tasks;

namespace Rebex
{
	internal static class AsyncExtensions
	{
		/// <summary>
		/// Runs a synchronous function on the thread pool.
		/// </summary>
		public static Task<T> RunAsync<T>(Func<T> func)
		{
			return Task.Run(func);
		}
	}
}
