/*
 * An exception carrying only a message, which StartupCheck.Verify throws when its check fails.
 */
using System;

namespace Rebex
{
	internal sealed class StartupCheckException : Exception
	{
		public StartupCheckException(string message)
			: base(message)
		{
		}
	}
}
