/*
 * A TLS 1.3 Certificate message: the request context and the entries.
 */
namespace dalvino
{
    internal class syjiw
    {
        public syjiw(lqewi<byte> context, lqewi<sapyk> entries)
        {
            rfhvn = context;
            xnnzd = entries;
        }

        public lqewi<byte> rfhvn { get; }

        public lqewi<sapyk> xnnzd { get; }
    }
}
