/*
 * Wraps a value with a flag so a default T can be told apart from no value; reading Value without
 * one throws InvalidOperationException.
 */
namespace dalvino
{
	/// <summary>
	/// An optional value: None holds none.
	/// </summary>
	internal struct Optional<T>
	{
		private readonly T value;
		private readonly bool hasValue;

		public static readonly Optional<T> None = default(Optional<T>);

		public Optional(T value)
		{
			this.value = value;
			hasValue = true;
		}

		public bool HasValue => hasValue;

		public T Value => hasValue ? value : throw new System.InvalidOperationException("No value.");

		public static implicit operator Optional<T>(T value)
		{
			return new Optional<T>(value);
		}
	}
}
