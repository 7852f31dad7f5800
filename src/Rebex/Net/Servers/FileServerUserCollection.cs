/*
 * Presents the server's user dictionary as FileServerUser objects and adds users with an optional
 * root folder, starting directory and shell type. Every public Add overload fills the values it
 * lacks with null or ShellType.Default and forwards to the internal five-argument Add. That method
 * constructs the user, passes it to the inherited Add(user) and returns it. These methods only
 * forward, so the checks listed in the exception docs are made by the FileServerUser constructor
 * or the inherited Add, not here. ConvertUser hands each stored ServerUser to
 * FileServerUser.From for conversion.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Contains collection of <see cref="FileServerUser"/>s.
	/// </summary>
	public class FileServerUserCollection :UserCollection<FileServerUser>
	{
		/// <summary>
		/// The server's constructor supplies the dictionary, and it goes straight to the base
		/// class, so this class keeps no field of its own.
		/// </summary>
		internal FileServerUserCollection(IDictionary<string, ServerUser> users)
			: base(users)
		{
		}

		//
		// location: helper
		//

		internal override FileServerUser ConvertUser(ServerUser user)
		{
			// Conversion of each stored ServerUser is left entirely to
			// FileServerUser.From.
			return FileServerUser.From(user);
		}

		//
		// add
		//

		/// <summary>
		/// Adds the specified user to the server.
		/// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">User password.</param>
		/// <returns><see cref="FileServerUser"/> object with configuration for the newly added user.</returns>
		/// <exception cref="ObjectDisposedException">The corresponding <see cref="FileServer"/> instance has been disposed.</exception>
		/// <exception cref="ArgumentException"><i>userName</i> is null, empty or contains invalid characters.</exception>
		/// <exception cref="ArgumentNullException"><i>password</i> is null or empty.</exception>
		/// <exception cref="ArgumentException"><i>userName</i> is already in use.</exception>
		/// <exception cref="InvalidOperationException">The <see cref="FileServer.Settings"/>.<see cref="Core.ServerSettings.AllowAnonymousLogin">AllowAnonymousLogin</see> property is set to true.</exception>
		public FileServerUser Add(string userName, string password)
		{
			// The casts make the call resolve to the four-string overload, which then applies
			// ShellType.Default.
			return this.Add(userName, password, (string)null, (string)null);
		}

		/// <summary>
		/// Adds the specified user to the server.
		/// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">User password.</param>
		/// <param name="physicalRootPath">Path to the directiory that will be mapped to the root directory of the virtual file system presented to the user.</param>
		/// <returns><see cref="FileServerUser"/> object with configuration for the newly added user.</returns>
		/// <exception cref="ObjectDisposedException">The corresponding <see cref="FileServer"/> instance has been disposed.</exception>
		/// <exception cref="ArgumentException"><i>userName</i> is null, empty or contains invalid characters.</exception>
		/// <exception cref="ArgumentNullException"><i>password</i> is null or empty.</exception>
		/// <exception cref="ArgumentException"><i>userName</i> is already in use.</exception>
		/// <exception cref="InvalidOperationException">The <see cref="FileServer.Settings"/>.<see cref="Core.ServerSettings.AllowAnonymousLogin">AllowAnonymousLogin</see> property is set to true.</exception>
		public FileServerUser Add(string userName, string password, string physicalRootPath)
		{
			// No initial virtual path is given, so the user is constructed with it set to null.
			return this.Add(userName, password, physicalRootPath, null, ShellType.Default);
		}

		/// <summary>
		/// Adds the specified user to the server.
		/// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">User password.</param>
		/// <param name="shellType">The type of the shell that will be available to the user.</param>
		/// <returns><see cref="FileServerUser"/> object with configuration for the newly added user.</returns>
		public FileServerUser Add(string userName, string password, ShellType shellType)
		{
			// Both paths are null, and the caller chooses only the shell type.
			return this.Add(userName, password, null, null, shellType);
		}

		/// <summary>
		/// Adds the specified user to the server.
		/// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">User password.</param>
		/// <param name="physicalRootPath">Path to the directiory that will be mapped to the root directory of the virtual file system presented to the user.</param>
		/// <param name="shellType">The type of the shell that will be available to the user.</param>
		/// <returns><see cref="FileServerUser"/> object with configuration for the newly added user.</returns>
		public FileServerUser Add(string userName, string password, string physicalRootPath, ShellType shellType)
		{
			// Only the initial virtual path is left null here.
			return this.Add(userName, password, physicalRootPath, null, shellType);
		}

		/// <summary>
		/// Adds the specified user to the server.
		/// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">User password.</param>
		/// <param name="physicalRootPath">Path to the directiory that will be mapped to the root directory of the virtual file system presented to the user.</param>
		/// <param name="initialVirtualPath">Initial working directory of the user.</param>
		/// <returns><see cref="FileServerUser"/> object with configuration for the newly added user.</returns>
		/// <exception cref="ObjectDisposedException">The corresponding <see cref="FileServer"/> instance has been disposed.</exception>
		/// <exception cref="ArgumentException"><i>userName</i> is null, empty or contains invalid characters.</exception>
		/// <exception cref="ArgumentNullException"><i>password</i> is null or empty.</exception>
		/// <exception cref="ArgumentException"><i>userName</i> is already in use.</exception>
		/// <exception cref="InvalidOperationException">The <see cref="FileServer.Settings"/>.<see cref="Core.ServerSettings.AllowAnonymousLogin">AllowAnonymousLogin</see> property is set to true.</exception>
		public FileServerUser Add(string userName, string password, string physicalRootPath, string initialVirtualPath)
		{
			return this.Add(userName, password, physicalRootPath, initialVirtualPath, ShellType.Default);
		}

		/// <summary>
		/// All public overloads end here, and the caller gets back the same instance that was
		/// passed to the inherited Add.
		/// </summary>
		internal FileServerUser Add(string userName, string password, string physicalRootPath, string initialVirtualPath, ShellType shellType)
		{
			FileServerUser user = new FileServerUser(userName, password, physicalRootPath, initialVirtualPath, shellType);
			// If the inherited Add throws, the exception propagates and no user is returned.
			this.Add(user);
			return user;
		}
	}
}
