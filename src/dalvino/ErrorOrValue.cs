namespace dalvino
{
	/// <summary>
	/// Either a failure code (T1) or a result (T2), e.g. the outcome of opening a channel.
	/// </summary>
	internal struct ErrorOrValue<T1, T2>
	{
		public ErrorOrValue(T1 error)
		{
			Error = error;
			Value = default(T2);
			IsSuccess = false;
		}

		public ErrorOrValue(T2 value)
		{
			Error = default(T1);
			Value = value;
			IsSuccess = true;
		}

		public bool IsSuccess { get; }

		public T1 Error { get; }

		public T2 Value { get; }

		public static implicit operator ErrorOrValue<T1, T2>(T1 error)
		{
			return new ErrorOrValue<T1, T2>(error);
		}

		public static implicit operator ErrorOrValue<T1, T2>(T2 value)
		{
			return new ErrorOrValue<T1, T2>(value);
		}
	}
}
