namespace dalvino
{
	internal static class UnsupportedOption
	{
		/// <summary>
		/// Returned for an option name the object does not know.
		/// </summary>
		public static readonly object Value = new object();
	}
}
