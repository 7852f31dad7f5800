using System;

namespace dalvino
{
	internal static class CoreHelpers
	{
		/// <summary>The exception for an argument value outside its allowed range.</summary>
		public static Exception CreateInvalidParameterException(string paramName, object value, string message)
		{
			return new ArgumentOutOfRangeException(paramName, value, message);
		}
	}
}
