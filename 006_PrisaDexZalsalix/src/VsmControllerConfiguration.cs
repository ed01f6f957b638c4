using System.Runtime.Serialization;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Settings deserialized with DataContract; the empty namespace lets the XML elements carry no
    /// namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class VsmControllerConfiguration : IVsmControllerConfiguration
    {
        [DataMember]
        public string InstrumentName { get; set; }
        [DataMember]
        public string Log4NetLoggerNameForLogger { get; set; }
        [DataMember]
        public string Log4NetLoggerNameForCommunicationLogger { get; set; }
        [DataMember]
        public string Log4NetLoggerNameForMeasurementLogger { get; set; }
        [DataMember]
        public string Log4NetGoToFieldResultLoggerName { get; set; }
        [DataMember]
        public int CommunicationTimeoutMilliseconds { get; set; }
        [DataMember]
        public int PacketBufferSize { get; set; }
        [DataMember]
        public int LowLevelBufferSize { get; set; }
        [DataMember]
        public FieldUnits PreferredFieldUnits { get; set; }
        [DataMember]
        public int SecondsToFlagMpsMaxCurrent { get; set; }
        [DataMember]
        public PrisaDex737.InstrumentSimulator.SimulatorModeParams SimulatorModeParams { get; set; }

        [DataMember]
        public bool ThrowOnPacketCommunicationFailure { get; set; }
        [DataMember]
        public double MinimumSetpointInGauss { get; set; }
        [DataMember]
        public FieldRampParameters FieldRampParameters { get; set; }

        [DataMember]
        public bool UseAutomaticTimeConstant { get; set; }

        [DataMember]
        public double ExponentialTailRatio { get; set; }

        /// <summary>
        /// Files that lack these sections still load, and they get the default simulator and ramp
        /// parameters.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            if(this.SimulatorModeParams == null)
            {
                this.SimulatorModeParams = PrisaDex737.InstrumentSimulator.SimulatorModeParams.Default;
            }
            if (this.FieldRampParameters == null)
            {
                this.FieldRampParameters = global::PrisaDex.Zalsalix.FieldRampParameters.Default;
            }
        }
    }
}
