namespace Rebex.Net.Servers
{
	/// <summary>
	/// Options read and written by name.
	/// </summary>
	public interface IOptions
	{
		/// <summary>
		/// Gets the value of the named option.
		/// </summary>
		object GetOption(string optionName);

		/// <summary>
		/// Sets the value of the named option.
		/// </summary>
		void SetOption(string optionName, object value);
	}
}
