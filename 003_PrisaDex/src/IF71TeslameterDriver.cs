using PrisaDex.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;

namespace PrisaDex
{
    /// <summary>
    /// Defines an interface to control an F71 teslameter.
    /// </summary>
    public partial interface IF71TeslameterDriver : IFieldController, IOpenLoopFieldController
    {
        #region Instrument Property Methods

        /// <summary>
        /// Retrieves the analog output source.
        /// </summary>
        /// <value>The type of the analog output source.</value>
        [Scriptable]
        AnalogOutputSource AnalogOutputSource { get; set; }

        /// <summary>
        /// Sets or retrieves the scale factor of the instrument's software multiplier.  This is 
        /// commonly in the form of A/G, A/T, or A/kG where A represents some unit of current 
        /// such as Amps or milliAmps
        /// 
        /// IE, specifying ExampleProperty.AnalogOutputScaleFactor = 5 with ExampleProperty.FieldUnits = F71TeslameterSettings.Tesla
        /// on a device in current output mode will result in a reading of 5 Amps from a field reading of 1 tesla
        /// </summary>
        /// <value>The scale factor of the instrument's software multiplier.</value>
        [Scriptable]
        double AnalogOutputScaleFactor { get; set; }

        /// <summary>
        /// Sets or retrieves the baseline of the instrument's software multiplier.  
        /// This is commonly in the form of "multiplier * Y + baseline" where Y is the field
        /// 
        /// IE, specifying ExampleProperty.AnalogOutputBaseline = 1 with ExampleProperty.FieldUnits = F71TeslameterSettings.Tesla
        /// and ExampleProperty.AnalogOutputScaleFactor = 2 on a device in current output mode will result in a reading of
        /// -1 Amps from a current field reading of 0 Tesla.
        /// Increasing the field to 1 Tesla would increase the current output measured to 1 Ampere still with the ScaleFactor = 2;
        /// </summary>
        /// <value>The baseline of the instrument's software multiplier.</value>
        [Scriptable]
        Field AnalogOutputBaseline { get; set; }


        /// <summary>
        /// Retrieves the maximum field that the instrument has measured since last reset
        /// </summary>
        /// <value>The maximum field.</value>
        [Scriptable]
        Field MaximumField { get; }

        /// <summary>
        /// Retrieves the minimum field that the instrument has measured since last reset
        /// </summary>
        /// <value>The minimum field.</value>
        [Scriptable]
        Field MinimumField { get; }

        /// <summary>
        /// Retrieves the field relative to the relative baseline.
        /// </summary>
        /// <value>The relative field.</value>
        [Scriptable]
        Field RelativeField { get; }

        /// <summary>
        /// Sets or retrieves the measurement mode (i.e. DC or RMS).
        /// </summary>
        /// <value>The measurement mode.</value>
        [Scriptable]
        MeasurementMode MeasurementMode { get; set; }

        /// <summary>
        /// Sets or retrieves the field units used for sampling.
        /// </summary>
        /// <value>The field units.</value>
        [Scriptable]
        FieldUnits FieldUnits { get; set; }

        /// <summary>
        /// Sets or retrieves whether or not auto-ranging is currently active.
        /// </summary>
        /// <value>If and only if true, the auto-range is enabled.</value>
        [Scriptable]
        bool AutoRangeEnabled { get; set; }

        /// <summary>
        /// Gets the current manual range.  Note that if manual-range is not enabled, then the
        /// setter for this method will only raise an exception if the specified range is not
        /// valid.
        /// </summary>
        /// <value>The manual range.</value>
        /// <remarks>
        /// ManualRange is a Field, so its value is expressed with units attached.
        /// </remarks>
        Field ManualRange { get; set; }

        /// <summary>
        /// Sets or retrieves the baseline against which the field is relative.
        /// </summary>
        /// <value>The relative baseline.</value>
        [Scriptable]
        Field RelativeBaseline { get; set; }

        /// <summary>
        /// Sets or retrieves the number of samples to take per averaging operation.
        /// </summary>
        /// <value>The measurement averaging count.</value>
        [Scriptable]
        int MeasurementAveragingCount { get; set; }

        /// <summary>
        /// Sets or retrieves the temperature compensation source.
        /// </summary>
        /// <value>The temperature compensation source.</value>
        [Scriptable]
        TemperatureCompensationSource TemperatureCompensationSource { get; set; }

        /// <summary>
        /// Sets or retrieves the manual compensation temperature.  If
        /// <see cref="CryogenicOperationEnabled"/> is false, then the result is in Celsius,
        /// otherwise it is in Kelvin.
        /// </summary>
        /// <value>The manual compensation temperature.</value>
        Temperature ManualCompensationTemperature { get; set; }

        /// <summary>
        /// Sets or retrieves the manual compensation temperature value in degrees Celsius.
        /// </summary>
        /// <value>
        /// The manual compensation temperature value in degrees Celsius.
        /// </value>
        /// <remarks>
        /// This is a plain double in Celsius alongside ManualCompensationTemperature, which is
        /// typed as a Temperature.
        /// </remarks>
        [Scriptable]
        double ManualCompensationTemperatureInCelsius { get; set; }

        /// <value>
        /// Sets or retrieves if cryogenic operation is enabled.  This allows the user to sample in Kelvin as well as Celsius.
        /// </value>
        [Scriptable]
        bool CryogenicOperationEnabled { get; set; }

        /// <value>
        /// Sets or retrieves if 50/60 Hz frequency compensation is enabled.
        /// </value>
        [Scriptable]
        bool FrequencyCompensationEnabled { get; set; }

        /// <summary>
        /// Sets or retrieves if high-frequency mode filtering is enabled.
        /// </summary>
        /// <value>
        /// Used to configure and retrieve the high-frequency filter and filter settings.  These
        /// settings may also be used for AC but are not enabled by default.
        /// </value>
        [Scriptable]
        bool HighFrequencyModeFilterEnabled { get; set; }

        /// <summary>
        /// Sets or retrieves the type of high-frequency mode filtering to use.
        /// </summary>
        /// <value>
        /// Used to configure and retrieve the high-frequency filter and filter settings.  These
        /// settings may also be used for AC but are not enabled by default.
        /// </value>
        [Scriptable]
        FilterType HighFrequencyModeFilterType { get; set; }

        /// <summary>
        /// Sets or retrieves the high-frequency low-pass filter cutoff frequency.
        /// </summary>
        /// <value>
        /// Used to configure and retrieve the high-frequency filter and filter settings.  These
        /// settings may also be used for AC but are not enabled by default.
        /// </value>
        [Scriptable]
        double LowPassFilterCutoffFrequency { get; set; }

        /// <summary>
        /// Sets or retrieves the high-frequency high-pass filter cutoff frequency
        /// </summary>
        /// <value>
        /// Used to configure and retrieve the high-frequency filter and filter settings.  These
        /// settings may also be used for AC but are not enabled by default.
        /// </value>
        [Scriptable]
        double HighPassFilterCutoffFrequency { get; set; }

        /// <summary>
        /// Sets or retrieves the high-frequency band-pass filter center frequency.
        /// </summary>
        /// <value>
        /// Used to configure and retrieve the high-frequency filter and filter settings.  These settings may also be used for
        /// AC but are not enabled by default.
        /// </value>
        [Scriptable]
        double BandPassFilterCenterFrequency { get; set; }

        /// <value>
        /// Retrieves the (optimized) frequency correction factor value in mode with optimized compensation value for the
        /// chosen frequency. Value is 0 if the compensation is off.
        /// </value>
        [Scriptable]
        double Frequency { get; }

        /// <summary>
        /// Retrieves the temperature from the instrument's probe's temperature sensor.
        /// </summary>
        /// <value>The temperature from the instrument's probe's temperature sensor.</value>
        [Scriptable]
        Temperature Temperature { get; }

        /// <summary>
        /// Retrieves the temperature from the instrument's probe's temperature sensor in degrees Celsius.
        /// 
        /// Temperature property will retrieve attributes such as temperature units and
        /// cyogenic settings that will cause an additional lookup to the instrument.
        /// 
        /// In scenarios where you only need a numeric value, TemperatureInCelsius will
        /// provide a small performance boost.
        /// 
        /// For example, polling the instrument for cell temperature will happen numerous
        /// times during a print and this method will be significantly faster than
        /// the Temperature property for this reason.
        /// </summary>
        /// <value>The temperature from the instrument's probe's temperature sensor in degrees Celsius.</value>
        /// <remarks>
        /// This is a plain double in Celsius alongside the Temperature-typed reading above.
        /// </remarks>
        [Scriptable]
        double TemperatureInCelsius { get; }

        /// <summary>
        /// Sets or retrieves the function of the digital input #1.
        /// </summary>
        /// <value>The digital input function.</value>
        [Scriptable]
        DigitalInputFunction DigitalInput1Function { get; set; }

        /// <summary>
        /// Sets or retrieves the function of the digital input #2.
        /// </summary>
        /// <value>The digital input #2 function.</value>
        [Scriptable]
        DigitalInputFunction DigitalInput2Function { get; set; }

        /// <summary>
        /// Sets or retrieves the function of the digital output #1.
        /// </summary>
        /// <value>The digital output function.</value>
        [Scriptable]
        DigitalOutputFunction DigitalOutput1Function { get; set; }

        /// <summary>
        /// Sets or retreives the function of the digital output #2.
        /// </summary>
        /// <value>The digital output #2 function.</value>
        [Scriptable]
        DigitalOutputFunction DigitalOutput2Function { get; set; }

        /// <summary>
        /// Sets the state of the digital output in manual mode.  Note that this will be ignored
        /// unless the digital output function is currently set to manual.
        /// </summary>
        /// <value>The digital output manual setting.</value>
        /// <remarks>
        /// This is a single integer, unlike the per-output function settings above it.
        /// </remarks>
        [Scriptable]
        int DigitalOutputManualSetting { get; set; }

        /// <value>The probe information.</value>
        [Scriptable]
        ProbeInformation Probe { get; }

        /// <summary>
        /// Sets or gets whether or not the instrument is in field control mode.  This basically
        /// allows you to enable / disable field control.
        /// </summary>
        /// <value><c>true</c> if [field control enabled]; otherwise, <c>false</c>.</value>
        [Scriptable]
        bool FieldControlEnabled { get; set; }

        /// <summary>
        /// Sets or retrieves the field control mode.  When the field mode is set to 
        /// <see cref="MCSPlatformCommon.Drivers.FieldMode.Disabled"/>, no
        /// field control is active.
        /// </summary>
        /// <value>The field mode.</value>
        [Scriptable]
        FieldMode FieldMode { get; set; }

        /// <summary>
        /// Retrieves which of the closed-loop and open-loop modes is currently selected in the
        /// instrument.
        /// </summary>
        /// <value>Which control mode is selected.</value>
        /// <remarks>
        /// SelectedControlMode is get-only, while FieldControlEnabled can be set.
        /// </remarks>
        FieldMode SelectedControlMode { get; }

        /// <summary>
        /// Sets or retrieves the hall voltage feedback control gain.
        /// </summary>
        /// <value>The gain.</value>
        [Scriptable]
        double Gain { get; set; }

        /// <summary>
        /// Sets or retrieves the hall voltage feedback control integral speed.
        /// </summary>
        /// <value>The integral.</value>
        [Scriptable]
        double Integral { get; set; }
        
        /// <summary>
        /// Retrieves the field setpoint in the present field units.
        /// </summary>
        /// <value>The field set point.</value>
        [Scriptable]
        Field FieldSetPoint { get; set; }

        /// <summary>
        /// Gets or sets the open-loop voltage setpoint in volts.
        /// </summary>
        /// <value>The open-loop voltage setpoint in volts.</value>
        [Scriptable]
        double OpenLoopVoltageSetPointInVolts { get; set; }

        /// <summary>
        /// Sets or retrieves the maximum voltage that is allowed from the DAC.
        /// </summary>
        /// <value>The voltage limit.</value>
        [Scriptable]
        double VoltageLimit { get; set; }

        /// <summary>
        /// Sets or retrieves the slew rate limit of the field control output.
        /// </summary>
        /// <value>The slew rate limit.</value>
        [Scriptable]
        double SlewRateLimit { get; set; }

        /// <summary>
        /// The ramp rate is expressed in the instrument's current field units per second.
        /// </summary>
        [Scriptable]
        double CurrentRampRate { get; set; }

        /// <summary>
        /// Retrieves if the instrument has a live probe connected.
        /// </summary>
        /// <value><c>true</c> if the probe is working; otherwise, <c>false</c>.</value>
        [Scriptable]
        bool HasProbe { get; }

        /// <summary>
        /// Sets or retrieves whether or not qualifier monitoring is active.
        /// </summary>
        /// <value><c>true</c> if qualifier is enabled; otherwise, <c>false</c>.</value>
        [Scriptable]
        bool QualifierEnabled { get; set; }

        /// <summary>
        /// Sets or retrieves the qualifier thresholds, which depend upon the qualifier mode.
        /// </summary>
        /// <value>The qualifier threshold.</value>
        [Scriptable]
        QualifierThreshold QualifierThreshold { get; set; }

        /// <summary>
        /// Sets or retrieves whether or not the qualifier latch is active.
        /// </summary>
        /// <value><c>true</c> if qualifier latch is enabled; otherwise, <c>false</c>.</value>
        [Scriptable]
        bool QualifierLatchEnabled { get; set; }

        /// <summary>
        /// Returns true -- this driver does support variable field.
        /// </summary>
        /// <value><c>true</c> if [field is variable]; otherwise, <c>false</c>.</value>
        [Scriptable]
        bool FieldIsVariable { get; }

        /// <summary>
        /// Gets a value indicating whether the instrument is currently ramping the field.
        /// </summary>
        /// <value><c>true</c> if [field is ramping]; otherwise, <c>false</c>.</value>
        [Scriptable]
        bool IsFieldRamping { get; }

        /// <summary>
        /// Gets the field control state.
        /// </summary>
        /// <value>The state of the field control.</value>
        [Scriptable]
        FieldControlState FieldControlState { get; }

        /// <summary>
        /// Returns if the instrument has the field control option installed.
        /// </summary>
        /// <value><c>true</c> if [has field control]; otherwise, <c>false</c>.</value>
        [Scriptable]
        bool HasFieldControl { get; }

        /// <summary>
        /// Gets a value indicating whether an error has occurred with field
        /// control.
        /// </summary>
        bool HasFieldControlError { get; }

        /// <summary>
        /// Gets the description of the most serious error that has occurred
        /// with field control.
        /// </summary>
        string FieldControlErrorMessage { get; }

        /// <summary>
        /// Gets a value that represents the qualifier condition. That is if the qualified reading is met.
        /// </summary>
        [Scriptable]
        bool QualifierConditionMet { get; }

        /// <summary>
        /// Gets the current value of the questionable condition register.
        /// </summary>
        /// <remarks>
        /// QuestionableCondition and QuestionableConditionEvent also share one type, like the
        /// operation status registers.
        /// </remarks>
        F71TeslameterDriver.QuestionableConditionRegister QuestionableCondition { get; }

        /// <summary>
        /// Gets the read-and-clear value of the questionable condition register.
        /// </summary>
        F71TeslameterDriver.QuestionableConditionRegister QuestionableConditionEvent { get; }

        /// <summary>
        /// Gets the operation status of the instrument.
        /// </summary>
        /// <remarks>
        /// The condition register and its event register share one type. Check which property you
        /// read, because the types cannot tell them apart.
        /// </remarks>
        F71TeslameterDriver.OperationStatusRegister OperationStatus { get; }

        /// <summary>
        /// Gets a value that indicates if the device is simulated.
        /// </summary>
        bool IsSimulated { get; }

        /// <summary>
        /// Gets the devices owned by the instrument.
        /// </summary>
        DeviceMetadataCollection OwnedDevices { get; }

        /// <summary>
        /// Gets the identifier of the instrument.
        /// </summary>
        string InstrumentId { get; }

        #endregion

        #region Instrument Method Methods

        /// <summary>
        /// Resets qualifier latch.
        /// </summary>
        void ResetQualifierLatch();

        /// <summary>
        /// Clears the relative baseline, setting it to zero.
        /// </summary>
        void TareRelativeBaseline();

#region Probes

        /// <summary>
        /// Gets the most recent measurement for the specified probe axis.  For example, you can
        /// specify ProbeAxis.X to get just the X axis measurement.  You can also specify
        /// ProbeAxis.Magnitude to get the magnitude of the fields.
        /// </summary>
        /// <param name="axis">The probe axis whose field should be retrieved.</param>
        /// <returns>
        /// The field in the measurement field units.
        /// </returns>
        /// <exception cref="InvalidOperation">
        /// Thrown if the instrument is in high-frequency measurement mode.  To query the field in
        /// high-frequency measurement mode, use the <see cref="Field"/> property.
        /// </exception>
        [Scriptable]
        Field GetField(ProbeAxis axis);

        /// <summary>
        /// Gets the most recent measurements for all axes of the probe.  Use the Quick Field
        /// Acquisition functionality to update these values.
        /// </summary>
        /// <returns>
        /// The field, in the measurement field units, for all axes of the probe.
        /// </returns>
        /// <exception cref="InvalidOperation">
        /// Thrown if the instrument is in high-frequency measurement mode.  To query the field in
        /// high-frequency measurement mode, use the <see cref="Field"/> property.
        /// </exception>
        [Scriptable]
        AllAxesFields GetFields();

        /// <summary>
        /// Gets the peak reading from the specified probe axis. If it exists, the peak reading has
        /// not been read yet. A maximum of 16384 readings per axis are captured at a sample rate of
        /// 540 kHz. Only one peak reading is reported per axis.Reset the peak array using the Quick
        /// Field Acquisition.
        /// 
        /// This only works in AC mode.
        /// </summary>
        /// <returns>
        /// The field in the measurement units.
        /// </returns>
        [Scriptable]
        Field GetPeak(ProbeAxis axis);

        /// <summary>
        /// Gets the field in the specified measurement field units for all probe axes. This property
        /// only works in the AC mode. Each probe axis has its own buffer where up to 16384 readings
        /// are accumulated at a rate of 540 kHz. Call Reset the peak array to reset the arrays and
        /// start recording new data.
        /// </summary>
        /// <returns>
        /// The field, in the measurement field units, for all probe axes.
        /// </returns>
        [Scriptable]
        AllAxesFields GetPeaks();

        /// <summary>
        /// Gets Gets the max reading from the specified probe axis. If it exists, the peak reading
        /// has not been read yet. A maximum of 16384 readings per axis are captured at a sample
        /// rate of 540 kHz. Only one peak reading is reported per axis. Reset the peak array using
        /// the Quick Field Acquisition.
        /// </summary>
        /// <param name="axis">The probe axis whose field should be retrieved.</param>
        /// <returns>
        /// The field in the measurement field units, or NaN if the peak array is empty or has not
        /// been read.
        /// </returns>
        [Scriptable]
        Field GetMaxPeak(ProbeAxis axis);

        /// <summary>
        /// Gets the Min peak reading from the specified probe axis. If it exists, the peak reading
        /// has not been read yet. A maximum of 16384 readings per axis are captured at a sample
        /// rate of 540 kHz. Only one peak reading is reported per axis. Reset the peak array using
        /// the Quick Field Acquisition.
        /// </summary>
        /// <param name="axis">The probe axis whose field should be retrieved.</param>
        /// <returns>
        /// The field in the measurement field units, or NaN if the peak array is empty or has not
        /// been read.
        /// </returns>
        [Scriptable]
        Field GetMinPeak(ProbeAxis axis);

        /// <summary>
        /// Gets the max field in the specified measurement field units for all probe axes. 
        /// This property only works in the AC mode. Each probe axis has its own buffer where up 
        /// to 16384 readings are accumulated at a rate of 540 kHz. Call Reset the peak array to 
        /// reset the arrays and start recording new data.
        /// </summary>
        /// <returns>
        /// The field, in the measurement field units, for all probe axes.
        /// </returns>
        [Scriptable]
        AllAxesFields GetMaxPeaks();

        /// <summary>
        /// Gets the Min field in the specified measurement field units for all probe axes. 
        /// This property only works in the AC mode. Each probe axis has its own buffer where up 
        /// to 16384 readings are accumulated at a rate of 540 kHz. Call Reset the peak array to 
        /// reset the arrays and start recording new data.
        /// </summary>
        /// <returns>
        /// The field, in the measurement field units, for all probe axes.
        /// </returns>
        [Scriptable]
        AllAxesFields GetMinPeaks();

        /// <summary>
        /// Gets the crest factor of the specified probe axis. If it exists, the peak reading has
        /// not been read yet. A maximum of 16384 readings per axis are captured at a sample rate of
        /// 540 kHz. Only one peak reading is reported per axis. Reset the peak array using the
        /// Quick Field Acquisition.
        /// </summary>
        /// <returns>
        /// The crest factor for a probe axis, or NaN if the peak array is empty or has not been
        /// read.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="axis"/> is ProbeAxis.All or ProbeAxis.Magnitude.  To query all
        /// axes use the <see cref="GetCrestFactors"/> property.
        /// </exception>
        [Scriptable]
        double GetCrestFactor(ProbeAxis axis);

        /// <summary>
        /// Gets the crest factor for all axes of the probe.  If it exists, the peak reading has not been read yet.
        /// </summary>
        /// <returns>
        /// The crest factor for all axes of the probe, or NaN if the peak array is empty or has not been read.
        /// </returns>
        [Scriptable]
        AllAxesCrestFactors GetCrestFactors();

        /// <summary>
        /// Resets the maximum and minimum on the instrument.  And resets the
        /// maximum and minimum values for all probe axes and the magnitude.
        /// </summary>
        [Scriptable]
        void ResetMaximumAndMinimum();

        /// <value>
        /// Gets the total number of axes provided by the installed probe.
        /// Gets 0 if the instrumnt does not have a probe installed.
        /// </value>
        int ProbeAxes { get; }

#endregion

        /// <summary>
        /// Ramps the field of the instrument to the setpoint at the specified
        /// ramp rate.  This does not block until the field is settled.  If you
        /// need a blocking method, see <see cref="IFieldController.GoToField(PrisaDex.MLInfrastructure.Field)"/>.
        /// 
        /// If you set <seealso cref="FieldControlEnabled"/> to true while the
        /// field is ramping, the field controller will reevaluate its settle
        /// criteria and might not report IsFieldRamping is false until the
        /// new criteria is met.
        /// </summary>
        /// <param name="setPoint">The target field.</param>
        [Scriptable]
        void StartGoToField(Field setPoint);

        /// <summary>
        /// Ramps the field of the instrument to the setpoint at the specified
        /// ramp rate.  This does not block until the field is settled.  If you
        /// need a blocking method, see <see cref="IFieldController.GoToField(PrisaDex.MLInfrastructure.Field, double)"/>.
        /// 
        /// If you set <seealso cref="FieldControlEnabled"/> to true while the
        /// field is ramping, the field controller will reevaluate its settle
        /// criteria and might not report IsFieldRamping is false until the
        /// new criteria is met.
        /// </summary>
        /// <param name="setPoint">The target field.</param>
        /// <param name="rampRate">The ramp rate in Gauss per second</param>
        [Scriptable]
        void StartGoToField(Field setPoint, double rampRate);

        /// <summary>
        /// Ramps the field of the instrument to the setpoint at the specified
        /// ramp rate.  This method blocks until the field is settled.  If you
        /// need a non-blocking method, see
        /// <see cref="IFieldController.StartGoToField(PrisaDex.MLInfrastructure.Field)"/>.
        /// 
        /// If <seealso cref="FieldControlEnabled"/> is set to true while this
        /// method is running, this method will return immediately.
        /// </summary>
        /// <param name="setPoint">The target field.</param>
        [Scriptable]
        void GoToField(Field setPoint);

        /// <summary>
        /// Ramps the field of the instrument to the setpoint at the specified
        /// ramp rate.  This method blocks until the field is settled.  If you
        /// need a non-blocking method, see
        /// <see cref="IFieldController.StartGoToField(PrisaDex.MLInfrastructure.Field, double)"/>.
        /// 
        /// If <seealso cref="FieldControlEnabled"/> is set to true while this
        /// method is running, this method will return immediately.
        /// </summary>
        /// <param name="setPoint"></param>
        /// <param name="rampRate">The ramp rate to ramp to the setpoint at, in Gauss per second.</param>
        [Scriptable]
        void GoToField(Field setPoint, double rampRate);

        /// <summary>
        /// Ramps the field of the instrument to the setpoint at the specified
        /// ramp rate.  This does not block until the field is settled.  If you
        /// need a blocking method, see <see cref="IOpenLoopFieldController.GoToOpenLoopVoltage(double)"/>
        /// 
        /// If you set <seealso cref="IFieldController.FieldControlEnabled"/>
        /// to true while the field is ramping, the field controller will
        /// reevaluate its settle criteria and might not report IsFieldRamping
        /// is false until the new criteria is met.
        /// </summary>
        /// <param name="voltageSetPointInVolts">The target field.</param>
        /// <remarks>
        /// The set point is a raw voltage in volts, not a Field, so FieldUnits does not apply to
        /// it.
        /// </remarks>
        [Scriptable]
        void StartGoToOpenLoopVoltage(double voltageSetPointInVolts);

        /// <summary>
        /// Ramps the field of the instrument to the setpoint at the specified
        /// ramp rate.  This method blocks until the field is settled.  If you
        /// need a non-blocking method, see
        /// <see cref="IOpenLoopFieldController.StartGoToOpenLoopVoltage(double)"/>.
        /// 
        /// If <seealso cref="FieldControlEnabled"/> is set to true while this
        /// method is running, this method will return immediately.
        /// </summary>
        /// <param name="voltageSetPointInVolts">The target field.</param>
        [Scriptable]
        void GoToOpenLoopVoltage(double voltageSetPointInVolts);

        /// <summary>
        /// 
        /// Resets the measurement-type instrument settings to their factory defaults.
        /// 
        /// This does not reset the field-control settings of the instrument.  The affected settings
        /// are those that are used to perform field measurements only.
        /// </summary>
        [Scriptable]
        void ResetMeasurementSettings();

        /// <summary>
        /// Sends a query to the instrument and converts the response to the requested type.
        /// </summary>
        /// <remarks>
        /// The format string and its arguments build the query, and the reply is converted to T.
        /// </remarks>
        T Query<T>(string fmt, params object[] args);

        #endregion
    }
}
