using System;

namespace dalvino
{
	/// <summary>
	/// Event data carrying one value (e.g. the error a connection closed with, or null).
	/// </summary>
	internal class tysva<T> : EventArgs
	{
		public tysva(T value)
		{
			zwfui = value;
		}

		public T zwfui { get; }
	}
}
