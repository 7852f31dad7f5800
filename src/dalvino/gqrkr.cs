/*
 * A TLS alert: level and description.
 */
namespace dalvino
{
    internal class gqrkr
    {
        public gqrkr(AlertLevel level, AlertDescription description)
        {
            lzqvh = level;
            vjfpd = description;
        }

        public AlertLevel lzqvh { get; }

        public AlertDescription vjfpd { get; }
    }
}
