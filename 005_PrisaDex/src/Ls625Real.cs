using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;


namespace PrisaDex
{
    /// <summary>
    /// Driver for one 625 supply. Every property getter and setter sends an instrument command, so
    /// each access costs a round trip.
    /// </summary>
    public sealed class Ls625Real : IScMagnetPowerSupply
    {
        [Flags]
        private enum EventRegisterFlags
        {
            /// <summary>
            /// RampDone is tested against OPSTR? and PshStable against OPST?, so each flag belongs
            /// to a different register.
            /// </summary>
            RampDone = 0x2,
            PshStable = 0x4,
        }

        #region IScMagnetPowerSupply Properties

        #region IInstrument Members

        public ICommunicator Communicator { get; set; }

        #endregion

        public Field FieldSetPoint
        {
            get
            {
                double fieldSetpointInTesla = Query<double>("SETF?");
                return FieldUnitsExtensions.CreateField(FieldUnits.Tesla, fieldSetpointInTesla);
            }

            set
            {
                Field tesla = value.ConvertTo(FieldUnits.Tesla);

                if (tesla.Value.HasValue)
                {
                    // Fields without a value are skipped silently and nothing is sent.
                    Write("SETF {0:g}", tesla.Value.Value);
                }
            }
        }

        public Field Field
        {
            get
            {
                double fieldInTesla = Query<double>("RDGF?");
                return FieldUnitsExtensions.CreateField(FieldUnits.Tesla, fieldInTesla);
            }
        }

        public double FieldConstantInTeslaPerAmp
        {
            get
            {
                // The reply is "units,constant". A units value of "1" means kG/A, and dividing by
                // 10 converts it to T/A; for example, 2.0121 becomes 0.20121.
                string[] reply = Query<string>("FLDS?").Split(',');
                double fieldConstant = double.Parse(reply[1], CultureInfo.InvariantCulture);

                // Device returns lkG/A.
                if (reply[0] == "1")
                {
                    fieldConstant = fieldConstant/Ls625Driver.TeslaToKGaussConversionFactor;
                }

                return fieldConstant;
            }

            set
            {
                // The units value is always written as 0, so the constant passed in here is stored
                // as T/A.
                Write("FLDS 0, {0:g}", value);
            }
        }

        public double Current
        {
            get
            {
                return Query<double>("RDGI?");
            }

            set
            {
                Write("SETI {0:g}", value);
            }
        }

        public double MaxFieldControlCurrentInAmps
        {
            get
            {
               // Index 0 of the LIMIT? reply is the current limit.
               return this.GetOutputLimits()[0];
            }
        }

        public double CurrentRampRate
        {
            get
            {
                return Query<double>("RATE?");
            }

            set
            {
                Write("RATE {0:g}", value);
            }
        }

        public bool PersistentSwitchEnabled { get; set; }

        public double LastCurrentSetting
        {
            get
            {
                return Query<double>("PSHIS?");
            }
        }

        public double ComplianceVoltage
        {
            get
            {
                return Query<double>("SETV?");
            }

            set
            {
                Write("SETV {0:g}", value);
            }
        }

        public PersistentSwitchState PersistentSwitchState
        {
            get
            {
                // The integer reply is cast straight to the enum, so the enum values must match
                // the instrument's codes.
                return (PersistentSwitchState)Query<int>("PSH?");
            }

            set
            {
                // There is a short pause before each switch heater command.
                Thread.Sleep(40);
                Write("PSH {0}", (int)value);
            }
        }

        public bool EnableRampSegments
        {
            set
            {
                Write("RSEG {0}", value.ToScpi());
            }
        }

        #endregion

        #region Public Methods

        public void SetRampSegment(int segment, double current, double rampRate)
        {
            Write("RSEGS {0},{1:g},{2:g}", segment, current, rampRate);
        }

        public bool IsCalibrationError()
        {
            // Index 1 of the ERST? reply holds the operational error bits.
            var error = (OperationalError)QueryErrorCodes()[1];

            return error.HasFlag(OperationalError.CalibrationError);
        }

        public bool QueryCurrentRampDone()
        {
            // Current Ramp Event Register
            var operationalStatus = Query<int>("OPSTR?");

            return (operationalStatus & (int)EventRegisterFlags.RampDone) == (int)EventRegisterFlags.RampDone;
        }

        public bool QueryPersistentSwitchStable()
        {
            // Operational Status
            var operationalStatus = Query<int>("OPST?");

            return (operationalStatus & (int)EventRegisterFlags.PshStable) == (int)EventRegisterFlags.PshStable;
        }

        public void ConfigureOutput(bool onOff)
        {
            // The 625 does not support enable output.
        }

        public void ClearError()
        {
            Write("ERCL");
        }

        public int[] QueryErrorCodes()
        {
            string[] errors = Query<string>("ERST?").Split(',');
            // The result always has three entries. A reply with more than three fields throws an
            // index exception, and a reply with fewer leaves zeros in the missing slots.
            var codes = new int[3];

            for (int index = 0; index < errors.Length; index++)
            {
                codes[index] = int.Parse(errors[index]);
            }

            return codes;
        }

        // LIMIT runs the ramp rate through an equation so you get slightly different micro amps/sec settings.  It
        // uses a uint of micro amps;
        public void SetOutputLimits(double current, double voltage, double rampRate)
        {
            // These values are formatted with the current culture, not the invariant one.
            Write("LIMIT {0},{1},{2}", current, voltage, rampRate);
        }

        public double[] GetOutputLimits()
        {
            string[] temp = Query<string>("LIMIT?").Split(',');
            var limits = new double[3];

            limits[0] = Convert.ToDouble(temp[0], CultureInfo.InvariantCulture);
            limits[1] = Convert.ToDouble(temp[1], CultureInfo.InvariantCulture);
            limits[2] = Convert.ToDouble(temp[2], CultureInfo.InvariantCulture);

            return limits;
        }

        public void ConfigurePersistentSwitch(
            bool enabled,
            double current,
            double delay,
            double currentRampRate,
            double quenchDetectRate)
        {
            this.PersistentSwitchEnabled = enabled;

            // Current has to be near zero to open the Magnet Power Supply.  And pulse delay will keep it open for a few seconds.
            // BTW, using a fixed ramp rate when the heater is open usually causes problems.  Seems to be a conflict in firmware.
            Write("PSHS {0},{1},{2}", this.PersistentSwitchEnabled ? 1 : 0, current, delay);
            // The persistent-switch ramp rate is set separately from RATE.
            Write("RATEP 1,{0}", currentRampRate);

            // A negative rate turns quench detection off. Any zero or positive value turns it on
            // at that rate.
            if (quenchDetectRate < 0)
            {
                Write("QNCH 0,2");
            }
            else
            {
                Write("QNCH 1,{0}", quenchDetectRate);
            }
        }

        public void SetQuenchDetection(bool enabled, double currentStepLimit)
        {
            // The quench limit seems somewhat arbitrary.  We use 0.22 amps/sec.  The rest of the settings
            // were taken from the quench detection example in the user manual.
            Write("QNCH {0},{1}", enabled ? 1 : 0, currentStepLimit);
        }

        #endregion

        #region Private Members

        public void Write(string command)
        {
            Communicator.Write(command);
        }

        public string Read()
        {
            return Communicator.Read();
        }

        public string Query(string query)
        {
            return Communicator.Query(query);
        }

        public string Query(string query, int timeoutInMilliseconds)
        {
            return Communicator.Query(query, timeoutInMilliseconds);
        }

        /// <summary>
        /// The trailing ",1,0" selects the current display.
        /// </summary>
        public void SetDisplayMode(int mode)
        {
            // Disp, 1, 0 if current needs to be displayed.
            Write($"DISP {mode},1,0");
        }

        private void Write(string fmt, params object[] args)
        {
            // Invariant culture keeps the decimal point as "." for the instrument, regardless of
            // the PC's locale.
            string q = string.Format(CultureInfo.InvariantCulture, fmt, args);
            Communicator.Write(q);
        }

        private T Query<T>(string fmt, params object[] args)
        {
            string q = string.Format(CultureInfo.InvariantCulture, fmt, args);

            // The reply is converted with invariant culture, so it must parse directly as T. A
            // reply that does not parse throws.
            return (T)Convert.ChangeType(Communicator.Query(q), typeof(T), CultureInfo.InvariantCulture);
        }

        #endregion

        /// <summary>
        /// These flag values match instrument error bits, and the Description text is shown to
        /// users.
        /// </summary>
        [Flags]
        public enum HardwareError
        {
            [Description("No error")]
            NoError = 0x0,

            [Description("Temperature fault")]
            TemperatureFault = 0x1,

            [Description("Temperature low line voltage")]
            LowLineVoltage = 0x2,

            [Description("Output over current")]
            OutputOverCurrent = 0x4,

            [Description("Output over voltage")]
            OutputOverVoltage = 0x8,

            [Description("Output control failure")]
            OutputControlFailure = 0x10,

            [Description("DAC processor not responding")]
            DacProcessorNotResponding = 0x20
        }

        [Flags]
        public enum OperationalError
        {
            [Description("No error")]
            NoError = 0x0,

            [Description("Calibration error")]
            CalibrationError = 0x1,

            [Description("External current program error")]
            ExternalCurrentProgramError = 0x2,

            [Description("High line voltage")]
            HighLineVoltage = 0x4,

            [Description("Temperature high")]
            TemperatureHigh = 0x8,

            [Description("Remote inhibit detected")]
            RemoteInhibitDetected = 0x10,

            [Description("Magnet quench detected")]
            MagnetQuenchDetected = 0x20,

            [Description("Magnet discharging through crowbar")]
            MagnetDischargingThroughCrowbar = 0x40
        }

        [Flags]
        public enum PersistentSwitchHeaterErrors
        {
            [Description("No error")]
            NoError = 0x0,

            [Description("Open")]
            Open = 0x1,

            [Description("Short")]
            Short = 0x2,
        }
    }
}
