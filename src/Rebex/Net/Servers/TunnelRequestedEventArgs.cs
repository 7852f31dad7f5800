/*
 * Carries one tunnel request to the application's handlers. The requested host, port, session,
 * user and request type are read-only, and Accept is the only value a handler can write back.
 */
using System;
using System.ComponentModel;

namespace Rebex.Net.Servers;

public class TunnelRequestedEventArgs : EventArgs
{
	private TunnelRequestType type;

	private string hostName;

	private int port;

	private ServerSession session;

	private FileServerUser user;

	private bool accept;

	public bool IsOutgoing => Type == TunnelRequestType.OutgoingTunnel;

	/// <summary>
	/// For a StartListening request, both IsOutgoing and IsIncoming are false.
	/// </summary>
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

	public string HostName
	{
		get
		{
			return hostName;
		}
		private set
		{
			hostName = value;
		}
	}

	public int Port
	{
		get
		{
			return port;
		}
		private set
		{
			port = value;
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This property has been deprecated. Use HostName instead.", false)]
	[Browsable(false)]
	public string RemoteHostName => HostName;

	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This property has been deprecated. Use Port instead.", false)]
	[Browsable(false)]
	public int RemotePort => Port;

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

	/// <summary>
	/// The constructor sets this to true, so a request stays approved unless a handler sets it to
	/// false.
	/// </summary>
	public bool Accept
	{
		get
		{
			return accept;
		}
		set
		{
			accept = value;
		}
	}

	internal TunnelRequestedEventArgs(ServerUser user, ServerSession session, string hostName, int port, TunnelRequestType type)
	{
		// This is null when the given user is not a FileServerUser.
		this.User = user as FileServerUser;
		this.Session = session;
		this.HostName = hostName;
		this.Port = port;
		this.Type = type;
		this.Accept = true;
	}
}
