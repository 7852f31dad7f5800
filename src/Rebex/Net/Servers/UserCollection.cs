/*
 * The users of a server, over the server's case-insensitive dictionary. Subclasses turn a stored
 * ServerUser into the collection's user type (ConvertUser).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Collection of users of a server.
	/// </summary>
	public abstract class UserCollection<T> : IEnumerable<T> where T : ServerUser
	{
		private readonly IDictionary<string, ServerUser> users;

		internal UserCollection(IDictionary<string, ServerUser> users)
		{
			this.users = users;
		}

		internal abstract T ConvertUser(ServerUser user);

		/// <summary>
		/// Gets the number of users.
		/// </summary>
		public int Count
		{
			get { lock (users) { return users.Count; } }
		}

		/// <summary>
		/// Gets the user of the given name (case-insensitive), or null.
		/// </summary>
		public T this[string userName]
		{
			get
			{
				ServerUser user;
				lock (users)
				{
					users.TryGetValue(userName, out user);
				}
				return user == null ? null : ConvertUser(user);
			}
		}

		/// <summary>
		/// Adds a user.
		/// </summary>
		/// <exception cref="ArgumentNullException"><paramref name="user"/> is null.</exception>
		/// <exception cref="ArgumentException">The user name is already in use.</exception>
		public void Add(T user)
		{
			if (user == null)
			{
				throw new ArgumentNullException(nameof(user));
			}
			lock (users)
			{
				if (users.ContainsKey(user.Name))
				{
					throw new ArgumentException("User name is already in use.", nameof(user));
				}
				users.Add(user.Name, user);
			}
		}

		/// <summary>
		/// Removes the user of the given name.
		/// </summary>
		public bool Remove(string userName)
		{
			lock (users)
			{
				return users.Remove(userName);
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			ServerUser[] snapshot;
			lock (users)
			{
				snapshot = users.Values.ToArray();
			}
			return snapshot.Select(ConvertUser).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
