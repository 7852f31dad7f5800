/*
 * Options of an async queue (vpmov): sqhfa returns a copy with the given values set, leaving
 * those passed as null unchanged. asynchronous makes a taker waiting in qzxty resume on another
 * thread instead of inside the adding call; qaxdz names the queue; disposeGuards makes an add
 * after Dispose throw instead of being dropped (ServerSettings' dispose-guards option).
 */
namespace dalvino
{
    internal class nkmdu
    {
        public static readonly nkmdu acbzt = new nkmdu(false, null, false);

        public readonly bool asynchronous;
        public readonly string qaxdz;
        public readonly bool disposeGuards;

        private nkmdu(bool asynchronous, string name, bool disposeGuards)
        {
            this.asynchronous = asynchronous;
            qaxdz = name;
            this.disposeGuards = disposeGuards;
        }

        public nkmdu sqhfa(bool? asynchronous, string name, bool? disposeGuards)
        {
            return new nkmdu(asynchronous ?? this.asynchronous, name ?? qaxdz, disposeGuards ?? this.disposeGuards);
        }
    }
}
