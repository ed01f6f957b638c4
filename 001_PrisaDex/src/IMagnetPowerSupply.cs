using MCSPlatformCommon.Drivers;

namespace PrisaDex
{
    /// <summary>
    /// Common contract for the real instrument and the simulator.
    /// </summary>
    public interface IMagnetPowerSupply : IInstrument
    {
        /// <summary>
        /// Gets the full instrument response for the *IDN? query used to connect to this instrument.
        /// 100% debug provenance, in case we need additional information about the instrument.
        /// </summary>
        string LastIdQueryResponse { get; }

        /// <summary>
        /// Gets the value of the current set on the instrument after a call to
        /// setCurrentSetpoint
        /// </summary>
        /// <returns></returns>
        double SetCurrent { get; set; }

        /// <summary>
        /// Determines whether an ongoing current ramp has completed or not
        /// </summary>
        /// <returns>Returns true if ramp is complete, otherwise false</returns>
        bool QueryCurrentRampDone();

        /// <summary>
        /// Gets the measured _instantaneous_ current of the instrument
        /// </summary>
        /// <returns>Current amount measured, in Amps</returns>
        double OutputCurrent { get; }

        /// <summary>
        /// Configures the output current to on or off.
        /// </summary>
        /// <param name="onOff">if set to <c>true</c> then the yoke current is on, otherwise it is off.</param>
        void ConfigureOutput(bool onOff);

        /// <summary>
        /// Maximum magnitude of set current in amps; SetCurrent values outside ±CurrentLimit are
        /// clamped by the simulator.
        /// </summary>
        double CurrentLimit { get; }

        /// <summary>
        /// Sets the output current and ramp rate current limits.
        /// </summary>
        /// <param name="currentLimit">The current limit.</param>
        /// <param name="currentRate">The current ramp rate limit.</param>
        void SetOutputLimits(double currentLimit, double currentRate);

        /// <summary>
        /// Gets the output current and ramp rate current limits.
        /// </summary>
        /// <returns>
        ///     A length-2 array with the first element being the current limit and the second the current ramp rate limit.
        /// </returns>
        double[] GetOutputLimits();

        /// <summary>
        /// Determines whether ramp segments should be used.
        /// Use together with configured ramp segments.
        /// </summary>
        bool RampSegmentsEnabled { get; set; }

        /// <summary>
        /// Gets the ramp rate set on the instrument
        /// </summary>
        /// <returns>Rate, measured in Amps per second</returns>
        double CurrentRampRate { get; set; }

        /// <summary>
        /// Configures a ramp segment.  Only takes effect if segments are enabled.
        /// </summary>
        void ConfigureRampSegment(int segment, double current, double rampRate);
	
        /// <summary>
        /// Allows this instrument to take some action upon receiving an Error notification.
        /// </summary>
        void ClearError();

        /// <summary>
        /// Gets the hardware and operational error values on the instrument.  
        /// </summary>
        int[] QueryErrorCodes();

        /// <summary>
        /// Gets or sets the programming mode of the instrument.
        /// </summary>
        ProgrammingMode ProgrammingMode { get; set; }

        /// <summary>
        /// Releases the instrument connection; the factory calls it when identity checking fails.
        /// </summary>
        void Disconnect();
    }
}
