using System;
using System.Linq;
using System.Text;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// A single controller reading that is built from a stream packet and written to the
    /// measurement log as one CSV row.
    /// </summary>
    public class VsmControllerMeasurement
    {
        /// <summary>
        /// The column order must match ToString, because each row is written under this header.
        /// </summary>
        public const string HeaderText = "Timestamp,Control state,Field[G],Setpoint[G],Field range,Field status,No Hall probe," +
            "MPS current limit,MPS current rate of change limit active,Ramping,Ramp done";
        private const string Delimiter = ",";

        public static VsmControllerMeasurement Default => new VsmControllerMeasurement
        {
            FieldMeasurement = new FieldMeasurement()
        };

        public FieldControlState FieldControlState { get; set; }
        /// <summary>
        /// CreationTimestamp is the PC time at which the object was built, and RampController
        /// compares it with the ramp start time.
        /// </summary>
        public DateTime CreationTimestamp { get; private set; }
        public double HardwareTimestamp { get; private set; }
        public DateTime Timestamp { get; private set; }
        public FieldMeasurement FieldMeasurement { get; set; }
        public bool MagnetCurrentAtControlLimit { get; private set; }
        public bool MagnetCurrentRateOfChangeLimitationActive { get; private set; }

        public static VsmControllerMeasurement CreateFromPacket(PacketStream packetStream, FieldUnits preferredUnits, ITimestamp timestamp, ILogger logger)
        {
            var measurement = new VsmControllerMeasurement();
            try
            {
                measurement.CreationTimestamp = timestamp.SystemTimestamp;
                // Ticks of 10 ms are converted to seconds, so 12345 becomes 123.45.
                measurement.HardwareTimestamp = packetStream.HardwareTimestampIn10Milliseconds * 0.01;
                measurement.Timestamp = packetStream.Timestamp;
                // The stream values are in gauss and are converted to the configured preferred
                // units for storage.
                measurement.FieldMeasurement = new FieldMeasurement
                {
                    PreferredUnits = preferredUnits,
                    FieldInPreferredUnits = FieldUnitsExtensions.ConvertTo(FieldUnits.Gauss, preferredUnits, packetStream.Field),
                    FieldSetpointInPreferredUnits = FieldUnitsExtensions.ConvertTo(FieldUnits.Gauss, preferredUnits, packetStream.Setpoint),
                    ProgramVoltage = 0,
                    FieldRange = packetStream.FieldRange,
                    FieldReadingStatus = (ReadingStatus)packetStream.FieldStatus,
                    NoHallProbe = packetStream.NoHallProbe,
                    FieldSetpointRampInProgress = packetStream.FieldRampInProgress
                };
                measurement.MagnetCurrentAtControlLimit = packetStream.FieldCurrentAtControlLimit;
                measurement.MagnetCurrentRateOfChangeLimitationActive = packetStream.FieldRateOfChangeLimit;
                return measurement;
            }
            catch (FormatException ex)
            {
                logger.Fatal(ex.ToString());
                throw new MCSPlatformCommon.Communicators.InstrumentCommunicationException("PrisaDex737", ex.ToString(), ex);
            }
            catch (OverflowException ex)
            {
                logger.Fatal(ex.ToString());
                throw new MCSPlatformCommon.Communicators.InstrumentCommunicationException("PrisaDex737", ex.ToString(), ex);
            }
            catch (IndexOutOfRangeException ex)
            {
                logger.Fatal(ex.ToString());
                throw new MCSPlatformCommon.Communicators.InstrumentCommunicationException("PrisaDex737", ex.ToString(), ex);
            }
        }

        public override string ToString()
        {
            var fieldPreferredUnits = this.FieldMeasurement.PreferredUnits;

            StringBuilder builder = new StringBuilder();
            // The time is in 12-hour format with an AM/PM marker.
            builder.Append(Timestamp.ToString("hh:mm:ss.fff tt") + Delimiter + FieldControlState.ToString() + Delimiter);
            // The values are converted back to gauss to match the [G] columns in the header.
            builder.Append(FieldUnitsExtensions.ConvertTo(fieldPreferredUnits, FieldUnits.Gauss, this.FieldMeasurement.FieldInPreferredUnits).ToString() + Delimiter);
            builder.Append(FieldUnitsExtensions.ConvertTo(fieldPreferredUnits, FieldUnits.Gauss, this.FieldMeasurement.FieldSetpointInPreferredUnits).ToString() + Delimiter);
            builder.Append(this.FieldMeasurement.FieldRange.ToString("D") + Delimiter);
            builder.Append(this.FieldMeasurement.FieldReadingStatus.GetDescription() + Delimiter);
            builder.Append(this.FieldMeasurement.NoHallProbe.ToScpi() + Delimiter);
            builder.Append(MagnetCurrentAtControlLimit.ToScpi() + Delimiter);
            builder.Append(MagnetCurrentRateOfChangeLimitationActive.ToScpi() + Delimiter);
            builder.Append(this.FieldMeasurement.FieldSetpointRampInProgress.ToScpi() + Delimiter);
            // Every row ends with a delimiter after the last column.
            builder.Append(this.FieldMeasurement.RampDone.ToScpi() + Delimiter);
            return builder.ToString();
        }
    }
}
