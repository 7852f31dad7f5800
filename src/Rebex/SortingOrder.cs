namespace Rebex
{
	/// <summary>
	/// Lists the available sorting order values.
	/// </summary>
	internal enum SortingOrder
	{
		/// <summary>
		/// Ascending sorting order (A-Z, 0-9).
		/// </summary>
		Ascending = 0,

		/// <summary>
		/// Descending sorting order (Z-A, 9-0).
		/// </summary>
		Descending = 1,
	}
}
