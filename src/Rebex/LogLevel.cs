namespace Rebex
{
    /// <summary>
    /// Specifies detail level for <see cref="ILogWriter"/>.
    /// </summary>
    /// <remarks>
    /// Log levels are cumulative - each higher log level includes all output of 
    /// the lower log levels.  For example, setting a component's log level to Info
    /// makes the component write all Error and Info messages.
    /// </remarks>
    public enum LogLevel
    {
        /// <summary>
        /// Log everything.
        /// </summary>
        Verbose = 10,
        /// <summary>
        /// Log debug information (component internal information, stack trace, etc).
        /// </summary>
        Debug = 20,
        /// <summary>
        /// Log normal actions (information messages, events, etc).
        /// </summary>
        Info = 30,
        /// <summary>
        /// Log errors only.
        /// </summary>
        Error = 40,
        /// <summary>
        /// Logging is off.
        /// </summary>
        Off = int.MaxValue
    }
}
