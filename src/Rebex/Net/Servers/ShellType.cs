namespace Rebex.Net.Servers
{
	/// <summary>
	/// The shell a user's SSH sessions get.
	/// </summary>
	public enum ShellType
	{
		/// <summary>Chosen by the user's file system: Scp with a root, Empty without.</summary>
		Default,
		/// <summary>A shell that runs only custom commands.</summary>
		Empty,
		/// <summary>A shell that also runs the scp command.</summary>
		Scp,
	}
}
