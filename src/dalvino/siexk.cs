/*
 * Deserialization-callback contract that exposes an oasur through spgts, plus two methods that
 * each accept an oasur.
 */
namespace dalvino {
    using System.Runtime.Serialization;
    
    internal interface siexk : IDeserializationCallback {
        oasur spgts {
            get;
        }

        void zoiaq(oasur p0);

        void yxcsu(oasur p0);
    }
}
