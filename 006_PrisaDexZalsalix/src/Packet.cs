using PrisaDex.Zalsalix.PrisaDex737;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// A decrypted response along with the buffer fill levels recorded when it was read.
    /// </summary>
    public class Packet
    {
        public int NumberOfPacketsLeftInPacketBuffer { get; set; }

        public int NumberOfCharsReadInLowLevelBuffer { get; set; }

        public DecryptedResponse DecryptedResponse { get; set; }
    }
}
