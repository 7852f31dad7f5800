/*
 * Source of reply packets of one size class: GetPacket hands out a packet whose buffer already holds
 * bufferSize bytes, so a reply of that size is written without growing. A sent packet is only
 * reset and disposed by its user, never handed out again, so every call gives a fresh one.
 */
namespace dalvino
{
    internal class PacketPool
    {
        private readonly int bufferSize;

        public PacketPool(int bufferSize, int count)
        {
            this.bufferSize = bufferSize;
        }

        public SshPacketBuffer GetPacket()
        {
            return new SshPacketBuffer(bufferSize);
        }
    }
}
