/*
 * Event data carrying one immutable message string, set once in the constructor.
 */
using System;

namespace Rebex.Net
{
	[System.Serializable]
	internal class SshMessageEventArgs : System.EventArgs
	{
		private readonly string message;

		public string Message { get { return message; } }

		public SshMessageEventArgs(string message) : base()
		{
			this.message = message;
		}
	}
}
