/*
 * A TLS alert: level and description.
 */
namespace dalvino
{
    internal class gqrkr
    {
        public gqrkr(lqxex level, ibuaw description)
        {
            lzqvh = level;
            vjfpd = description;
        }

        public lqxex lzqvh { get; }

        public ibuaw vjfpd { get; }
    }
}
