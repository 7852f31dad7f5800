/*
 * Deserialization-callback contract that exposes an SerializableState through State, plus two methods that
 * each accept an SerializableState.
 */
namespace dalvino {
    using System.Runtime.Serialization;
    
    internal interface IStateHolder : IDeserializationCallback {
        SerializableState State {
            get;
        }

        void zoiaq(SerializableState p0);

        void yxcsu(SerializableState p0);
    }
}
