/*
 * Base for typed packets carried in a BitStream; each packet begins with a type tag of
 * networkTypeBitCount bits. The constructor writes the tag when the stream is writing and consumes
 * it when reading, so subclasses see the stream just past the tag. When reading, CreatePacket
 * peeks at the tag without consuming it and picks the subclass, whose base constructor then reads
 * it.
 */
using System;
using Ixtarex.Logs;

namespace Ixtarex.Engine
{
    public abstract class NetworkPacket
    {
        /// <summary>
        /// Computed as ceil(log2(number of enum names)), e.g. 4 names give 2 bits and 5 give 3. Tag
        /// values must fit in that many bits.
        /// </summary>
        static int networkTypeBitCount = (int)Math.Ceiling(Math.Log(Enum.GetNames(typeof(NetworkPacketType)).Length) / Math.Log(2));
        public BitStream BitStream;
        protected abstract NetworkPacketType PacketType
        {
            get;
        }

        public static NetworkPacket CreatePacket(BitStream stream)
        {
            // Peek leaves the position unchanged, so the chosen packet's constructor reads the
            // same tag.
            NetworkPacketType type = (NetworkPacketType)stream.Peek<int>(networkTypeBitCount);
            return CreatePacket(stream, type);
        }

        public static NetworkPacket CreatePacket(Scene scene, NetworkPacketType type)
        {
            return CreatePacket(new BitStream(scene.SceneSerializers), type);
        }

        public static NetworkPacket CreatePacket(BitStream stream, NetworkPacketType type)
        {
            switch (type)
            {
                case NetworkPacketType.Ping:
                    return new PingPacket(stream);
                case NetworkPacketType.Synchronization:
                    return new SynchronizationPacket(stream);
                case NetworkPacketType.RPC:
                    return new RPCPacket(stream);
                case NetworkPacketType.Frame:
                    return new FramePacket(stream);
                default:
                    // An unknown tag yields null, which callers must check.
                    return null;
            }
        }

        public NetworkPacket(BitStream bitStream)
        {
            if (bitStream.IsWriting)
            {
                bitStream.Write((int)this.PacketType, networkTypeBitCount);
            }
            else
            {
                bitStream.Read<int>(networkTypeBitCount);
            }

            this.BitStream = bitStream;
        }
    }
}
