using Rebex.Net;
using Rebex.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// Base of a host's key-exchange answers over its SshParameters.
	/// </summary>
	internal abstract class etlnv : quxyt
	{
		protected abstract SshParameters ocekt();

		public bool vibcn => true;

		public abstract string[] phlyp(string algorithms);

		public abstract string[] fmmnu();

		public abstract yelpj ojkfd(string algorithm);

		public abstract int[] rqjtp();

		public abstract bool fcgec(int keySize, out DiffieHellmanParameters parameters);
	}
}
