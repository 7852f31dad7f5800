using System;

namespace dalvino
{
	/// <summary>
	/// Event data carrying one value (e.g. the error a connection closed with, or null).
	/// </summary>
	internal class ValueEventArgs<T> : EventArgs
	{
		public ValueEventArgs(T value)
		{
			Value = value;
		}

		public T Value { get; }
	}
}
