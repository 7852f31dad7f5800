using System;

namespace dalvino
{
	/// <summary>
	/// Throws the exceptions of a misused object.
	/// </summary>
	internal static class ThrowHelper
	{
		/// <summary>Use of a value of type T that was never set.</summary>
		public static void ThrowNotInitialized<T>()
		{
			throw new InvalidOperationException(typeof(T).Name + " is not initialized.");
		}

		/// <summary>Use of a disposed object.</summary>
		public static void ThrowObjectDisposed(Type type)
		{
			throw new ObjectDisposedException(type.Name);
		}
	}
}
