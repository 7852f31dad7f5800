/*
 * String helpers: invariant formatting and the checks of names.
 */
using System.Globalization;

namespace dalvino
{
	internal static class StringHelper
	{
		public static string Format(string format, object arg0)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0);
		}

		public static string Format(string format, object arg0, object arg1)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0, arg1);
		}

		public static string Format(string format, object arg0, object arg1, object arg2)
		{
			return string.Format(CultureInfo.InvariantCulture, format, arg0, arg1, arg2);
		}

		public static string FormatArray(string format, object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		public static string Format(string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		/// <summary>True for an empty or blank name.</summary>
		public static bool IsBlank(string value)
		{
			return string.IsNullOrWhiteSpace(value);
		}

		/// <summary>True when every character is an ASCII letter or digit or one of the extra characters.</summary>
		public static bool IsAlphanumericOr(string value, char[] extra)
		{
			foreach (char c in value)
			{
				if (!char.IsAsciiLetterOrDigit(c) && System.Array.IndexOf(extra, c) < 0)
				{
					return false;
				}
			}
			return true;
		}
	}
}
