/*
 * Abstract base for a named server module. A derived module supplies its protocol by overriding
 * CreateHost, which the framework calls to build the ServerModuleHost that then serves client
 * connections. The name is fixed at construction and is never null. The base versions of
 * GetDefaultPort and CreateHost only throw, so a usable module must override CreateHost, and must
 * also override GetDefaultPort if bindings need a default port.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using dalvino;
using Rebex.Net.Servers.Core;

namespace Rebex.Net.Servers.Core
{
    /// <summary>
    /// Represents a single server module, such as the SFTP protocol, CalDAV etc.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The central part of any server module is its host, represented by the <see cref="ServerModuleHost"/> class.
    /// For each client connected to the server, the host creates a logical <see cref="ServerSession"/> instance.
    /// The host then starts listening for client data, processes it in a way particular to a given protocol.
    /// </para>
    /// <note>
    /// <para>
    /// Host-less modules aren't fully supported yet, so make sure you override the
    /// <see cref="CreateHost(Server)"/> method in your module.
    /// </para>
    /// </note>
    /// </remarks>
    public abstract class ServerModule
    {
        /// <summary>
        /// Gets the name of this module.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// <para>
        /// Initializes a new instance of this class.
        /// </para>
        /// <note>
        /// This constructor is supposed to be called from the constructors of derived classes.
        /// </note>
        /// </summary>
        /// <param name="name">The name of the module. It has to be unique within the scope of the given <see cref="Server"/> instance.</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is <c>null</c>.</exception>
        protected ServerModule(string name)
        {
            // Null is rejected here, so Name is never null for the module's lifetime.
            if (name == null)
                throw new ArgumentNullException("name");

            // The setter is private, so this is the only assignment of Name.
            Name = name;
        }

        /// <summary>
        /// Gets the port that should be suggested as default if user creates a <see cref="ServerBinding"/> from this module.
        /// </summary>
        /// <returns>The default port that this module suggests.</returns>
        public virtual int GetDefaultPort()
        {
            // The base has no port. Modules that can be bound without an explicit port override
            // this, as SshSubsystemModule does with 22.
            throw new InvalidOperationException("This module does not have a default port.");
        }

        /// <summary>
        /// Constructs a <see cref="ServerModuleHost"/> suitable for a given server.
        /// This method is used internally by a framework and shouldn't usually be called manually.
        /// </summary>
        /// <param name="server">A server to construct the host for.</param>
        /// <returns>The constructed host.</returns>
        /// <exception cref="NotSupportedException">Host-less modules are not supported yet.</exception>
        protected internal virtual ServerModuleHost CreateHost(Server server)
        {
            // Reached only when a derived class does not override this method.
            throw new NotSupportedException("Host-less modules are not supported yet.");
        }
    }
}
