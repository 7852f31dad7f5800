using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Security.Cryptography;

namespace dalvino
{
	/// <summary>
	/// Decides SSH user authentication for one session and one user name (SshAuthenticationModule).
	/// vtglb runs before any other member.
	/// </summary>
	internal interface pskyv
	{
		Task vtglb();

		bool duogx();

		IEnumerable<string> ezxyj();

		qbgkr cexbz();

		pksss jxryg();

		Task<bool> oifth(string oldPassword, string newPassword);

		Task<AuthenticationHandler> fjhmi(string password);

		Task<bool> kkeyk(SshPublicKey key, string keyAlgorithm);

		Rebex.Security.Authentication.SspiAuthentication wkhen(IEnumerable<ObjectIdentifier> preferredMechanisms, out ObjectIdentifier selectedMechanism);

		Task<AuthenticationHandler> duhjr(IntPtr context);

		Task<AuthenticationHandler> nlsfn(SshPublicKey key, byte[] signature, byte[] data, string keyAlgorithm);
	}
}
