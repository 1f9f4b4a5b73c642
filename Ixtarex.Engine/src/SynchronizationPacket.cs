/*
 * Marks a packet as a Synchronization packet, so the base constructor writes or skips the
 * Synchronization type tag.
 */
namespace Ixtarex.Engine
{
    public class SynchronizationPacket : NetworkPacket
    {
        public SynchronizationPacket(BitStream stream)
            : base(stream)
        {
        }

        protected override NetworkPacketType PacketType
        {
            get { return NetworkPacketType.Synchronization; }
        }
    }
}
