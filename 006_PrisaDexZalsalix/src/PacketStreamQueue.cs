using System.Collections.Concurrent;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// A blocking queue of decoded stream packets that links the reader to the PacketRetriever.
    /// </summary>
    public class PacketStreamQueue : BlockingCollection<PacketStream>
    {
        public PacketStreamQueue()
        {

        }
    }
}
