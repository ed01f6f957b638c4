using PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.Zalsalix
{
    public interface IVsmControllerConfiguration
    {
        string InstrumentName { get; }

        string Log4NetLoggerNameForLogger { get; }

        string Log4NetLoggerNameForCommunicationLogger { get; }

        string Log4NetLoggerNameForMeasurementLogger { get; }

        string Log4NetGoToFieldResultLoggerName { get; }

        /// <summary>
        /// Timeout applied to instrument I/O.
        /// </summary>
        int CommunicationTimeoutMilliseconds { get; }

        int PacketBufferSize { get; }

        /// <summary>
        /// Specifies the network buffer size that is used to hold the next stream packet data. This should be large
        /// enough to handle the stream packet but not too large because the receive buffer is allocated at <see cref="Stream.StartStreaming"/>/
        /// Since we want to avoid to allocate per iteration.
        /// The value depends on the instrument config, the longer the node string is, the larger the value is.
        /// </summary>
        int LowLevelBufferSize { get; }

        /// <summary>
        /// Settable; the other members are read-only.
        /// </summary>
        FieldUnits PreferredFieldUnits { get; set; }

        /// <summary>
        /// Number of seconds to consider the programmed voltage out of bounds (between 0 and max) before flagging MPS max current error.
        /// </summary>
        int SecondsToFlagMpsMaxCurrent { get; }

        /// <summary>
        /// Decides whether packet communication failures throw.
        /// </summary>
        bool ThrowOnPacketCommunicationFailure { get; }

        /// <summary>
        /// The minimum field setpoint allowed by the driver.
        /// </summary>
        double MinimumSetpointInGauss { get; }

        /// <summary>
        /// Ramp parameters used by the field ramps.
        /// </summary>
        FieldRampParameters FieldRampParameters { get; }

        /// <summary>
        /// Gets whether to use the automatic time constant (TC) param in the driver, or the one read from
        /// the 737.
        /// </summary>
        bool UseAutomaticTimeConstant { get; }

        /// <summary>
        /// Gets the exponential tail ratio used to attenuate the time constant.
        /// </summary>
        double ExponentialTailRatio { get; }

        /// <summary>
        /// Gets the simulator mode configuration
        /// </summary>
        SimulatorModeParams SimulatorModeParams { get; }
    }
}
