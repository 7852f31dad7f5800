namespace Rebex.IO.FileSystem
{
	/// <summary>
	/// Gives the services an object wraps; null for a service it does not have.
	/// </summary>
	internal interface IWrappedServices
	{
		T GetWrapped<T>() where T : class;
	}
}
