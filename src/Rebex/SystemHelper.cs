using System;

namespace Rebex
{
	internal static class SystemHelper
	{
		/// <summary>The machine name without a domain part.</summary>
		public static string GetShortMachineName()
		{
			string name = Environment.MachineName;
			int dot = name.IndexOf('.');
			return dot > 0 ? name.Substring(0, dot) : name;
		}
	}
}
