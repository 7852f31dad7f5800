/*
 * check-file reply (SSH_FXP_EXTENDED_REPLY): the algorithm used and the hashes one after another.
 */
namespace dalvino
{
    internal class zxkhy : vlzvc
    {
        private readonly string algorithm;
        private readonly byte[] hashes;

        public zxkhy(string algorithm, byte[] hashes)
        {
            this.algorithm = algorithm;
            this.hashes = hashes;
        }

        public override rfmli qqcfe
        {
            get { return rfmli.ojvbz; }
        }

        public override void cozyn(knhvf packet)
        {
            packet.urkny(algorithm);
            packet.WriteRaw(hashes, 0, hashes.Length);
        }
    }
}
