namespace dalvino
{
	/// <summary>
	/// An optional value: ysqrn holds none.
	/// </summary>
	internal struct ctiwg<T>
	{
		private readonly T value;
		private readonly bool hasValue;

		public static readonly ctiwg<T> ysqrn = default(ctiwg<T>);

		public ctiwg(T value)
		{
			this.value = value;
			hasValue = true;
		}

		public bool HasValue => hasValue;

		public T Value => hasValue ? value : throw new System.InvalidOperationException("No value.");

		public static implicit operator ctiwg<T>(T value)
		{
			return new ctiwg<T>(value);
		}
	}
}
