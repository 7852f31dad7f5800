/*
 * SSH_FXP_NAME reply: the count and the entries (the list may still grow until it is sent).
 */
using System.Collections.Generic;

namespace dalvino
{
    internal class zswyo : vlzvc
    {
        private readonly IList<gcgzs> entries;

        public zswyo(IList<gcgzs> entries)
        {
            this.entries = entries;
        }

        public zswyo(gcgzs entry)
        {
            entries = new gcgzs[] { entry };
        }

        public override rfmli qqcfe
        {
            get { return rfmli.rcwxa; }
        }

        public override void cozyn(knhvf packet)
        {
            packet.gcewk(entries.Count);
            foreach (gcgzs entry in entries)
            {
                entry.cozyn(packet);
            }
        }
    }
}
