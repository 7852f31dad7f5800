namespace Rebex
{
	/// <summary>
	/// Specifies whether an interval bound belongs to the interval.
	/// </summary>
	internal enum IntervalBoundMode
	{
		/// <summary>
		/// The bound is included.
		/// </summary>
		Include = 0,

		/// <summary>
		/// The bound is excluded.
		/// </summary>
		Exclude = 1,
	}
}
