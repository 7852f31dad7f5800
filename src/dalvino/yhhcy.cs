using System;

namespace dalvino
{
	internal static class yhhcy
	{
		/// <summary>The exception for an argument value outside its allowed range.</summary>
		public static Exception hjtkz(string paramName, object value, string message)
		{
			return new ArgumentOutOfRangeException(paramName, value, message);
		}
	}
}
