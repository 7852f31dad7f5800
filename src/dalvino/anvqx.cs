using System;

namespace dalvino
{
	/// <summary>
	/// Throws the exceptions of a misused object.
	/// </summary>
	internal static class anvqx
	{
		/// <summary>Use of a value of type T that was never set.</summary>
		public static void ihcid<T>()
		{
			throw new InvalidOperationException(typeof(T).Name + " is not initialized.");
		}

		/// <summary>Use of a disposed object.</summary>
		public static void zqmxv(Type type)
		{
			throw new ObjectDisposedException(type.Name);
		}
	}
}
