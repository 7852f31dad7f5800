namespace Rebex
{
	/// <summary>
	/// The granularity for
	/// <see cref="IO.FileSystemItemComparerType.LastWriteTime"/>
	/// comparison.
	/// </summary>
	internal enum TimeComparisonGranularity : int
	{
		/// <summary>
		/// Time is not compared.
		/// </summary>
		None = 0,

		/// <summary>
		/// Time is compared with second precission.
		/// </summary>
		Seconds = 1,

		/// <summary>
		/// Time is compared with two second granularity.
		/// </summary>
		/// <remarks>
		/// Some operation systems (eg. Win 98) have write times accurate only within two seconds.
		/// </remarks>
		TwoSeconds = 2,

		/// <summary>
		/// Time is compared with daily granularity.
		/// </summary>
		/// <remarks>
		/// Some operation systems (eg. Win 95) have write times accurate only within one day.
		/// </remarks>
		Days = 5
	}
}
