namespace dalvino
{
	/// <summary>
	/// A module's own keyboard-interactive handler; when IAuthenticationModule.GetKeyboardInteractiveHandler gives none, the userauth
	/// service asks for the password through keyboard-interactive prompts.
	/// </summary>
	internal interface IKeyboardInteractiveHandler
	{
	}
}
