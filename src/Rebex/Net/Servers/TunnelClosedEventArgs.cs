/*
 * Describes a finished tunnel to handlers: its request type, the session, that session's user, the
 * remote end point and the numeric id, all fixed at construction.
 */
using System;
using System.Net;

namespace Rebex.Net.Servers;

public class TunnelClosedEventArgs : EventArgs
{
	private TunnelRequestType type;

	private ServerSession session;

	private FileServerUser user;

	private EndPoint remoteEndPoint;

	private int id;

	public bool IsOutgoing => Type == TunnelRequestType.OutgoingTunnel;

	public bool IsIncoming => Type == TunnelRequestType.IncomingTunnel;

	public TunnelRequestType Type
	{
		get
		{
			return type;
		}
		private set
		{
			type = value;
		}
	}

	public ServerSession Session
	{
		get
		{
			return session;
		}
		private set
		{
			session = value;
		}
	}

	public FileServerUser User
	{
		get
		{
			return user;
		}
		private set
		{
			user = value;
		}
	}

	public EndPoint RemoteEndPoint
	{
		get
		{
			return remoteEndPoint;
		}
		private set
		{
			remoteEndPoint = value;
		}
	}

	public int Id
	{
		get
		{
			return id;
		}
		private set
		{
			id = value;
		}
	}

	internal TunnelClosedEventArgs(ServerSession session, EndPoint remoteEndPoint, int id, TunnelRequestType type)
	{
		Type = type;
		Session = session;
		// Read from the session, so session must be non-null; the user is null when it is not a
		// FileServerUser.
		User = session.User as FileServerUser;
		RemoteEndPoint = remoteEndPoint;
		Id = id;
	}
}
