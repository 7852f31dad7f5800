namespace Rebex
{
	/// <summary>
	/// Checked by Server.Start before it listens; a failure is a StartupCheckException.
	/// </summary>
	internal static class StartupCheck
	{
		public static void Verify(StartupEnvironment environment)
		{
			if (environment == null)
			{
				throw new StartupCheckException("Startup environment not available.");
			}
		}
	}
}
