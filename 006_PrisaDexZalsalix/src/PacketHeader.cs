namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// A header is the text enclosed by the begin and end marks.
    /// </summary>
    public class PacketHeader
    {
        public const string BeginHeaderMark = "[";

        public const string EndHeaderMark = "]";

        public double BufferEntryMilliseconds { get; set; }

        public double BufferStayMilliseconds { get; set; }

        public int NumberOfPacketsLeftInPacketBuffer { get; set; }

        public int NumberOfCharsLeftInLowLevelBuffer { get; set; }
    }
}
