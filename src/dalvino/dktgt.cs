namespace dalvino
{
	/// <summary>
	/// Reads and writes options that have no public property, by name.
	/// </summary>
	internal interface dktgt
	{
		object pblem(string name);

		void clxwz(string name, object value);
	}
}
