/*
 * Pairs a server session with the task that starts it; the constructor throws
 * ArgumentNullException naming whichever of the two is null.
 */
using System;
using Rebex.Net.Servers;

namespace dalvino;

internal struct SessionStartEntry
{
	[ttxri]
	public ServerSession Session;

	[ttxri]
	public System.Threading.Tasks.Task SessionStartTask;

	public SessionStartEntry(ServerSession session, System.Threading.Tasks.Task sessionStartTask)
	{
		if (session == null)
		{
			throw new ArgumentNullException("session");
		}
		if (sessionStartTask == null)
		{
			throw new ArgumentNullException("sessionStartTask");
		}
		this.Session = session;
		this.SessionStartTask = sessionStartTask;
	}
}
