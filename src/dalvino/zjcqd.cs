/*
 * SSH_FXP_VERSION reply: the version, the extension pairs (name, value, ...) and, for version 5,
 * the "supported" block.
 */
using System.Text;

namespace dalvino
{
    internal class zjcqd : vlzvc
    {
        private readonly int version;
        private readonly string[] extensions;
        private readonly byte[] supported;

        public zjcqd(int version, string[] extensions, byte[] supported)
        {
            this.version = version;
            this.extensions = extensions;
            this.supported = supported;
        }

        public override rfmli qqcfe
        {
            get { return rfmli.rvqly; }
        }

        public override void cozyn(knhvf packet)
        {
            packet.gcewk(version);
            for (int i = 0; i + 1 < extensions.Length; i += 2)
            {
                packet.ebxxw(Encoding.UTF8.GetBytes(extensions[i]));
                packet.ebxxw(Encoding.UTF8.GetBytes(extensions[i + 1]));
            }
            if (supported != null)
            {
                packet.ebxxw(Encoding.ASCII.GetBytes("supported"));
                packet.ebxxw(supported);
            }
        }
    }
}
