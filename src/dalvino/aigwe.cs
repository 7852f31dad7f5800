namespace dalvino
{
	internal static class aigwe
	{
		/// <summary>
		/// Returned for an option name the object does not know.
		/// </summary>
		public static readonly object axuvz = new object();
	}
}
