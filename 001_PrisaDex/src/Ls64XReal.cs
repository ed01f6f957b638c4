using System; 
using System.ComponentModel; 
using System.Globalization; 

using MCSPlatformCommon.Communicators; 
using MCSPlatformCommon.Drivers; 
using MCSPlatformCommon.Settings; 

namespace PrisaDex 
{ 
    /// <summary> 
    /// Class that controls an LS-64X magnet power supply through its communicator. 
    /// </summary> 
    public class Ls64XReal : IMagnetPowerSupply 
    { 
        /// <summary> 
        /// Defines hardware errors for the LS643x CVS. 
        /// </summary> 
        [Flags] 
        public enum HardwareError 
        { 
            /// <summary> 
            /// No error.
            /// </summary> 
            [Description("No error")] 
            NoError = 0, 

            /// <summary> 
            /// Output control failure. 
            /// </summary> 
            [Description("Output control failure")] 
            OutputControlFailure = 1 << 0, // 0x01, 

            /// <summary> 
            /// DAC processor not responding. 
            /// </summary> 
            [Description("DAC processor not responding")] 
            DacProcessorNotResponding = 1 << 1, // 0x02, 

            /// <summary> 
            /// Output over current. 
            /// </summary> 
            [Description("Output over current")] 
            OutputOverCurrent = 1 << 2, // 0x04, 

            /// <summary> 
            /// Output over voltage. 
            /// </summary> 
            [Description("Output over voltage")] 
            OutputOverVoltage = 1 << 3, // 0x08, 

            /// <summary> 
            /// Temperature fault. 
            /// </summary> 
            [Description("Temperature fault")] 
            TemperatureFault = 1 << 4, // 0x10, 

            /// <summary> 
            /// Output stage protect. 
            /// </summary> 
            [Description("Output stage protect")] 
            OutputStageProtect = 1 << 5, // 0x20, 
        } 

        /// <summary> 
        /// Defines operational errors for the LS643x CVS. 
        /// </summary> 
        [Flags] 
        public enum OperationalError 
        { 
            /// <summary> 
            /// No error.
            /// </summary> 
            [Description("No error")] 
            NoError = 0, 

            /// <summary> 
            /// Calibration error. 
            /// </summary> 
            [Description("Calibration error")] 
            CalibrationError = 1 << 0, // 0x01, 

            /// <summary> 
            /// External current program error. 
            /// </summary> 
            [Description("External current program error")] 
            ExternalCurrentProgramError = 1 << 1, // 0x02, 

            /// <summary> 
            /// Temperature high. 
            /// </summary> 
            [Description("Temperature high")] 
            TemperatureHigh = 1 << 2, // 0x04, 

            /// <summary> 
            /// Low line voltage. 
            /// </summary> 
            [Description("Low line voltage")] 
            LowLineVoltage = 1 << 3, // 0x08, 

            /// <summary> 
            /// High line voltage. 
            /// </summary> 
            [Description("High line voltage")] 
            HighLineVoltage = 1 << 4, // 0x10, 

            /// <summary> 
            /// Magnet low switch fault detected. 
            /// </summary> 
            [Description("Magnet low switch fault detected")] 
            MagnetFlowSwitchFaultDetected = 1 << 5, // 0x20, 

            /// <summary> 
            /// Power supply flow switch fault detected. 
            /// </summary> 
            [Description("Power supply flow switch fault detected")] 
            PowerSupplyFlowSwitchFaultDetected = 1 << 6, // 0x40, 

            /// <summary> 
            /// Remote enable fault detected. 
            /// </summary> 
            [Description("Remote enable fault detected")] 
            RemoteEnableFaultDetected = 1 << 7, // 0x80, 
        } 

        /// <summary> 
        /// Initializes a new instance of the <see cref="Ls64XReal" /> class. 
        /// </summary> 
        /// <param name="communicator">The communicator.</param> 
        public Ls64XReal(ICommunicator communicator) 
        { 
            // Communicator is not null-checked here; every query and write dereferences it, while
            // Disconnect alone tolerates null.
            Communicator = communicator; 
        } 

        /// <summary> 
        /// Gets the communicator. 
        /// </summary> 
        public ICommunicator Communicator { get; private set; } 

        /// <summary> 
        /// Gets the response from the most recent instrument identification query. 
        /// </summary> 
        public string LastIdQueryResponse { get; private set; } 

        /// <summary> 
        /// Gets the current limit in units of amps (A).
        /// </summary> 
        public double CurrentLimit 
        { 
            // Each read sends a LIMIT? query and parses the reply, so the value is never cached.
            // Index 0 is the current limit and index 1 is the ramp rate limit.
            get { return GetOutputLimits()[0]; } 
        } 

        /// <summary> 
        /// Gets or sets the programming mode of the magnet controller, which determines how the controller sets the output/magnet current. 
        /// </summary> 
        public ProgrammingMode ProgrammingMode 
        { 
            // The instrument replies with an integer that is cast straight to the enum, so a reply
            // outside the enum's values still produces a value without throwing.
            get { return (ProgrammingMode)Query<int>("XPGM?"); } 
            set { Write(string.Format("XPGM {0}", (int)value)); } 
        } 

        /// <summary> 
        /// Gets or sets the current ramp rate in units of amps per seconds (A/s). 
        /// </summary> 
        public double CurrentRampRate 
        { 
            get { return Query<double>("RATE?"); } 
            // The g format under invariant culture keeps a period as the decimal separator
            // whatever the PC locale. For example, 0.5 is sent as "RATE 0.5" and never as "RATE
            // 0,5".
            set { Write("RATE {0:g}", value); } 
        } 

        /// <summary> 
        /// Gets the output current (I) in units of amps (A). 
        /// </summary> 
        public double OutputCurrent 
        { 
            get { return Query<double>("RDGI?"); } 
        } 

        /// <summary> 
        /// Gets or sets a value indicating whether or not ramp segments are enabled. 
        /// </summary> 
        public bool RampSegmentsEnabled 
        { 
            // The reply goes through the SCPI boolean helpers rather than being parsed as a .NET
            // bool.
            get { return ScpiUtilities.FromScpi(Query("RSEG?")); } 
            set { Write("RSEG {0}", ScpiUtilities.ToScpi(value)); } 
        } 

        /// <summary> 
        /// Gets or sets the programmed current setpoint in units of amps (A). 
        /// </summary> 
        public double SetCurrent 
        { 
            get { return Query<double>("SETI?"); } 
            set { Write("SETI {0:g}", value); } 
        } 

        /// <summary> 
        /// Clears hardware and operational error flags. 
        /// </summary> 
        public void ClearError() 
        { 
            Write("ERCL"); 
        } 

        /// <summary> 
        /// Sets the output on or off.
        /// </summary> 
        public void ConfigureOutput(bool onOff) 
        { 
        } 

        /// <summary> 
        /// Configures a ramp segment to achieve the specified current and ramp rate. 
        /// </summary> 
        /// <param name="segment">The segment.</param> 
        /// <param name="current">The current in units of amps (A).</param> 
        /// <param name="rampRate">The ramp rate in units of amps per second (A/s).</param> 
        public void ConfigureRampSegment(int segment, double current, double rampRate) 
        { 
            // Segment index, current and rate are sent comma-separated in that order, with
            // invariant formatting. For example, (2, 10.5, 0.1) is sent as "RSEGS 2,10.5,0.1".
            Write("RSEGS {0},{1:g},{2:g}", segment, current, rampRate); 
        } 

        /// <summary> 
        /// Initializes a connection to the specified device at the specified location. 
        /// </summary> 
        /// <param name="deviceSettings">The initialization settings.</param> 
        public void Connect(DeviceSettings deviceSettings) 
        { 
            // The identification reply returned by Connect is kept so that it can be read later.
            LastIdQueryResponse = Communicator.Connect(deviceSettings.CurrentInterfaceSettings, deviceSettings.IdQuery, deviceSettings.InstrumentSignature); 
        } 

        /// <summary> 
        /// Closes connection to the device. 
        /// </summary> 
        public void Disconnect() 
        { 
            // Disconnect can be called before a communicator exists and returns without doing
            // anything.
            if (Communicator == null) 
            { 
                return; 
            } 

            Communicator.Disconnect(); 
            // The logger is detached after disconnecting so that the communicator no longer writes
            // to a logger owned by these settings.
            Communicator.CommunicationLogger = null; 
        } 

        /// <summary> 
        /// Gets the current and ramp rate limits. 
        /// </summary> 
        /// <returns>The current and ramp rate limits.
        /// In units of amps (A) and amps per second (A/s).</returns> 
        public double[] GetOutputLimits() 
        { 
            // The reply is expected as "current,rate". For example, "70.1,10" gives [70.1, 10]. A
            // reply with fewer than two fields throws IndexOutOfRangeException.
            string[] rawLimits = Query<string>("LIMIT?").Split(','); 
            // Invariant culture parses the period as the decimal separator on any locale.
            return new[]{Convert.ToDouble(rawLimits[0], CultureInfo.InvariantCulture), 
                         Convert.ToDouble(rawLimits[1], CultureInfo.InvariantCulture)}; 
        } 

        /// <summary> 
        /// Communicates with the instrument by sending the specified query. 
        /// </summary> 
        /// <param name="query">The query.</param> 
        /// <returns>The query response.</returns> 
        public string Query(string query) 
        { 
            return Communicator.Query(query); 
        } 

        /// <summary> 
        /// Communicates with the instrument by sending the specified query. 
        /// </summary> 
        /// <param name="query">The query.</param> 
        /// <param name="timeoutInMilliseconds">The query timeout in milliseconds.</param> 
        /// <returns>The query response.</returns> 
        public string Query(string query, int timeoutInMilliseconds) 
        { 
            return Communicator.Query(query, timeoutInMilliseconds); 
        } 

        /// <summary> 
        /// Gets whether the operation for ramping the output current has finished. 
        /// </summary> 
        /// <returns>A value indicating whether the operation has completed.</returns> 
        public bool QueryCurrentRampDone() 
        { 
            // Bit 1 (value 0x02) of the operational status reply marks the ramp as done. For
            // example, a reply of 6 gives true and a reply of 4 gives false.
            return (Query<int>("OPST?") & 0x02) != 0; 
        } 

        /// <summary> 
        /// Gets the hardware and operational error codes. 
        /// </summary> 
        /// <returns>The hardware and operational error codes.</returns> 
        public int[] QueryErrorCodes() 
        { 
            // The reply is expected as "hardware,operational". For example, "4,0" gives [4, 0],
            // which is OutputOverCurrent with no operational error.
            string[] rawErrorCodes = Query<string>("ERST?").Split(','); 
            // The array always has two entries, so a missing field stays 0. A reply with more than
            // two fields overflows the array.
            int[] errorCodes = new int[2]; 

            for (int i = 0; i < rawErrorCodes.Length; i++) 
            { 
                // int.Parse uses the current culture, unlike the other parsers in this class.
                errorCodes[i] = int.Parse(rawErrorCodes[i]); 
            } 

            return errorCodes; 
        } 

        /// <summary> 
        /// Reads the response from the instrument.
        /// </summary> 
        /// <returns>The response from the instrument.</returns> 
        public string Read() 
        { 
            return Communicator.Read(); 
        } 

        /// <summary> 
        /// Sets the output current and current ramp rate limits. 
        /// </summary> 
        /// <param name="currentLimit">The current limit in units of amps (A).</param> 
        /// <param name="currentRampRateLimit">The ramp rate limit in units of amps per second (A/s).</param> 
        public void SetOutputLimits(double currentLimit, double currentRampRateLimit) 
        { 
            Write("LIMIT {0:g},{1:g}", currentLimit, currentRampRateLimit); 
        } 

        /// <summary> 
        /// Sends the specified command to the instrument. 
        /// </summary> 
        /// <param name="command">The command.</param> 
        public void Write(string command) 
        { 
            Communicator.Write(command); 
        } 

        /// <summary>
        /// The command is formatted with invariant culture, and the reply is converted to T with
        /// invariant culture. A reply that cannot be converted throws FormatException.
        /// </summary>
        private T Query<T>(string fmt, params object[] args) 
        { 
            string command = string.Format(CultureInfo.InvariantCulture, fmt, args); 
            return (T)Convert.ChangeType(Communicator.Query(command), typeof(T), CultureInfo.InvariantCulture); 
        } 

        /// <summary>
        /// The command is formatted with invariant culture so that numbers always go out with a
        /// period as the decimal separator.
        /// </summary>
        private void Write(string fmt, params object[] args) 
        { 
            string command = string.Format(CultureInfo.InvariantCulture, fmt, args); 
            Communicator.Write(command); 
        } 
    } 
} 
