using System;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Decrypts a line: one whose first byte is the packet header '$' is a stream packet,
    /// anything else a query answer. A failure is kept in the response, not thrown.
    /// </summary>
    public class DecryptedResponseFactory : IDecryptedResponseFactory
    {
        private const byte PacketHeader = (byte)'$';
        private readonly IDecryptor decryptor;
        private readonly IPacketStreamConverter packetStreamConverter;

        public DecryptedResponseFactory(IDecryptor decryptor, IPacketStreamConverter packetStreamConverter)
        {
            this.decryptor = decryptor;
            this.packetStreamConverter = packetStreamConverter;
        }

        public DecryptedResponse Create(Line line, DateTime startStreamingDateTime)
        {
            var response = new DecryptedResponse { DepartureArrivalDateTime = line.DataReceivedDateTime };
            try
            {
                var bytes = decryptor.Decrypt(line.Text);
                if (bytes.Length > 0 && bytes[0] == PacketHeader)
                {
                    response.IsStreamData = true;
                    response.DecryptedPacketStream = packetStreamConverter.Decode(bytes, startStreamingDateTime);
                }
                else
                {
                    response.DecryptedText = decryptor.ConvertToString(bytes);
                }
            }
            catch (Exception ex)
            {
                response.Error = ex;
            }

            return response;
        }
    }
}
