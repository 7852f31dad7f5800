/*
 * Keeps the list of server modules bound to local endpoints and answers lookups by endpoint, port,
 * IP address or module. Public callers get a read-only view: the mutating ICollection members
 * throw, and only the internal Add and Remove change the list. Each public GetBindings overload
 * checks its argument and then calls one private filter. The filter treats a null address or
 * module, or a negative port, as a wildcard. Every lookup returns a new collection, empty when
 * nothing matches, and never null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Rebex.Net.Servers.Core;
using System.Linq;

namespace Rebex.Net.Servers
{
	/// <summary>
	/// Represents a collection of module bindings to one or multiple endpoints.
	/// </summary>
	public class BindingCollection : ICollection<Binding>
	{
		#region Fields

		/// <summary>
		/// Bindings in insertion order; Add does no duplicate check, so the same endpoint and
		/// module pair can appear twice.
		/// </summary>
		readonly List<Binding> m_bindings;

		#endregion

		#region Constructors

		internal BindingCollection()
		{
			m_bindings = new List<Binding>();
		}

		#endregion

		#region Internal methods

		internal void Add(EndPoint endPoint, ServerModule module)
		{
			m_bindings.Add(new Binding(endPoint, module));
		}

		/// <summary>
		/// List.Remove takes out only the first equal entry and returns false when there is none.
		/// </summary>
		internal bool Remove(Binding binding)
		{
			return m_bindings.Remove(binding);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the number of bindings within the collection.
		/// </summary>
		public int Count
		{
			get { return m_bindings.Count; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns an enumerator which iterates through the collection.
		/// </summary>
		public IEnumerator<Binding> GetEnumerator()
		{
			return m_bindings.GetEnumerator();
		}

		/// <summary>
		/// Tries to get a binding instance for the given endpoint.
		/// </summary>
		/// <param name="endPoint">The binding's local endpoint.</param>
		/// <returns>If bindings for the specified endpoint are found, a BindingCollection instance, otherwise an empty BindingCollection instance.</returns>
		public BindingCollection GetBindings(EndPoint endPoint)
		{
			if (endPoint == null)
				throw new ArgumentNullException("endPoint");
			// Only IP endpoints can match a binding, so any other EndPoint type yields an empty
			// result instead of an exception.
			var tp = endPoint as System.Net.IPEndPoint;
			if (tp == null)
				return new BindingCollection();
			return GetBindings(tp.Address, tp.Port, null);
		}

		/// <summary>
		/// Tries to get binding instances for the given port number.
		/// </summary>
		/// <param name="port">The binding's local port number.</param>
		/// <returns>If bindings for the specified port are found, a BindingCollection instance, otherwise an empty BindingCollection instance.</returns>
		public BindingCollection GetBindings(int port)
		{
			// Ports must be 1 to 65535, so 0 and negative values are rejected; the private filter
			// uses -1 to mean any port.
			if (port <= 0 || port > 65535)
				throw dalvino.CoreHelpers.CreateInvalidParameterException("port", port, "Invalid port.");

			return GetBindings(null, port, null);
		}

		/// <summary>
		/// Tries to get bindings for the given local IP address.
		/// </summary>
		/// <param name="address">The IP address of a get binding instances for the specified IP address.</param>
		/// <returns>A BindingCollection instance containing oll found bindings for the specified IP address.</returns>
		public BindingCollection GetBindings(IPAddress address)
		{
			if (address == null)
				throw new ArgumentNullException("address");

			return GetBindings(address, -1, null);
		}

		/// <summary>
		/// Tries to get module bindings for the given server module instance.
		/// </summary>
		/// <param name="module">The server module whose bindings will be sought.</param>
		/// <returns>A BindingCollection instance containing oll found bindings for the specified module instance.</returns>
		public BindingCollection GetBindings(ServerModule module)
		{
			if (module == null)
				throw new ArgumentNullException("module");

			return GetBindings(null, -1, module);
		}

		/// <summary>
		/// Shallow copy: the same Binding objects go into a new list, so later Add or Remove calls
		/// on this collection leave the clone unchanged.
		/// </summary>
		internal BindingCollection Clone()
		{
			var result = new BindingCollection();
			foreach (var item in m_bindings)
			{
				result.m_bindings.Add(item);
			}
			return result;
		}

		/// <summary>
		/// All given criteria must hold together. For example, GetBindings(address) passes port -1
		/// and a null module, so it returns every binding on that address, whatever its port or
		/// module.
		/// </summary>
		private BindingCollection GetBindings(IPAddress address, int port, ServerModule module)
		{
			var result = new BindingCollection();
			foreach (var binding in m_bindings)
			{
				if (module != null && binding.Module != module)
					continue;
				// IPAddress.Equals compares family and bytes, so a binding on IPAddress.Any does
				// not match a query for a specific address.
				if (address != null && !address.Equals(binding.Address))
					continue;
				if (port >= 0 && binding.Port != port)
					continue;
				result.m_bindings.Add(binding);
			}

			return result;
		}

		#endregion

		#region ICollection<Binding> interface implementation

		/// <summary>
		/// Every mutating ICollection member ends here, which matches IsReadOnly returning true.
		/// </summary>
		private void ThrowReadOnly()
		{
			throw new NotSupportedException("The Bindings collection is read-only. Use Server object's Bind and Unbind methods to modify server bindings.");
		}

		void ICollection<Binding>.Add(Binding item)
		{
			ThrowReadOnly();
		}

		void ICollection<Binding>.Clear()
		{
			ThrowReadOnly();
		}

		bool ICollection<Binding>.Contains(Binding item)
		{
			return m_bindings.Contains(item);
		}

		void ICollection<Binding>.CopyTo(Binding[] array, int arrayIndex)
		{
			// Copies from a ToList snapshot, so List.CopyTo raises the usual exceptions for a null
			// array, a bad index or too little space.
			m_bindings.ToList().CopyTo(array, arrayIndex);
		}

		bool ICollection<Binding>.IsReadOnly
		{
			get { return true; }
		}

		bool ICollection<Binding>.Remove(Binding item)
		{
			ThrowReadOnly();
			// ThrowReadOnly always throws, so this return only satisfies the bool signature.
			return false;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		#endregion
	}
}
