using MCSPlatformCommon.Communicators;

namespace PrisaDex.Zalsalix.PrisaDex737 {
    using System;
    using System.Collections.Generic;
    using System.Text;

    using PrisaDex.MLInfrastructure.InstrumentDriverCore;

    /// <summary>
    /// Provides encoding and decoding method between a byte array and a <see cref="PacketStream"/>.
    /// </summary>
    public class PacketStreamConverter : IPacketStreamConverter {
        private readonly ILogger logger;
        private readonly IVsmControllerConfiguration vsmControllerConfiguration;

        /// <summary>
        /// Intializes a new instance of the <see cref="PacketStreamConverter"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="vsmControllerConfiguration">The VSM controller configuration.</param>
        public PacketStreamConverter(
            ILogger logger,
            IVsmControllerConfiguration vsmControllerConfiguration) {
            this.logger = logger;
            this.vsmControllerConfiguration = vsmControllerConfiguration;
        }

        /// <summary>
        /// Decodes the specified <paramref name="array"/> into a <see cref="PacketStream"/>.
        /// </summary>
        /// <param name="array">The byte array.</param>
        /// <param name="startStreamingDateTime">The time at which streaming started</param>
        /// <returns>
        /// A <see cref="PacketStream"/> that contains a decoded <paramref name="array"/>
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Thrown when the length of <paramref name="array"/> is less than what is expected.
        /// </exception>
        /// <exception cref="IndexOutOfRangeException">
        /// Thrown when this operation tried to access elements in <paramref name="array"/> that is
        /// out-of-range.
        /// </exception>
        public PacketStream Decode(byte[] array, DateTime startStreamingDateTime)
        {
            PacketStream packetStream = null;

            try {
                packetStream = Decode(array);

                // The packet time is the start time plus the ticks times 0.01 s; for example, 250
                // ticks gives start plus 2.5 s.
                packetStream.Timestamp =
                    startStreamingDateTime +
                    TimeSpan.FromSeconds(packetStream.HardwareTimestampIn10Milliseconds * 0.01);
            }
            catch (ArgumentException ex) {
                // Both a short array and an out-of-range index are wrapped into
                // InstrumentCommunicationException with a hex dump of the bytes.
                LogAndThrow(array, ex);
            }
            catch (IndexOutOfRangeException ex) {
                LogAndThrow(array, ex);
            }

            // LogAndThrow always throws, so a null result is never returned.
            return packetStream;
        }

        /// <summary>
        /// Encodes the specified <paramref name="packetStream"/> into a byte array.
        /// </summary>
        /// <param name="packetStream">The packet stream.</param>
        /// <returns>A byte array that contains the encoded <paramref name="packetStream"/></returns>
        public byte[] Encode(PacketStream packetStream)
        {
            var raw = new List<byte> { (byte)packetStream.Header[0] };
            // The uint cast keeps the timestamp at 4 bytes to match the decode offset of 1.
            raw.AddRange(BitConverter.GetBytes((uint)packetStream.HardwareTimestampIn10Milliseconds));
            raw.AddRange(BitConverter.GetBytes(packetStream.Field));
            raw.AddRange(BitConverter.GetBytes(packetStream.Setpoint));
            // Bytes 21-28 are a field this model does not carry; they are written as zeros so the
            // flags sit at bytes 29-31, where Decode reads them.
            raw.AddRange(new byte[8]);

            // Range and status use the top two bits of their bytes (mask 3 after shifting right by
            // 6), so only values 0 to 3 survive the round trip.
            int fieldRange = packetStream.FieldRange << 6;
            raw.Add((byte)fieldRange);

            int fieldStatus = packetStream.FieldStatus << 6;
            raw.Add((byte)fieldStatus);

            // Flag bits are 32, 16, 8 and 1; bits 1 and 2 are neither written nor read.
            int rampInProgress = packetStream.FieldRampInProgress ? 32 : 0;
            int rateOfChangeLimit = packetStream.FieldRateOfChangeLimit ? 16 : 0;
            int currentAtControlLimit = packetStream.FieldCurrentAtControlLimit ? 8 : 0;
            int noHallProbe = packetStream.NoHallProbe ? 1 : 0;
            int statusFlags = rampInProgress | rateOfChangeLimit | currentAtControlLimit | noHallProbe;
            raw.Add((byte)statusFlags);

            return raw.ToArray();
        }

        private static string ToHex(IEnumerable<byte> array)
        {
            var y = new StringBuilder();

            foreach (byte x in array) {
                y.Append($"{x:X2} ");
            }

            return y.ToString().TrimEnd(" ".ToCharArray());
        }

        private PacketStream Decode(byte[] array)
        {
            // The array must be at least 32 bytes long; anything shorter throws
            // IndexOutOfRangeException here, before the other fields are read.
            byte fieldRangeByte = array[29];
            byte fieldStatusByte = array[30];
            byte statusFlagsByte = array[31];

            return new PacketStream(vsmControllerConfiguration)
                   {
                       Header = ((char)array[0]).ToString(),
                       HardwareTimestampIn10Milliseconds = BitConverter.ToUInt32(array, 1),
                       Field = BitConverter.ToDouble(array, 5),
                       Setpoint = BitConverter.ToDouble(array, 13),
                       FieldRange = (fieldRangeByte >> 6) & 3,
                       FieldStatus = (fieldStatusByte >> 6) & 3,
                       NoHallProbe = (statusFlagsByte & 1) != 0,
                       FieldCurrentAtControlLimit = (statusFlagsByte & 8) != 0,
                       FieldRateOfChangeLimit = (statusFlagsByte & 16) != 0,
                       FieldRampInProgress = (statusFlagsByte & 32) != 0
                   };
        }

        private void LogAndThrow(IReadOnlyCollection<byte> array, Exception ex) {
            var message = $"Binary stream decoding error. Total {array.Count} bytes - ({ToHex(array)}).";
            logger.Fatal(message);
            throw new InstrumentCommunicationException("PrisaDex737", message, ex);
        }
    }
}
