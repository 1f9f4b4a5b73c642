/*
 * Marks a packet as a Ping packet, so the base constructor writes or skips the Ping type tag.
 */
namespace Ixtarex.Engine
{
    public class PingPacket : NetworkPacket
    {
        public PingPacket(BitStream stream)
            : base(stream)
        {
        }

        protected override NetworkPacketType PacketType
        {
            get { return NetworkPacketType.Ping; }
        }
    }
}
