namespace Rebex
{
	/// <summary>
	/// What the start-up check looks at.
	/// </summary>
	internal sealed class StartupEnvironment
	{
		private StartupEnvironment()
		{
		}

		public static StartupEnvironment Get()
		{
			return new StartupEnvironment();
		}
	}
}
