using System;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>A line from the controller once decrypted: a stream packet, a query answer, or the error met on the way.</summary>
    public class DecryptedResponse
    {
        public Exception Error { get; set; }

        public bool IsStreamData { get; set; }

        public PacketStream DecryptedPacketStream { get; set; }

        public string DecryptedText { get; set; }

        /// <summary>When the line left or arrived.</summary>
        public DateTime DepartureArrivalDateTime { get; set; }
    }
}
