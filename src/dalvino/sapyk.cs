/*
 * One entry of a TLS 1.3 Certificate message: type, request context, data and extensions.
 */
namespace dalvino
{
    internal class sapyk
    {
        public sapyk(uoiiu type, lqewi<byte> context, lqewi<byte> data, yuzhn extensions)
        {
            gfkgc = type;
            rfhvn = context;
            kzbsk = data;
            wsjbm = extensions;
        }

        public uoiiu gfkgc { get; }

        public lqewi<byte> rfhvn { get; }

        public lqewi<byte> kzbsk { get; }

        public yuzhn wsjbm { get; }
    }
}
