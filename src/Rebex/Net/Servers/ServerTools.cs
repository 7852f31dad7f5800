using System;

namespace Rebex.Net.Servers
{
	internal static class ServerTools
	{
		/// <summary>
		/// Where a session's file system writes its log.
		/// </summary>
		internal interface ILogWriter
		{
			void Write(LogLevel level, string format, params object[] args);
			bool IsEnabled(LogLevel level);
		}
	}
}
