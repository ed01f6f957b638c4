using System;
using MCSPlatformCommon.Communicators;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Formats each incoming or outgoing packet as one comma-separated line and passes it to the
    /// communication logger.
    /// </summary>
    public class PacketLogger : IPacketLogger
    {
        private readonly ICommunicationLogger communicationLogger;

        private readonly string readIndicator;
        private readonly string writeIndicator;

        public PacketLogger(ICommunicationLogger communicationLogger)
        {
            this.communicationLogger = communicationLogger;
            // The direction strings are computed once here so that Log can tell reads from writes
            // by comparing against them.
            readIndicator = InstrumentAccessMode.Read.GetDescription();
            writeIndicator = InstrumentAccessMode.Write.GetDescription();
        }

        public void LogIncomingPacket(Packet packet)
        {
            Log(packet, readIndicator);
        }

        public void LogOutgoingPacket(Packet packet)
        {
            Log(packet, writeIndicator);
        }

        /// <summary>
        /// An error takes precedence over any payload; stream packets are written through
        /// PacketStream.ToString, and all other packets as their decrypted text.
        /// </summary>
        private static string GetErrorOrDecryptedMessage(PrisaDex737.DecryptedResponse decryptedResponse)
        {
            string message;
            if (decryptedResponse.Error != null)
            {
                message = decryptedResponse.Error.Message;
            }
            else if (decryptedResponse.IsStreamData)
            {
                message = decryptedResponse.DecryptedPacketStream.ToString();
            }
            else
            {
                message = decryptedResponse.DecryptedText;
            }
            return message;
        }

        private void Log(Packet packet, string direction)
        {
            // The format "hh ... tt" is a 12-hour clock with an AM/PM marker, so the AM/PM field
            // is needed to order entries across noon.
            string message = string.Format("{0:hh:mm:ss.fff tt},{1},", packet.DecryptedResponse.DepartureArrivalDateTime, direction);
            // Only reads add the two buffer-occupancy columns, so read lines carry two more fields
            // than write lines.
            if (direction == readIndicator)
            {
                message += string.Format("{0},{1},", packet.NumberOfPacketsLeftInPacketBuffer, packet.NumberOfCharsReadInLowLevelBuffer);
            }
            message += GetErrorOrDecryptedMessage(packet.DecryptedResponse);
            communicationLogger.Log(message);
        }
    }

    /// <summary>
    /// One decoded stream packet from the instrument.
    /// </summary>
    public class PacketStream
    {
        private readonly IVsmControllerConfiguration vsmControllerConfiguration;

        public PacketStream(IVsmControllerConfiguration vsmControllerConfiguration)
        {
            this.vsmControllerConfiguration = vsmControllerConfiguration;
        }

        /// <summary>
        /// The leading empty fields line the header up under the timestamp, direction and buffer
        /// columns that PacketLogger writes before a stream packet.
        /// </summary>
        public static string HeaderText => ",,,,Stream header: Timestamp,Field[G],Setpoint[G],Field range,Field status,No Hall probe,FL,VL,Ramp in progress";

        public string Header { get; set; }

        public DateTime Timestamp { get; set; }

        public long HardwareTimestampIn10Milliseconds { get; set; }

        public double Field { get; set; }

        public double Setpoint { get; set; }

        public int FieldRange { get; set; }

        public int FieldStatus { get; set; }

        public bool NoHallProbe { get; set; }

        public bool FieldCurrentAtControlLimit { get; set; }

        public bool FieldRateOfChangeLimit { get; set; }

        public bool FieldRampInProgress { get; set; }

        public override string ToString()
        {
            // The hardware counter ticks every 10 ms, so a count of 12345 becomes 123.45 s.
            double hardwareTimestampInSeconds = HardwareTimestampIn10Milliseconds * 0.01;
            return Header + " " + 
                hardwareTimestampInSeconds.ToString("F2") + "," +
                Field.ToString("0.0000000000000000E+00") + "," +
                Setpoint.ToString("0.0000000000000000E+00") + "," +
                FieldRange.ToString("D") + "," +
                FieldStatus.ToString("D") + "," +
                MCSPlatformCommon.Drivers.ScpiUtilities.ToScpi(NoHallProbe) + "," +
                MCSPlatformCommon.Drivers.ScpiUtilities.ToScpi(FieldCurrentAtControlLimit) + "," +
                MCSPlatformCommon.Drivers.ScpiUtilities.ToScpi(FieldRateOfChangeLimit) + "," +
                MCSPlatformCommon.Drivers.ScpiUtilities.ToScpi(FieldRampInProgress);
        }
    }
}
