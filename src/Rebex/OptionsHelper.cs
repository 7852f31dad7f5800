namespace Rebex
{
	internal static class OptionsHelper
	{
		/// <summary>
		/// What IOptions.GetOption returns for an option name it does not know.
		/// </summary>
		public static readonly object Unsupported = new object();
	}
}
