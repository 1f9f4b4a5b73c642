/*
 * Marks a packet as a Frame packet, so the NetworkPacket base constructor writes or skips the
 * Frame type tag on the stream.
 */
namespace Ixtarex.Engine
{
    public class FramePacket : NetworkPacket
    {
        public FramePacket(BitStream stream)
            : base(stream)
        {
        }

        protected override NetworkPacketType PacketType
        {
            get { return NetworkPacketType.Frame; }
        }
    }
}
