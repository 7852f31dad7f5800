using System;

namespace Rebex
{
	internal static class TF
	{
		/// <summary>The exception for a value outside an enumeration.</summary>
		public static Exception CreateEnumOutOfRangeException(string paramName, object value, string message)
		{
			return new ArgumentOutOfRangeException(paramName, value, message);
		}
	}
}
