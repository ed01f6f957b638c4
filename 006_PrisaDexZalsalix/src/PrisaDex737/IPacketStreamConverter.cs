using System;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    public interface IPacketStreamConverter
    {
        /// <summary>
        /// Decoding needs the streaming start time, while encoding does not.
        /// </summary>
        PacketStream Decode(byte[] array, DateTime startStreamingDateTime);
        byte[] Encode(PacketStream packetStream);
    }
}
