/*
 * Options of an async queue (ManyProducersSingleConsumerCollection): With returns a copy with the given values set, leaving
 * those passed as null unchanged. asynchronous makes a taker waiting in TakeAsync resume on another
 * thread instead of inside the adding call; collectionName names the queue; disposeGuards makes an add
 * after Dispose throw instead of being dropped (ServerSettings' dispose-guards option).
 */
namespace dalvino
{
    internal class CollectionOptions
    {
        public static readonly CollectionOptions Default = new CollectionOptions(false, null, false);

        public readonly bool asynchronous;
        public readonly string collectionName;
        public readonly bool disposeGuards;

        private CollectionOptions(bool asynchronous, string name, bool disposeGuards)
        {
            this.asynchronous = asynchronous;
            collectionName = name;
            this.disposeGuards = disposeGuards;
        }

        public CollectionOptions With(bool? asynchronous, string name, bool? disposeGuards)
        {
            return new CollectionOptions(asynchronous ?? this.asynchronous, name ?? collectionName, disposeGuards ?? this.disposeGuards);
        }
    }
}
