/*
 * SSH_FXP_ATTRS reply.
 */
namespace dalvino
{
    internal class mvejh : vlzvc
    {
        private readonly psqmi attributes;

        public mvejh(psqmi attributes)
        {
            this.attributes = attributes;
        }

        public override rfmli qqcfe
        {
            get { return rfmli.fhtlu; }
        }

        public override void cozyn(knhvf packet)
        {
            attributes.cozyn(packet);
        }
    }
}
