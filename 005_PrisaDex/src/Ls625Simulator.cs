using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Drivers;

namespace PrisaDex
{
    /// <summary>
    /// Models a supply in software: output current ramps toward the setpoint over wall-clock time,
    /// and the persistent switch heater takes pshDelay seconds to change state.
    /// </summary>
    [SuppressMessage("ReSharper", "Singleton is not explicitly declared")]
    [SuppressMessage("ReSharper", "LRI: Named nested block is not used")]
    [SuppressMessage("ReSharper", "LRI: Top-level named block is not used")]
    public class Ls625Simulator : IScMagnetPowerSupply, IInstrument
    {
        #region Constructors

        public Ls625Simulator()
        {
            // Limits must be set before anything reads MaxFieldControlCurrentInAmps or
            // maxRampRate.
            this.SetOutputLimits(18.0, 5.0, 50.0);
            // Five (current, rate) segments, all starting at zero current, so CalculateRampRate
            // returns maxRampRate until segments are set.
            this.rampSegments = new List<Tuple<double, double>>
            {
                new Tuple<double, double>(0.0, DefaultRampSegmentRate),
                new Tuple<double, double>(0.0, DefaultRampSegmentRate),
                new Tuple<double, double>(0.0, DefaultRampSegmentRate),
                new Tuple<double, double>(0.0, DefaultRampSegmentRate),
                new Tuple<double, double>(0.0, DefaultRampSegmentRate)
            };

            this.currentSetPoint = 0.0;
            this.FieldConstantInTeslaPerAmp = DefaultFieldConstant;
            this.LastCurrentSetting = 0.0;
            this.CurrentRampRate = DefaultRampRate;
            this.on = false;
            this.error = false;
            this.stopwatch = new Stopwatch();
            this.pshState = PersistentSwitchState.Off;
            this.outCurrent = 0.0;
            this.pshDelay = 10.0;
            this.pshRampRate = 0.5;
            this.PersistentSwitchEnabled = false;
            this.currentRampCompleteLatched = false;
            this.newRampStarted = false;
            this.ComplianceVoltage = DefaultComplianceVoltage;
            // Speeds simulated ramps up twenty-fold; at 0.05 A/s the output moves about 1 A per
            // second of wall time.
            this.SimulatorRampRateScaleFactor = 20;
        }

        #endregion

        #region Private Fields

        // This is a general sanity check, so we'll allow for some overhead error
        private const double ErrorMargin = 3E-3;

        private const double DefaultRampRate = 0.05;
        private const double DefaultFieldConstant = 0.5;
        private const double DefaultRampSegmentRate = 0.0001;
        private const double DefaultComplianceVoltage = 2.5;

        private readonly Stopwatch stopwatch;
        private readonly List<Tuple<double, double>> rampSegments;
        private double currentSetPoint;
        private double currentRampRate;
        private double maxVoltage;
        private double maxRampRate;
        private bool on;
        private bool error;
        private bool currentRampCompleteLatched;
        private bool newRampStarted;

        private PersistentSwitchState pshState;
        private double outCurrent; // Simulates the output current of the power suply
        private double pshDelay;
        private double pshRampRate;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Segment is 1-based; 1 to 5 map to list index 0 to 4, and other values throw.
        /// </summary>
        public void SetRampSegment(int segment, double current, double rampRate)
        {
            this.rampSegments[segment - 1] = new Tuple<double, double>(current, rampRate);
        }

        public void SetOutputLimits(double current, double voltage, double rampRate)
        {
            this.MaxFieldControlCurrentInAmps = current;
            this.maxVoltage = voltage;
            this.maxRampRate = rampRate;
        }

        public double[] GetOutputLimits()
        {
            return new[] { MaxFieldControlCurrentInAmps, this.maxVoltage, this.maxRampRate };
        }

        /// <summary>
        /// heaterCurrent and quenchDetectRate are accepted but ignored here.
        /// </summary>
        public void ConfigurePersistentSwitch(
            bool enabled,
            double heaterCurrent,
            double delay,
            double curRampRate,
            double quenchDetectRate)
        {
            this.PersistentSwitchEnabled = enabled;
            this.pshDelay = delay;
            this.pshRampRate = curRampRate;
        }

        #endregion

        #region IScMagnetPowerSupply Members

        public Field FieldSetPoint
        {
            get
            {
                return FieldUnits.Tesla.CreateField(this.currentSetPoint * FieldConstantInTeslaPerAmp);
            }

            set
            {
                // During a quench the heater-transition check is skipped so
                // ExecuteQuenchStateMachine can force the setpoint to zero.
                if (!error)
                {
                    if (pshState == PersistentSwitchState.Cooling
                        || pshState == PersistentSwitchState.Warming)
                    {
                        throw new InvalidOperationException("Changed setpoint while PSH state changing!");
                    }
                }

                var setPoint = value.ConvertTo(FieldUnits.Tesla);

                if (!setPoint.Value.HasValue)
                {
                    throw new InvalidOperationException("Passed setpoint has no value!");
                }

                // Clamps the target current to ±MaxFieldControlCurrentInAmps; for example, 5 T at
                // 0.5 T/A gives 10 A, and 12 T gives 24 A, which is capped at 18 A with the
                // default limits.
                this.currentSetPoint = setPoint.Value.Value / FieldConstantInTeslaPerAmp <= -MaxFieldControlCurrentInAmps
                    ? -MaxFieldControlCurrentInAmps
                    : setPoint.Value.Value / FieldConstantInTeslaPerAmp >= MaxFieldControlCurrentInAmps
                        ? MaxFieldControlCurrentInAmps
                        : setPoint.Value.Value / FieldConstantInTeslaPerAmp;
                // Marks a new ramp so the done flag latches even when the output already equals
                // the target.
                this.newRampStarted = true;
                this.stopwatch.Restart();
                WriteLine("Setpoint changed to " + value);
                UpdatePowerStatus();
            }
        }

        public Field Field
        {
            get
            {
                return Field.Tesla(this.Current * FieldConstantInTeslaPerAmp);
            }
        }

        public double SimulatorRampRateScaleFactor { get; set; }

        public double FieldConstantInTeslaPerAmp { get; set; }

        /// <summary>
        /// Reading advances the simulation, so every call can change the returned value.
        /// </summary>
        public double Current {
            get {
                UpdatePowerStatus();
                WriteLine("Current current = " + outCurrent);
                return this.outCurrent;
            }

            set {
                FieldSetPoint = FieldUnits.Tesla.CreateField(value * FieldConstantInTeslaPerAmp);
            }
        }

        public double MaxFieldControlCurrentInAmps { get; private set; }

        public double CurrentRampRate
        {
            get
            {
                // With segments enabled, the rate follows the segment for the present output
                // current and ignores the value stored by the setter.
                return this.EnableRampSegments ? this.CalculateRampRate() : this.currentRampRate;
            }

            set
            {
                // cap it by max ramp rate
                this.currentRampRate = value <= this.maxRampRate ? value : this.maxRampRate;
            }
        }

        public bool PersistentSwitchEnabled { get; private set; }

        public double ComplianceVoltage { get; set; }

        public double LastCurrentSetting { get; private set; }

        public PersistentSwitchState PersistentSwitchState
        {
            get
            {
                UpdateSwitchState();
                return this.pshState;
            }

            // Only On and Off may be requested; the change starts the matching transition and
            // restarts the shared stopwatch, which the ramp also uses.
            set
            {
                if (this.pshState == value)
                {
                    return;
                }

                if (value == PersistentSwitchState.Cooling || value == PersistentSwitchState.Warming)
                {
                    throw new InvalidEnumArgumentException();
                }

                if (value == PersistentSwitchState.On)
                {
                    // Warm, and change to on
                    this.pshState = PersistentSwitchState.Warming;
                    WriteLine("PSH state change off to warming");
                    this.stopwatch.Restart();
                }
                else
                {
                    // Cool, and change to off
                    this.pshState = PersistentSwitchState.Cooling;
                    WriteLine("PSH state change On to cooling");
                    this.stopwatch.Restart();
                }
            }
        }

        public bool EnableRampSegments { get; set; }

        public void ConfigureOutput(bool onOff)
        {
            this.on = onOff;

            // Turning output off drops the setpoint to zero; UpdatePowerStatus still lets current
            // ramp down toward zero while off.
            if (!on)
            {
                this.currentSetPoint = 0.0;
            }

            if (FieldSetPoint.Value != null)
            {
                // A setpoint of -3.141 T, to four digits, deliberately triggers a simulated
                // quench.
                if (MathHelper.AreEqual(-3.141, FieldSetPoint.Value.Value, 4))
                {
                    TriggerQuenchError(); // Special test way to force quench
                }
            }
            UpdatePowerStatus();
        }

        public void ClearError()
        {
            if (this.error)
            {
                this.LastCurrentSetting = this.currentSetPoint = 0.0;
            }

            this.error = false;
        }

        /// <summary>
        /// Each query while in error also advances quench recovery; the middle code 32 flags the
        /// quench.
        /// </summary>
        public int[] QueryErrorCodes()
        {
            if (!this.error)
            {
                return new[] { 0, 0, 0 };
            }

            this.ExecuteQuenchStateMachine();

            return new[] { 0, 32, 0 };
        }

        public void TriggerQuenchError()
        {
            this.error = true;
            this.PersistentSwitchState = PersistentSwitchState.Off;
        }

        public void Write(string command)
        {
        }

        public void SetDisplayMode(int mode)
        {
        }

        public string Read()
        {
            return "Simulator";
        }

        public string Query(string query)
        {
            return "Simulator";
        }

        public string Query(string query, int timeoutInMilliseconds)
        {
            return "Simulator";
        }

        public void SetQuenchDetection(bool enabled, double currentStepLimit)
        {
        }

        public bool QueryCurrentRampDone()
        {
            UpdatePowerStatus();

            var ret = this.currentRampCompleteLatched;
            // Reading the flag clears it, so each completed ramp is reported once.
            this.currentRampCompleteLatched = false; // Unlatch
            return ret;
        }

        public bool QueryPersistentSwitchStable()
        {
            UpdateSwitchState();

            return this.pshState == PersistentSwitchState.Off || this.pshState == PersistentSwitchState.On;
        }

        #endregion

        #region Methods

        private void ExecuteQuenchStateMachine()
        {
            if (!this.error)
            {
                return;
            }

            if (this.PersistentSwitchEnabled && this.PersistentSwitchState != PersistentSwitchState.Off)
            {
                // Cooling state machine until off
                UpdateSwitchState();
            }
            else
            {
                // Ramp down all the way
                if (FieldSetPoint.Value != null && !FieldSetPoint.Value.Value.Equals(0.0))
                {
                    FieldSetPoint = FieldUnits.Tesla.CreateField(0.0);
                }

                UpdatePowerStatus();
            }
        }

        /// <summary>
        /// Picks the first segment whose current limit is above |output|, capped at maxRampRate.
        /// </summary>
        private double CalculateRampRate
            ()
        {
            var outputCurrentMagnitude = Math.Abs(this.outCurrent);
            for (var i = 0; i < this.rampSegments.Count; i++)
            {
                // A zero-current segment ends the table, and the maximum rate applies beyond it.
                if (this.rampSegments[i].Item1.Equals(0.0))
                {
                    // Zero means all other segments are zero
                    return this.maxRampRate;
                }

                if (this.rampSegments[i].Item1 > outputCurrentMagnitude)
                {
                    // match - but first check is ramp rate is more then max.
                    if (this.rampSegments[i].Item2 < this.maxRampRate)
                    {
                        return this.rampSegments[i].Item2;
                    }

                    return this.maxRampRate;
                }
            }

            // Reached when every segment is nonzero and the output is at or beyond the last one:
            // past the table's end the maximum rate applies, as after a zero segment.
            return this.maxRampRate;
        }

        private void UpdatePowerStatus()
        {
            if (this.pshState == PersistentSwitchState.Cooling || this.pshState == PersistentSwitchState.Warming)
            {
                // We do not update output if we are changing switch state
                return;
            }

            // With the switch enabled but not on, the current runs at the heater ramp rate.
            var rampRate = pshRampRate; // Assume that we need to change switch state
            if (pshState == PersistentSwitchState.On || !PersistentSwitchEnabled)
            {
                // The switch is already on or it is disabled and thus wired in the wrong way - use regular ramp rate
                rampRate = this.CurrentRampRate;
            }

            // We need this because otherwise in the simulator we never get a ramp stable on power supply - only on driver
            rampRate *= this.SimulatorRampRateScaleFactor;

            var target = this.currentSetPoint;

            if (target.Equals(outCurrent))
            {
                // Latch done if ramp has started
                this.currentRampCompleteLatched |= this.newRampStarted;

                this.newRampStarted = false;
                return;
            }

            this.newRampStarted = false;

            var inc = target < this.outCurrent ? -1 : 1;

            // While output is off, the current may only ramp toward zero.
            if (Math.Abs(target) >= Math.Abs(this.outCurrent) && !this.on)
            {
                return;
            }

            // The step uses the time since the last update; the restart makes the next call
            // measure from now.
            var addCurrent = (this.stopwatch.ElapsedMilliseconds / 1000.0) * rampRate * inc;
            this.stopwatch.Restart();
            this.outCurrent += addCurrent;
            var newInc = target < this.outCurrent ? -1 : 1;

            // Snaps to the target when within 3 mA or when the step overshot it, so the ramp
            // always ends.
            if (Math.Abs(target - this.outCurrent) < ErrorMargin || inc != newInc)
            {
                this.outCurrent = target;
                this.currentRampCompleteLatched = true;
                WriteLine("Latching currentRampComplete");
            }

            // LastCurrentSetting follows the output only while the switch is on, so it keeps the
            // persistent current once the switch is off.
            if (pshState == PersistentSwitchState.On) //this is done so that we don't print the current ramp later
            {
                this.LastCurrentSetting = this.outCurrent;
            }
        }

        private void UpdateSwitchState()
        {
            switch (this.pshState)
            {
                case PersistentSwitchState.Off:
                case PersistentSwitchState.On:
                    // Nothing to update while the switch state is stable
                    return;
                case PersistentSwitchState.Cooling:

                    // This simulates the delay of turning of the switch
                    if (stopwatch.Elapsed.TotalSeconds >= this.pshDelay)
                    {
                        this.pshState = PersistentSwitchState.Off;
                        WriteLine("PSH cooling to off");
                        this.stopwatch.Stop();
                    }
                    break;

                case PersistentSwitchState.Warming:
                    if (stopwatch.Elapsed.TotalSeconds >= this.pshDelay)
                    {
                        this.pshState = PersistentSwitchState.On;
                        WriteLine("PSH warming to on");
                        this.stopwatch.Stop();
                    }
                    break;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

        private void WriteLine(string data)
        {
        }

        #endregion
    }
}
