using System;

namespace Rebex.Net.Servers.Ftp
{
	/// <summary>
	/// A failure of an FTP session; the client gets the message in a reply. When closeSession is
	/// true the session ends after that reply.
	/// </summary>
	internal class FtpSessionException : Exception
	{
		public FtpSessionException(string message, bool closeSession)
			: base(message)
		{
			CloseSession = closeSession;
		}

		public bool CloseSession { get; private set; }
	}
}
