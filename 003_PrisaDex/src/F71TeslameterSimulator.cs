using System;
using System.Collections.Generic;
using System.Globalization;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Interfaces;
using FieldUnits = PrisaDex.MLInfrastructure.Enums.FieldUnits;
using TemperatureUnits = PrisaDex.MLInfrastructure.Enums.TemperatureUnits;

namespace PrisaDex
{
    /// <summary>
    /// Test double for a three-axis teslameter. A timer ramps the X/Default axis toward a setpoint,
    /// in closed loop by field or in open loop by voltage. Every field write updates the extremes,
    /// the auto range and the qualifier state.
    /// </summary>
    public sealed class F71TeslameterSimulator
    {
        /// <summary>
        /// Peak-to-peak noise amplitude. GetField adds (NextDouble() - 0.5) * noiseFactor, so each
        /// axis read varies by up to ±3 µT once this is converted to the active units.
        /// </summary>
        public const double NoiseInTesla = 0.000006;
        /// <summary>
        /// Tick period in milliseconds. It also sets the ramp step: rate * 250 / 1000. For example,
        /// 0.2 T/s moves 0.05 T per tick.
        /// </summary>
        public const int TimerInterval = 250;
        public const double BaseTemperatureInC = 21.2;

        private const AnalogOutputSource DefaultAnalogOutputSource = AnalogOutputSource.CorrectedMagnitudeField;
        // Measurement settings
        private const MeasurementMode DefaultMeasurementMode = MeasurementMode.Dc;

        private const int DefaultAveragingWindow = 20;
        private const bool DefaultAutoRangeEnabled = true;
        private const FieldUnits DefaultFieldUnits = FieldUnits.Tesla;
        private const TemperatureCompensationSource DefaultTemperatureCompensationSource =
                TemperatureCompensationSource.Probe;
        private const double DefaultManualTemperatureCompensationTemperatureInCelsius = 21.1;
        private const bool DefaultFrequencyCompensationEnabled = false;
        private const bool DefaultCryogenicOperationEnabled = false;
        private const double DefaultRelativeBaseline = 0;
        private const FieldMode DefaultFieldMode = FieldMode.ClosedLoop;
        private const double DefaultRampRateInTeslaPerSecond = 0.2;
        private const double DefaultSlewRateInVoltsPerSecond = 0.5;
        /// <summary>
        /// Open-loop field is voltage times this factor, converted to the active field units. For
        /// example, 2 V gives 1.5 T, which reads 15 000 G in gauss.
        /// </summary>
        private const double OpenLoopFactorInTeslaPerVolt = 0.75;
        private const DigitalInputFunction DefaultDigitalInputFunction = DigitalInputFunction.Manual;
        private const DigitalOutputFunction DefaultDigitalOutputFunction = DigitalOutputFunction.Manual;

        private readonly F71TeslameterSettings settings;
        private readonly ITimer timer;

        private readonly Random rnd;

        private readonly Dictionary<QualifierThresholdMode, Func<double, double, double, bool>> qualifierConditions;

        private double noiseFactor;

        private double actualFieldX;
        private double actualFieldY;
        private double actualFieldZ;
        private double setpoint;
        private double targetSetpoint;
        private double voltageSetPoint;
        private double actualVoltage;

        private bool autoRangeEnabled;
        private double manualRange;

        private FieldUnits fieldUnits;

        private bool qualifierConditionMet;
        private FieldMode fieldMode;

        public F71TeslameterSimulator(F71TeslameterSettings settings, ITimer timer)
        {
            this.settings = settings;
            this.timer = timer;
            this.timer.Tick += Timer_OnTick;
            this.timer.Interval = TimeSpan.FromMilliseconds(TimerInterval);
            // create a random seed based off the current time, which is likely to be different between instantiations.
            var now = DateTime.Now;
            // The + 1 keeps the divisor non-zero when the current second is 0. The cast to int
            // truncates the quotient to fit the seed.
            this.rnd = new Random((int)(now.Ticks / (now.Second + 1)));
            this.actualFieldX = this.actualFieldY = this.actualFieldZ = 0;
            this.targetSetpoint = 0;
            this.actualVoltage = 0;
            this.voltageSetPoint = 0;
            MaximumField = 0;
            MinimumField = 0;
            Gain = 1;
            Integral = 1;
            // Each predicate takes (field, lower, upper). Over and Under look only at lower. The
            // Absolute modes compare |field|, so a negative field can satisfy them.
            qualifierConditions = new Dictionary<QualifierThresholdMode, Func<double, double, double, bool>>
                                        {
                                            {QualifierThresholdMode.Over, (field, lower, upper) => MathHelper.LessThanOrEqual(lower, field)},
                                            {QualifierThresholdMode.Under, (field, lower, upper) => MathHelper.LessThanOrEqual(field, lower)},
                                            {QualifierThresholdMode.Between, (field, lower, upper) => MathHelper.IsWithinRange(field, lower, upper)},
                                            {QualifierThresholdMode.Outside, (field, lower, upper) => !MathHelper.IsWithinRange(field, lower, upper)},
                                            {QualifierThresholdMode.AbsoluteBetween, (field, lower, upper) => MathHelper.IsWithinRange(Math.Abs(field), lower, upper)},
                                            {QualifierThresholdMode.AbsoluteOutside, (field, lower, upper) => !MathHelper.IsWithinRange(Math.Abs(field), lower, upper)}
                                        };
            // InitializeSimulator runs first and assigns FieldUnits while noiseFactor is still 0.
            // ApplySettings then sets the final units and derives noiseFactor from them.
            this.InitializeSimulator();
            this.ApplySettings();
        }

        public MeasurementMode MeasurementMode { get; set; }

        /// <summary>
        /// Changing units converts the stored axis values, the relative baseline, the ramp rate and
        /// the noise so the physical field stays the same. The values are read under the old units
        /// before the assignment. An axis whose conversion yields no value keeps its old number.
        /// </summary>
        public FieldUnits FieldUnits
        {
            get { return this.fieldUnits; }
            set
            {
                var fieldX = new Field(this.GetActualField(ProbeAxis.X), this.fieldUnits);
                var fieldY = new Field(this.GetActualField(ProbeAxis.Y), this.fieldUnits);
                var fieldZ = new Field(this.GetActualField(ProbeAxis.Z), this.fieldUnits);
                this.RelativeBaseline = new Field(this.RelativeBaseline, this.fieldUnits).ConvertTo(value).Value.GetValueOrDefault();
                this.RampRate = new Field(this.RampRate, this.fieldUnits).ConvertTo(value).Value.GetValueOrDefault();
                this.noiseFactor = new Field(this.noiseFactor, this.fieldUnits).ConvertTo(value).Value.GetValueOrDefault();
                this.fieldUnits = value;
                var newFieldX = fieldX.ConvertTo(this.fieldUnits);
                if (newFieldX.Value.HasValue)
                {
                    this.SetActualField(ProbeAxis.X, newFieldX.Value.Value);
                }
                var newFieldY = fieldY.ConvertTo(this.fieldUnits);
                if (newFieldY.Value.HasValue)
                {
                    this.SetActualField(ProbeAxis.Y, newFieldY.Value.Value);
                }
                var newFieldZ = fieldZ.ConvertTo(this.fieldUnits);
                if (newFieldZ.Value.HasValue)
                {
                    this.SetActualField(ProbeAxis.Z, newFieldZ.Value.Value);
                }
                // Range and threshold are recomputed in the new units so they stay comparable with
                // the converted field.
                this.UpdateRange(this.GetField(ProbeAxis.Default));
                if (this.QualifierThreshold != null)
                {
                    var newThreshold = new QualifierThreshold(
                        this.QualifierThreshold.ThresholdMode,
                        this.QualifierThreshold.LowerThresholdField.ConvertTo(fieldUnits),
                        this.QualifierThreshold.UpperThresholdField?.ConvertTo(fieldUnits));
                    this.QualifierThreshold = newThreshold;
                }
            }
        }

        public bool AutoRangeEnabled
        {
            get { return this.autoRangeEnabled; }
            set
            {
                this.autoRangeEnabled = value;
                if (this.autoRangeEnabled)
                {
                    this.UpdateRange(this.GetField(ProbeAxis.Default));
                }
            }
        }

        /// <summary>
        /// The setter turns auto range off and snaps the value to one of four range bands. The
        /// getter therefore returns the band, not the value given. For example, 1000 G reads back
        /// as 3500 G in current units.
        /// </summary>
        public double ManualRange
        {
            get { return this.manualRange; }
            set
            {
                this.AutoRangeEnabled = false;
                this.UpdateRange(value);
            }
        }

        /// <summary>
        /// The target is always stored. It is only ramped to while in internal closed loop;
        /// otherwise it waits for the FieldMode setter to switch back.
        /// </summary>
        public double FieldSetpoint
        {
            get { return this.targetSetpoint; }
            set
            {
                this.targetSetpoint = value;

                if (this.FieldMode != FieldMode.ClosedLoop)
                {
                    // If we are in open loop mode, the change will only apply when when next enter internal closed loop mode through enable
                    // nor do we need to ramp.
                    return;
                }

                StartInternalClosedLoopRamp(value);
            }
        }

        public double RampRate { get; set; }
        public double EffectiveSetpoint { get { return this.setpoint; } }
        /// <summary>
        /// Starts the timer, but the voltage only drives the field on ticks made while FieldMode is
        /// OpenLoop.
        /// </summary>
        public double OpenLoopVoltageSetPointInVolts
        {
            get { return voltageSetPoint; }
            set
            {
                voltageSetPoint = value;
                IsRampCompleted = false;
                timer.Start();
            }
        }

        public bool IsRampCompleted { get; private set; }

        /// <summary>
        /// Setting the same mode returns early, so a ramp in progress is not restarted.
        /// </summary>
        public FieldMode FieldMode
        {
            get { return this.fieldMode; }
            set
            {
                if (this.fieldMode == value)
                {
                    return;
                }
                this.fieldMode = value;

                switch (value)
                {
                    case FieldMode.ClosedLoop:
                        StartInternalClosedLoopRamp(this.FieldSetpoint);    // This just sets current setpoint and starts the ramp
                        this.ActiveFieldMode = FieldMode.ClosedLoop;
                        break;
                    case FieldMode.Disabled:
                        // None ramps the field to zero and leaves ActiveFieldMode unchanged.
                        StartInternalClosedLoopRamp(0);    // This just sets current setpoint and starts the ramp
                        break;
                    case FieldMode.OpenLoop:
                        this.ActiveFieldMode = FieldMode.OpenLoop;
                        break;
                }
            }
        }

        public FieldMode ActiveFieldMode { get; set; }

        public double Gain { get; set; }
        public double Integral { get; set; }

        public TemperatureCompensationSource TemperatureCompensationSource { get; set; }
        public double ManualCompensationTemperatureInCelsius { get; set; }

        public bool CryogenicOperationEnabled { get; set; }

        public bool FrequencyCompensationEnabled { get; set; }

        public bool HighFrequencyModeFilterEnabled { get; set; }

        public FilterType HighFrequencyModeFilterType { get; set; }

        public double LowPassFilterCutoffFrequency { get; set; }

        public double HighPassFilterCutoffFrequency { get; set; }

        public double BandPassFilterCenterFrequency { get; set; }

        public AnalogOutputSource AnalogOutputSource { get; set; }

        public double AnalogOutputScaleFactor { get; set; }

        public double AnalogOutputBaseline { get; set; }

        public DigitalInputFunction DigitalInput1Function { get; set; }

        public DigitalInputFunction DigitalInput2Function { get; set; }

        public DigitalOutputFunction DigitalOutput1Function { get; set; }

        public DigitalOutputFunction DigitalOutput2Function { get; set; }

        public int DigitalOutputManualSetting { get; set; }

        public double RelativeBaseline { get; set; }

        /// <summary>
        /// Based on a noisy magnitude read, so two reads differ slightly.
        /// </summary>
        public double RelativeField { get { return this.GetField(ProbeAxis.Magnitude) - this.RelativeBaseline; } }

        public int AveragingWindow { get; set; }

        public double MaximumField { get; private set; }
        public double MinimumField { get; private set; }

        public ProbeInformation Probe
        {
            get
            {
                var res = new ProbeInformation { AxisCount = 3 };
                // Reports a calibration date six months before the current date.
                var calibrationDate = DateTime.Now;
                calibrationDate = calibrationDate.AddMonths(-6);
                res.CalibrationDate = calibrationDate.ToString("M-d-yyyy");
                res.ModelNumber = "SIMULATED";
                res.ProbeType = "SIMULATED";
                res.SensorOrientation = "MULTIAXIS";
                res.SerialNumber = "SIMULATED";
                res.SensorType = "SIMULATED";
                res.TemperatureCompensated = true;
                return res;
            }
        }

        public bool QualifierEnabled { get; set; }

        public QualifierThreshold QualifierThreshold { get; set; }

        public bool QualifierLatchEnabled { get; set; }

        /// <summary>
        /// Throws unless QualifierEnabled is true, so callers must check that first.
        /// </summary>
        public bool QualifierConditionMet
        {
            get
            {
                if (!this.QualifierEnabled)
                {
                    throw new InvalidOperationException("Qualifier is not enabled.");
                }
                return this.qualifierConditionMet;
            }
        }

        public double SlewRateLimit
        {
            // The value lives in the simulated command table under the slew query key, so a
            // simulated query for that key returns it. This getter parses it again on every tick.
            get { return double.Parse(this.SimulatorSettings.SimulatedCommands["SOURce:FIELd:SLEW?"], CultureInfo.InvariantCulture); }
            set
            {
                this.SimulatorSettings.SimulatedCommands["SOURce:FIELd:SLEW?"] =
                    value.ToString(CultureInfo.InvariantCulture);
            }
        }


        public Temperature Temperature
        {
            get
            {
                // Base temperature ±0.5 °C; for example 21.2 gives 20.7 to 21.7. It is reported in
                // kelvin only when cryogenic operation is on.
                var temperature = Temperature.Celsius(BaseTemperatureInC + this.rnd.NextDouble() - 0.5);

                if (!this.CryogenicOperationEnabled)
                {
                    return temperature;
                }

                return temperature.ConvertTo(TemperatureUnits.Kelvin);
            }
        }

        /// <summary>
        /// Assumes the first configured interface is SimulatorSettings; any other type throws
        /// InvalidCastException.
        /// </summary>
        private SimulatorSettings SimulatorSettings { get { return (SimulatorSettings)this.settings.Interfaces[0]; } }

        public void ResetQualifierLatch()
        {
            this.qualifierConditionMet = false;
        }

        public void ResetMeasurementSettings()
        {
            this.MeasurementMode = DefaultMeasurementMode;
            this.AveragingWindow = DefaultAveragingWindow;
            this.FieldUnits = DefaultFieldUnits;
            this.AutoRangeEnabled = DefaultAutoRangeEnabled;
            this.TemperatureCompensationSource = DefaultTemperatureCompensationSource;
            this.FrequencyCompensationEnabled = DefaultFrequencyCompensationEnabled;
            this.CryogenicOperationEnabled = DefaultCryogenicOperationEnabled;
            this.RelativeBaseline = DefaultRelativeBaseline;
        }

        public void TareRelativeBaseline()
        {
            this.RelativeBaseline = this.GetField(ProbeAxis.Magnitude);
        }

        public void ResetMaximumAndMinimum()
        {
            // Both extremes restart from one current noisy magnitude read.
            double magnitude = this.GetField(ProbeAxis.Magnitude);
            this.MaximumField = magnitude;
            this.MinimumField = magnitude;
        }

        public double GetField(ProbeAxis axis)
        {
            if (axis == ProbeAxis.Magnitude)
            {
                // Magnitude is the sum of the three axis reads, each with its own independent
                // noise sample.
                return this.GetField(ProbeAxis.X) + this.GetField(ProbeAxis.Y) + this.GetField(ProbeAxis.Z);
            }
            var actualField = this.GetActualField(axis);
            var noise = (this.rnd.NextDouble() - 0.5) * this.noiseFactor;
            return actualField + noise;
        }

        /// <summary>
        /// Default is an alias for X. Each write also updates the extremes and the qualifier, and
        /// the range when auto range is on. The extremes start at 0 in the constructor, so until a
        /// reset the minimum is ≤ 0 and the maximum is ≥ 0.
        /// </summary>
        public void SetActualField(ProbeAxis axis, double value)
        {
            switch (axis)
            {
                case ProbeAxis.X:
                case ProbeAxis.Default:
                    this.actualFieldX = value;
                    break;
                case ProbeAxis.Y:
                    this.actualFieldY = value;
                    break;
                case ProbeAxis.Z:
                    this.actualFieldZ = value;
                    break;
                default:
                    throw new NotSupportedException();
            }

            var magnitude = this.actualFieldX + this.actualFieldY + this.actualFieldZ;

            if (magnitude > this.MaximumField)
            {
                this.MaximumField = magnitude;
            }
            if (magnitude < this.MinimumField)
            {
                this.MinimumField = magnitude;
            }
            if (this.AutoRangeEnabled)
            {
                this.UpdateRange(this.GetField(ProbeAxis.Default));
            }
            this.UpdateQualifierStatus();
        }

        public double GetActualField(ProbeAxis axis)
        {
            switch (axis)
            {
                case ProbeAxis.X:
                case ProbeAxis.Default:
                    return this.actualFieldX;
                case ProbeAxis.Y:
                    return this.actualFieldY;
                case ProbeAxis.Z:
                    return this.actualFieldZ;
                default:
                    throw new NotSupportedException();
            }
        }

        private void StartInternalClosedLoopRamp(double newSetpoint)
        {
            this.setpoint = newSetpoint;
            this.IsRampCompleted = false;
            this.timer.Start();
        }

        private void UpdateQualifierStatus()
        {
            // Nothing is evaluated without a lower threshold. A missing upper threshold falls back
            // to the lower one.
            if (!this.QualifierEnabled || this.QualifierThreshold == null || this.QualifierThreshold.LowerThresholdField?.Value == null)
            {
                return;
            }
            if (!this.QualifierThreshold.ValidationResult.IsValid)
            {
                // This runs inside SetActualField, so an invalid threshold throws from unit
                // changes and from timer ticks as well.
                throw new OperationFailedException(string.Format("Qualifier threshold is invalid. {0}", this.QualifierThreshold.ValidationResult.Errors[0]));
            }

            double lowerValue = this.QualifierThreshold.LowerThresholdField.Value.Value;
            double upperValue = this.QualifierThreshold?.UpperThresholdField?.Value ?? lowerValue;
            double magnitude = this.GetField(ProbeAxis.Magnitude);

            // With the latch on, a met condition stays true until ResetQualifierLatch. Without it,
            // the flag follows each evaluation.
            if (this.qualifierConditions[this.QualifierThreshold.ThresholdMode](magnitude, lowerValue, upperValue))
            {
                this.qualifierConditionMet = true;
            }
            else if (!this.QualifierLatchEnabled)
            {
                this.qualifierConditionMet = false;
            }
        }

        private void InitializeSimulator()
        {
            this.AnalogOutputSource = DefaultAnalogOutputSource;
            this.MeasurementMode = DefaultMeasurementMode;
            this.AveragingWindow = DefaultAveragingWindow;
            this.FieldUnits = DefaultFieldUnits;
            this.AutoRangeEnabled = DefaultAutoRangeEnabled;
            this.TemperatureCompensationSource = DefaultTemperatureCompensationSource;
            this.ManualCompensationTemperatureInCelsius = DefaultManualTemperatureCompensationTemperatureInCelsius;
            this.FrequencyCompensationEnabled = DefaultFrequencyCompensationEnabled;
            this.CryogenicOperationEnabled = DefaultCryogenicOperationEnabled;
            this.RelativeBaseline = DefaultRelativeBaseline;
            // Assigns the backing field directly, because the FieldMode setter would start a ramp
            // during construction.
            this.fieldMode = DefaultFieldMode;
            this.ActiveFieldMode = DefaultFieldMode;
            this.RampRate = DefaultRampRateInTeslaPerSecond;
            this.SlewRateLimit = DefaultSlewRateInVoltsPerSecond;
            this.DigitalInput1Function = DefaultDigitalInputFunction;
            this.DigitalInput2Function = DefaultDigitalInputFunction;
            this.DigitalOutput1Function = DefaultDigitalOutputFunction;
            this.DigitalOutput2Function = DefaultDigitalOutputFunction;

            // ActiveFieldMode records the stored mode so the configuration chooser shows the
            // matching field or slew rate.
            if (this.settings.ApplyFieldMode)
            {
                if (this.settings.FieldMode != FieldMode.Disabled)
                {
                    // We store the actual field mode in order for the config chooser to show the
                    // correct field / slew rate
                    this.ActiveFieldMode = this.settings.FieldMode;
                }
            }
            else
            {
                // This ensure that the system properly initializes when loaded with no field mode
                this.ActiveFieldMode = DefaultFieldMode;
            }
        }

        private void ApplySettings()
        {
            this.FieldUnits = this.settings.ApplyFieldUnits ? this.settings.FieldUnits : DefaultFieldUnits;
            var noiseField = new Field(NoiseInTesla, FieldUnits.Tesla);
            this.noiseFactor = noiseField.ConvertTo(this.FieldUnits).Value.GetValueOrDefault();
        }

        /// <summary>
        /// Picks the smallest range band of 350, 3500, 35 000 or 350 000 G that contains |field|,
        /// stored in current units. For example, 0.2 T is 2000 G, which selects 3500 G, stored as
        /// 0.35 T.
        /// </summary>
        private void UpdateRange(double field)
        {
            var fieldConversion = new Field(field, this.FieldUnits);
            var gaussField = fieldConversion.ConvertTo(FieldUnits.Gauss);

            // fail if a null field is passed since the range must be set to not null.
            if (!gaussField.Value.HasValue)
            {
                throw new OperationFailedException("Invalid field conversion");
            }

            var fieldMagnitudeInGauss = Math.Abs(gaussField.Value.Value);
            Field manualField;
            if (fieldMagnitudeInGauss <= 350)
            {
                manualField = new Field(350, FieldUnits.Gauss).ConvertTo(this.fieldUnits);
            }
            else if (fieldMagnitudeInGauss <= 3500)
            {
                manualField = new Field(3500, FieldUnits.Gauss).ConvertTo(this.fieldUnits);
            }
            else if (fieldMagnitudeInGauss <= 35E3)
            {
                manualField = new Field(35E3, FieldUnits.Gauss).ConvertTo(this.fieldUnits);
            }
            else
            {
                manualField = new Field(350E3, FieldUnits.Gauss).ConvertTo(this.fieldUnits);
            }

            // fail if the manual field conversion was not possible.
            if (!manualField.Value.HasValue)
            {
                throw new OperationFailedException("Invalid field conversion");
            }

            this.manualRange = manualField.Value.Value;
        }

        private void Timer_OnTick(object sender, EventArgs e)
        {
            // None shares the closed-loop ramp; its setpoint was set to 0 by the FieldMode setter.
            if (this.FieldMode == FieldMode.ClosedLoop || this.FieldMode == FieldMode.Disabled)
            {
                var currentSetpoint = this.GetActualField(ProbeAxis.Default);

                var stepSize = this.RampRate * TimerInterval / 1000;
                // Snaps to the target once it is within one step. This avoids overshooting and
                // oscillating around it, and stops the timer.
                if (Math.Abs(currentSetpoint - this.setpoint) < stepSize)
                {
                    this.SetActualField(ProbeAxis.Default, this.setpoint);
                    this.timer.Stop();
                    this.IsRampCompleted = true;
                }
                else
                {
                    var change = currentSetpoint < this.setpoint ? stepSize : -stepSize;
                    var newSetpoint = currentSetpoint + change;
                    this.SetActualField(ProbeAxis.Default, newSetpoint);
                }
            }
            else if (this.FieldMode == FieldMode.OpenLoop)
            {
                var currentVoltage = this.actualVoltage;

                // Same snap rule, applied in volts. The field follows the voltage through
                // OpenLoopFactorInTeslaPerVolt.
                var stepSize = this.SlewRateLimit * TimerInterval / 1000;
                if (Math.Abs(currentVoltage - this.voltageSetPoint) < stepSize)
                {
                    this.actualVoltage = this.voltageSetPoint;
                    this.SetActualField(ProbeAxis.Default, new Field(actualVoltage * OpenLoopFactorInTeslaPerVolt, FieldUnits.Tesla).ConvertTo(this.FieldUnits).Value.GetValueOrDefault());
                    this.timer.Stop();
                    this.IsRampCompleted = true;
                }
                else
                {
                    var change = currentVoltage < this.voltageSetPoint ? stepSize : -stepSize;
                    this.actualVoltage = currentVoltage + change;
                    this.SetActualField(ProbeAxis.Default, new Field(actualVoltage * OpenLoopFactorInTeslaPerVolt, FieldUnits.Tesla).ConvertTo(this.FieldUnits).Value.GetValueOrDefault());
                }
            }
        }
    }
}
