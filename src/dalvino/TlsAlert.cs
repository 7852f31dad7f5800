/*
 * A TLS alert: level and description.
 */
namespace dalvino
{
    internal class TlsAlert
    {
        /// <summary>
        /// Keeps both values exactly as passed; neither is validated, and both properties are
        /// read-only afterwards.
        /// </summary>
        public TlsAlert(AlertLevel level, AlertDescription description)
        {
            Level = level;
            Description = description;
        }

        public AlertLevel Level { get; }

        public AlertDescription Description { get; }
    }
}
