/*
 * Marks a packet as an RPC packet, so the base constructor writes or skips the RPC type tag.
 */
namespace Ixtarex.Engine
{
    public class RPCPacket : NetworkPacket
    {
        public RPCPacket(BitStream stream)
            : base(stream)
        {
        }

        protected override NetworkPacketType PacketType
        {
            get { return NetworkPacketType.RPC; }
        }
    }
}
