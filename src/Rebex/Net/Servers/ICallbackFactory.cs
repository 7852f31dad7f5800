using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Supplies a user's multi-factor callback: it gets a prompt answer and gives true (accepted),
	/// false (refused) or null (ask again).
	/// </summary>
	internal interface ICallbackFactory
	{
		Func<string, Task<bool?>> GetMfaCallbackFunc(out IDictionary<string, object> opts);
	}
}
