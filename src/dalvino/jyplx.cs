namespace dalvino
{
	/// <summary>
	/// An outgoing SSH message; the transport sends what WriteTo writes.
	/// </summary>
	internal abstract class jyplx
	{
		/// <summary>Writes the payload, message number first.</summary>
		public abstract void WriteTo(knhvf payload);
	}
}
