namespace dalvino
{
	/// <summary>
	/// Reads and writes options that have no public property, by name.
	/// </summary>
	internal interface IInternalOptions
	{
		object GetOption(string name);

		void SetOption(string name, object value);
	}
}
