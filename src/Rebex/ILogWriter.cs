/*
 * Defines the logging contract: a writer with a LogLevel threshold and two overloads, one for text
 * and one for a byte range, each tagged with source type, object id and area. A small provider
 * interface exposes one writer.
 */
using System;

namespace Rebex
{
	/// <summary>
	/// Represents a log writer.
	/// </summary>
	public interface ILogWriter
	{
		/// <summary>
		/// Specifies what messages will be logged by <see cref="ILogWriter"/>.
		/// See <see cref="LogLevel"/>.
		/// </summary>
		LogLevel Level { get; set; }

		/// <summary>
		/// Writes the specified string and line terminator to the log writer.
		/// </summary>
		void Write(LogLevel level, Type objectType, int objectId, string area, string message);

		/// <summary>
		/// Writes the specified bytes and message to the log writer.
		/// </summary>
		void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length);
	}

	/// <summary>
	/// Lets a component expose the writer it logs to; the property is read-only.
	/// </summary>
	interface ILogWriterProvider
	{
		ILogWriter LogWriter { get; }
	}
}
