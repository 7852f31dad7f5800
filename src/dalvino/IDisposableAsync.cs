using System.Threading.Tasks;

namespace dalvino
{
	/// <summary>
	/// An object released asynchronously.
	/// </summary>
	internal interface IDisposableAsync
	{
		Task DisposeAsync();
	}
}
