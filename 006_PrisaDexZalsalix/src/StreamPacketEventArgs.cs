using System;


namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Carries one stream packet from the PacketRetriever to its subscribers.
    /// </summary>
    public class StreamPacketEventArgs : EventArgs
    {
        public StreamPacketEventArgs(PacketStream packetStream)
        {
            PacketStream = packetStream;
        }

        public PacketStream PacketStream { get; private set; }
    }
}
