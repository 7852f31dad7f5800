/*
 * SSH_FXP_STATUS reply: code, message and an empty language tag.
 */
namespace dalvino
{
    internal class kbifn : vlzvc
    {
        private readonly ybsdf code;
        private readonly string message;

        public kbifn(ybsdf code, string message)
        {
            this.code = code;
            this.message = message;
        }

        public override rfmli qqcfe
        {
            get { return rfmli.tkgxm; }
        }

        public override void cozyn(knhvf packet)
        {
            packet.zuacj((uint)code);
            packet.urkny(message ?? string.Empty);
            packet.urkny(string.Empty);
        }
    }
}
