using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

namespace PrisaDex
{
    /// <summary>
    /// Driver for the PrisaDex 625 magnet power supply.
    /// </summary>
    [Scriptable]
    public sealed class Ls625Driver : FieldPlatformDriverBase, IScMagnetPowerSupply, ICryostatMagnetPowerSupplyDriver, ILs625Driver  
    {
        #region Constants

        // Conversion factors.
        public const double TeslaToKGaussConversionFactor = 10.0;

        // Ramp progress polling interval
        private const int RampPollInterval = 500;

        #endregion

        #region Private Fields

        // Dependencies.
        private readonly IDataFeedEngine dataFeedEngine;
        /// <summary>
        /// Called only by GetDefaultSettings, so each call returns whatever object the factory
        /// supplies.
        /// </summary>
        private readonly Func<Ls625Settings> settingsFactory;
        private readonly IScMagnetPowerSupplyFactory supplyFactory;
        private readonly ITimer rampStatusQueryTimer;  // Used to track the progress the current ramping operation.
        private readonly ILoggerFacade platformLogger;

        private readonly Ls625CommonDataChannels dataChannels;

        // Miscellaneous.
        private readonly int[] bitFlags = { 0x00,  // "reserved" placeholder so array index will match bit number.
            0x01, 0x02, 0x04, 0x08,
            0x10, 0x20, 0x40, 0x80 };

        // Fields.
        private readonly IUserPreferences userPreferences;

        /// <summary>
        /// Null means not read yet; CachedFieldConstant fills it from the instrument on first use,
        /// and both the getter and the setter of FieldConstantInTeslaPerAmp overwrite it.
        /// </summary>
        private double? cachedFieldConstant = null;   // Magnet field constant in tesla/amp.
        /// <summary>
        /// Null before the first connect and after Disconnect; members that guard with
        /// ThrowIfNotConnected check the connection state, not this field.
        /// </summary>
        private IScMagnetPowerSupply supply;    // Magnet power supply.
        /// <summary>
        /// Not null only while GoToField is blocking; InitiateRampWithPolling uses that to choose
        /// between the poll timer and the blocking loop.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Set by InitiateRampWithPolling and cleared only by CheckRampStatus, so it reflects this
        /// driver's last command, not a direct instrument query.
        /// </summary>
        private bool isFieldRamping;
        private IMonitorPaneTemplate monitorPaneTemplate;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Ls625Driver" /> class.
        /// </summary>
        /// <param name="communicator">Instrument Communicator.</param>
        /// <param name="dataFeedEngine">Data feed engine.</param>
        /// <param name="settingsFactory">Function to deliver a settings object for this device.</param>
        /// <param name="supplyFactory">Factory to create a LS625.</param>
        /// <param name="dispatcherTimer">Timer to monitor ramping progress</param>
        public Ls625Driver(ICommunicator communicator, IDataFeedEngine dataFeedEngine, Func<Ls625Settings> settingsFactory,
            IScMagnetPowerSupplyFactory supplyFactory, ITimer dispatcherTimer, ILoggerFacade platformLogger, IUserPreferences userPreferences)
            : base(communicator, "LS625 Field Controller")
        {
            this.dataFeedEngine = dataFeedEngine;
            this.settingsFactory = settingsFactory;
            this.supplyFactory = supplyFactory;
            this.platformLogger = platformLogger;
            this.userPreferences = userPreferences;
            dataChannels = new Ls625CommonDataChannels(platformLogger);

            DriverName = "Ls625";
            Description = "PrisaDex 625 superconducting magnet power supply";
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();

            rampStatusQueryTimer = dispatcherTimer;
            // The same 500 ms is the sleep used in the GoToField loops; SetRampPollTimerInterval
            // changes only the timer, not those loops.
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(RampPollInterval);
            rampStatusQueryTimer.Tick += RampStatusQueryTimer_Tick;
        }

        #region Public Properties

        public override string DriverName { get; }

        public override bool Connected
        {
            get => base.Connected;
            set
            {
                if (Connected == value)
                    return;

                if (value)
                {
                    var settings = (Ls625Settings)Settings;
                    // The supply has to exist before base.Connected becomes true, because the data
                    // channels start reading it as soon as they are connected.
                    supply = supplyFactory.Create(Communicator, settings.CurrentInterfaceSettings);
                    base.Connected = true;
                    Log("Connected", Category.Info);
                    OnConnectedComplete();
                    // Called last so the first monitor tick sees a supply and a finished
                    // connection.
                    dataChannels.SetConnected(true);
                }
                else
                {
                    if (monitorPaneTemplate != null)
                    {
                        monitorPaneTemplate.Value = "--";
                        monitorPaneTemplate.Status = "Not Connected";
                    }

                    // Waits for any monitor tick still running before base.Connected goes false,
                    // so that tick does not fail ThrowIfNotConnected partway through.
                    dataChannels.SetConnected(false);
                    PersistentSwitchDataChannel?.SetInactive();
                    base.Connected = false;
                }
            }
        }

        public string Errors
        {
            get
            {
                var errors = string.Empty;

                // Each check queries the instrument error buffer, and FieldControlErrorMessage
                // queries it twice more, so one read of Errors makes up to three queries.
                if (HasFieldControlError)
                    errors += "LS625 error: " + FieldControlErrorMessage;

                return errors;
            }
        }

        #endregion

        #region Instrument's Functions

        public DataChannel PersistentSwitchDataChannel { get; private set; }

        [Scriptable]
        public override FieldControlState FieldControlState => GetState();

        /// <summary>
        /// Maximum field for rated current and voltage.
        /// </summary>
        [Scriptable]
        public double MaxField
        {
            get
            {
                ThrowIfNotConnected();
                // The first read after connecting also queries the field constant and keeps it for
                // later field and current conversions.
                return supply.MaxFieldControlCurrentInAmps * CachedFieldConstant;
            }
        }
        /// <summary>
        /// Magnet field setpoint.
        /// </summary>
        [Scriptable]
        public override Field FieldSetPoint
        {
            get
            {
                ThrowIfNotConnected();
                return supply.FieldSetPoint;
            }
            set
            {
                ThrowIfNotConnected();

                supply.FieldSetPoint = value;
                RaisePropertyChanged(nameof(FieldSetPoint));
                Log(string.Format("Field setpoint set to {0}", value), Category.Info);

                // Writing a setpoint always starts a ramp and turns the output on; there is no way
                // to set it without ramping.
                InitiateRampWithPolling();
            }
        }

        /// <summary>
        /// Present magentic field.
        /// </summary>
        [Scriptable]
        public override Field Field
        {
            get
            {
                ThrowIfNotConnected();
                return supply.Field;
            }
        }
        
        [Scriptable]
        public override Field MaximumFieldSetpoint => Field.Tesla(MaxField);
        [Scriptable]
        public override bool FieldIsVariable => true;

        /// <summary>
        /// Magnetic field constant in tesla per amp.
        /// </summary>
        public double FieldConstantInTeslaPerAmp
        {
            get
            {
                ThrowIfNotConnected();
                // Every read refreshes the cache, so conversions use the last value read from or
                // written to the instrument.
                cachedFieldConstant = supply.FieldConstantInTeslaPerAmp;
                return (double)cachedFieldConstant;
            }
            set
            {
                // Setters that use ThrowIfNotConnecting can run from Initialize while the
                // connection is still being set up, unlike those that use ThrowIfNotConnected.
                ThrowIfNotConnecting();
                // The cache is updated before the write, so a failed write still leaves the new
                // value cached.
                cachedFieldConstant = value;
                supply.FieldConstantInTeslaPerAmp = value;
            }
        }

        /// <summary>
        /// Main output current.
        /// </summary>
        [Scriptable]
        public double Current
        {
            get
            {
                ThrowIfNotConnected();
                return supply.Current;
            }
            set
            {
                ThrowIfNotConnected();

                supply.Current = value;
                Log(string.Format("Current set to {0}", value), Category.Info);

                // Like FieldSetPoint, setting a current starts ramp polling and enables the
                // output.
                InitiateRampWithPolling();
            }
        }

        [Scriptable]
        public override double MaxFieldControlCurrentInAmps
        {
            get
            {
                ThrowIfNotConnected();
                return supply.MaxFieldControlCurrentInAmps;
            }
        }

        [Scriptable]
        public override double FieldControlCurrentInAmps => Current;

        [Scriptable]
        public override bool FieldControlCurrentInAmpsSupported => true;

        /// <summary>
        /// Current ramp rate in A/s.
        /// </summary>
        [Scriptable]
        public override double CurrentRampRate
        {
            get
            {
                ThrowIfNotConnected();
                return supply.CurrentRampRate;
            }
            set
            {
                ThrowIfNotConnecting();
                supply.CurrentRampRate = value;
                Log($"Changing ramp rate to {value}", Category.Info);
            }
        }
        
        /// <summary>
        /// Last current setting.
        /// </summary>
        [Scriptable]
        public double LastCurrentSetting
        {
            get
            {
                ThrowIfNotConnected();
                return supply.LastCurrentSetting;
            }
        }

        /// <summary>
        /// True if persistent switch is enabled.
        /// </summary>
        [Scriptable]
        public bool PersistentSwitchEnabled
        {
            get
            {
                ThrowIfNotConnected();
                return supply.PersistentSwitchEnabled;
            }
        }

        /// <summary>
        /// Enable or disable multisegment ramping mode.
        /// </summary>
        [Scriptable]
        public bool EnableRampSegments
        {
            set
            {
                ThrowIfNotConnecting();
                supply.EnableRampSegments = value;
            }
        }

        
        /// <summary>
        /// Gets/Sets the state of the persistent switch.
        /// </summary>
        [Scriptable]
        public PersistentSwitchState PersistentSwitchState
        {
            get
            {
                ThrowIfNotConnected();
                return supply.PersistentSwitchState;
            }
            set
            {
                ThrowIfNotConnected();
                supply.PersistentSwitchState = value;
                Log($"Persistent switch state now {value}", Category.Info);
            }
        }

        /// <summary>
        /// Main output compliance voltage.
        /// </summary>
        [Scriptable]
        public double ComplianceVoltage
        {
            get
            {
                ThrowIfNotConnected();
                return supply.ComplianceVoltage;
            }
            set
            {
                ThrowIfNotConnecting();
                supply.ComplianceVoltage = value;
            }
        }

        [Scriptable]
        public override bool HasFieldControlError
        {
            get
            {
                var errorCodes = QueryErrorCodes(); // Error buffer has 3 16-bit ints.  First is hardware error reg, second is operational, third p/sw error.
                // Reports a fault if any of the three registers is non-zero.
                return (errorCodes[0] != 0 || errorCodes[1] != 0 || errorCodes[2] != 0);
            }
        }

        [Scriptable]
        public override string FieldControlErrorMessage
        {
            get
            {
                if (!HasFieldControlError)
                    return string.Empty;

                // Queried again instead of reusing the result from HasFieldControlError, so the
                // registers can change between the two reads.
                var errorCodes = QueryErrorCodes(); // Error buffer has 3 16-bit ints.  First is hardware error reg, second is operational, third p/sw error.
                var hardwareError = (Ls625Real.HardwareError)errorCodes[0];
                if (hardwareError != Ls625Real.HardwareError.NoError)
                    return GetHardwareErrorDescription(hardwareError);
                var operationalError = (Ls625Real.OperationalError)errorCodes[1];
                if (operationalError != Ls625Real.OperationalError.NoError)
                    return GetOperationalErrorDescription(operationalError);
                var switchHeaterError = (Ls625Real.PersistentSwitchHeaterErrors)errorCodes[2];
                // Reached only when the first two registers are zero; because of the check above,
                // this register is non-zero when it is read.
                return GetPersistentSwitchHeaterErrorDescription(switchHeaterError);
            }
        }

        [Scriptable]
        public override bool IsFieldRamping => isFieldRamping;

        #endregion

        #region Private Properties

        /// <summary>
        /// Reads the constant from the instrument only the first time; this needs a connection,
        /// since FieldConstantInTeslaPerAmp throws when not connected.
        /// </summary>
        private double CachedFieldConstant
        {
            get
            {
                if (cachedFieldConstant == null)
                    cachedFieldConstant = FieldConstantInTeslaPerAmp;

                return (double)cachedFieldConstant;
            }
        }

        private Ls625Settings Ls625Settings => (Ls625Settings)Settings;

        #endregion

        #region Public Methods

        public override InstrumentFinishOperation GetFinishOperation() =>
            new InstrumentFinishOperation(GetFinishOperationDescription(), this.DoFinishOperations) { InstrumentName = Name, IsEnabled = true };

        public override void Disconnect()
        {
            // Cleared before base.Disconnect so nothing reaches the instrument through this driver
            // afterwards.
            supply = null;
            base.Disconnect();
            Log("Disconnected", Category.Info);
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
            //// nothing to add
        }

        /// <summary>
        /// Set the on-board timer's interval for polling whether the current ramp is done.
        /// </summary>
        /// <param name="intervalInMilliseconds">Intervale to use as the timer's interval in milliseconds.</param>
        public void SetRampPollTimerInterval(int intervalInMilliseconds)
        {
            rampStatusQueryTimer.Interval = TimeSpan.FromMilliseconds(intervalInMilliseconds);
        }

        /// <summary>
        /// Sets up a ramp segment with a given ending magnetic current and maximum ramp rate.
        /// </summary>
        /// <param name="segment">Segment number between 1 and 5 inclusive.</param>
        /// <param name="current">Current in amperes at the end of the segment</param>
        /// <param name="currentRampRate">Current change rate for the segment in amperes per second</param>
        [Scriptable]
        public void SetRampSegment(int segment, double current, double currentRampRate)
        {
            ThrowIfNotConnecting();

            supply.SetRampSegment(segment, current, currentRampRate);
        }

        /// <summary>
        /// Sets the power supply's output current, voltage, and ramp rate limits.
        /// </summary>
        /// <param name="current">Current and voltage limits is the magnitude; user should account for sign when using limits.</param>
        /// <param name="voltage"></param>
        /// <param name="currentRampRate"></param>
        [Scriptable]
        public void SetOutputLimits(double current, double voltage, double currentRampRate)
        {
            ThrowIfNotConnecting();

            supply.SetOutputLimits(current, voltage, currentRampRate);
        }

        /// <summary>
        /// Retrives the present output current, voltage, and ramp rate limit settings.
        /// </summary>
        [Scriptable]
        public double[] GetOutputLimits()
        {
            ThrowIfNotConnected();
            return supply.GetOutputLimits();
        }

        /// <summary>
        /// Configures behavior of persistent switch heater.
        /// </summary>
        /// <param name="enabled"></param>
        /// <param name="current"></param>
        /// <param name="delay"></param>
        /// <param name="currentRampRate"></param>
        /// <param name="quenchDetectRate"></param>
        [Scriptable]
        public void ConfigurePersistentSwitch(bool enabled, double current, double delay, double currentRampRate, double quenchDetectRate)
        {
            ThrowIfNotConnected();

            supply.ConfigurePersistentSwitch(enabled, current, delay, currentRampRate, quenchDetectRate);
        }

        public void SetMaxCurrentRampRate(double currentRampRate)
        {
            ThrowIfNotConnected();
            // Reads the present current and voltage limits so only the ramp rate changes; this
            // assumes element 0 is the current limit and element 1 the voltage limit.
            var limits = GetOutputLimits();
            var curLimit = limits[0];
            var voltLimit = limits[1];

            SetOutputLimits(curLimit, voltLimit, currentRampRate);
        }

        public bool QueryCurrentRampDone()
        {
            return !IsFieldRamping;
        }

        /// <summary>
        /// Checks for settling of the persistent switch.
        /// </summary>
        /// <returns>True if persistent switch is stable or false if it's not.</returns>
        [Scriptable]
        public bool QueryPersistentSwitchStable()
        {
            ThrowIfNotConnected();
            return supply.QueryPersistentSwitchStable();
        }

        [Scriptable]
        public void ConfigureOutput(bool onOff)
        {
            ThrowIfNotConnected();
            supply.ConfigureOutput(onOff);
        }

        public void SetDisplayMode(int mode)
        {
            ThrowIfNotConnecting();
            supply.SetDisplayMode(mode);
        }

        public void SetQuenchDetection(bool enabled, double currentStepLimit)
        {
            ThrowIfNotConnecting();
            supply.SetQuenchDetection(enabled, currentStepLimit);
        }

        public void ClearError()
        {
            ThrowIfNotConnected();
            supply.ClearError();
        }

        public int[] QueryErrorCodes()
        {
            ThrowIfNotConnected();
            return supply.QueryErrorCodes();
        }

        [Scriptable]
        public override void StartGoToField(Field field)
        {

            // Refreshes isFieldRamping from the instrument before the new setpoint starts another
            // ramp.
            CheckRampStatus();

            FieldSetPoint = field;
        }

        [Scriptable]
        public override void StartGoToField(Field field, double fieldRampRate)
        {
            double? rampRateInTeslaPerSecond = (field.Units == FieldUnits.Tesla) ?
                fieldRampRate
                : new Field(fieldRampRate, field.Units).ConvertTo(FieldUnits.Tesla).Value;

            // Divides by the field constant in T/A: 0.1 T/s with 0.05 T/A gives 2 A/s.
            // This setter uses ThrowIfNotConnecting, so the ramp rate is written before the
            // setpoint setter checks the connection.
            CurrentRampRate = FieldToCurrent(rampRateInTeslaPerSecond.Value);

            StartGoToField(field);
        }

        [Scriptable]
        public override void GoToField(Field field)
        {
            try
            {
                // Creating the source before setting the setpoint makes InitiateRampWithPolling
                // skip the timer, so this loop is the only thing polling while it runs.
                cancellationTokenSource = new CancellationTokenSource();
                FieldSetPoint = field;
                while (IsFieldRamping)
                {
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    // CancelLongRunningProcesses interrupts this wait, and the
                    // OperationCanceledException that follows leaves the method through the
                    // finally block.
                    Task.Delay(RampPollInterval, cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
                    CheckRampStatus();
                }
            }
            finally
            {
                // Set back to null so later setpoint writes go back to timer polling and a later
                // cancel call does nothing; a ramp left running (cancelled) goes to the timer.
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
                if (isFieldRamping)
                    rampStatusQueryTimer.Start();
            }
        }

        [Scriptable]
        public override void GoToField(Field field, double fieldRampRate)
        {
            try
            {
                double? rampRateInTeslaPerSecond = field.Units == FieldUnits.Tesla ?
                    fieldRampRate
                    : new Field(fieldRampRate, field.Units).ConvertTo(FieldUnits.Tesla).Value;

                cancellationTokenSource = new CancellationTokenSource();
                // The rate is written before the setpoint, so the new ramp runs at it from the
                // start.
                CurrentRampRate = FieldToCurrent(rampRateInTeslaPerSecond.Value);
                FieldSetPoint = field;
                while (IsFieldRamping)
                {
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    Task.Delay(RampPollInterval, cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
                    CheckRampStatus();
                }
            }
            finally
            {
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
                if (isFieldRamping)
                    rampStatusQueryTimer.Start();
            }
        }

        #endregion

        #region ICryostatMagnetPowerSupplyDriver

        /// <summary>
        /// Initialize the instrument before (typically) a measurement or series of measurements.
        /// </summary>
        public override void Initialize()
        {
            var settings = (Ls625Settings)Settings;

            SetDisplayMode(settings.DisplayMode);
            // Limits are set before the ramp rate and segments, presumably so those fit within
            // them; Initialize writes settings only and does not start a ramp.
            SetOutputLimits(settings.OutputCurrentLimitInAmps, settings.OutputVoltageLimitInVolts, settings.OutputRampRateLimitInAmpsPerSecond);
            SetQuenchDetection(true, settings.CurrentStepLimit);
            CurrentRampRate = settings.RampRateInAmpsPerSecond;
            FieldConstantInTeslaPerAmp = settings.FieldConstantInTeslaPerAmp;
            ComplianceVoltage = settings.ComplianceVoltageInVolts;
            // Exactly five segments, numbered 1 to 5, so both settings arrays need at least five
            // entries.
            for (var i = 0; i < 5; i++)
            {
                SetRampSegment(i + 1, settings.RampSegmentCurrentsInAmps[i], settings.RampSegmentRatesInAmpsPerSecond[i]);
            }

            // Ramp segments are enabled only after all five have been written.
            EnableRampSegments = settings.EnableRampSegments;
        }

        public override void AddToMonitorPane(IMonitorPaneTemplate template)
        {
            monitorPaneTemplate = template;
            dataChannels.SetUpDataChannels(template, dataFeedEngine, this, Name);
            template.EmbeddedView = new Ls625DriverMonitorViewModel(this, dataChannels, template);
            PersistentSwitchDataChannel = new DataChannel(Name, "Persistent Switch State", "Current status of the persistent switch 0=Off, 1=On, 2=Warming, 3=Cooling", PrisaDex.MLInfrastructure.Types.DataType.Int32, RampPollInterval);

            dataFeedEngine.AddRange(new[] { PersistentSwitchDataChannel });
            // Hooks the persistent switch channel into the same refresh ticks as the common
            // channels.
            dataChannels.OtherChannelUpdateAction = UpdatePersistentSwitchDataChannel;
            base.AddToMonitorPane(template);
        }

        #endregion

        #region Script access methods

        /// <summary>
        /// Cancels currently executing device operations
        /// </summary>
        public override void CancelLongRunningProcesses()
        {
            cancellationTokenSource?.Cancel();
        }

        public override DeviceSettings GetDefaultSettings()
        {
            return settingsFactory();
        }

        [Scriptable]
        public override void Write(string command)
        {
            ThrowIfNotConnected();

            supply.Write(command);
        }

        [Scriptable]
        public override string Read()
        {
            ThrowIfNotConnected();

            return supply.Read();
        }

        [Scriptable]
        public override string Query(string query)
        {
            ThrowIfNotConnected();

            return supply.Query(query);
        }

        #endregion

        #region Private Methods

        private FieldControlState GetState()
        {
            if (!Connected)
                return FieldControlState.Off;

            if (HasFieldControlError)
                return FieldControlState.Fault;

            if (!IsFieldRamping)
                return FieldControlState.OK;

            return FieldControlState.Ramping;
        }

        private void InitiateRampWithPolling()
        {
            isFieldRamping = true;
            // Raised before the output is enabled, so subscribers see the ramping state even if
            // ConfigureOutput throws.
            RaisePropertyChanged(nameof(IsFieldRamping));
            if (cancellationTokenSource == null)
            {
                // For an async operation, we can't wait for it to complete because the user will want to continue to use the instrument/script, 
                // so instead, we poll for completion using this timer.  Since that's the only way to know when an async op. is done,
                // using the timer for also updating the monitor pane.
                rampStatusQueryTimer.Start();
            }

            // Turning the output on comes after the ramp is marked, so a fast first poll cannot
            // clear the flag before the command is sent.
            ConfigureOutput(true);
        }

        private string GetHardwareErrorDescription(Ls625Real.HardwareError errors)
        {
            if (errors == Ls625Real.HardwareError.NoError)
                return "No error";

            var descriptions = new List<string>();
            for (var index = 1; index < 8; index++)
            {
                // Casting to byte keeps only the low 8 bits, so any flag above bit 7 is never
                // reported.
                if ((((byte)errors) & bitFlags[index]) != bitFlags[index])
                    continue;

                descriptions.Add(((Ls625Real.HardwareError)(bitFlags[index])).GetDescription());
            }
            return BuildAggregateErrorDescription(descriptions);
        }

        private string GetOperationalErrorDescription(Ls625Real.OperationalError errors)
        {
            if (errors == Ls625Real.OperationalError.NoError)
                return "No error";

            var descriptions = new List<string>();
            for (var index = 1; index < 8; index++)
            {
                if ((((byte)errors) & bitFlags[index]) != bitFlags[index])
                    continue;
                descriptions.Add(((Ls625Real.OperationalError)(bitFlags[index])).GetDescription());
            }

            return BuildAggregateErrorDescription(descriptions);
        }

        private string GetPersistentSwitchHeaterErrorDescription(Ls625Real.PersistentSwitchHeaterErrors errors)
        {
            if (errors == Ls625Real.PersistentSwitchHeaterErrors.NoError)
                return "No error";

            var descriptions = new List<string>();
            // Only bits 1 to 3, meaning masks 0x01 to 0x04, are checked for heater errors.
            for (var index = 1; index < 4; index++)
            {
                if ((((byte)errors) & bitFlags[index]) != bitFlags[index])
                    continue;

                descriptions.Add(((Ls625Real.PersistentSwitchHeaterErrors)(bitFlags[index])).GetDescription());
            }

            return BuildAggregateErrorDescription(descriptions);
        }

        private string BuildAggregateErrorDescription(List<string> descriptions)
        {
            var aggregateDescription = new StringBuilder();

            foreach (var description in descriptions)
            {
                if (aggregateDescription.Length > 0)
                {
                    aggregateDescription.Append(", ");
                }
                aggregateDescription.Append(description);
            }

            // No trailing separator can be produced, so the trim changes the result only if a
            // description itself ends with a comma or a space.
            return aggregateDescription.ToString().TrimEnd(',', ' ');
        }

        private void UpdatePersistentSwitchDataChannel()
        {
            // Reads the switch configuration on every tick and leaves the channel unchanged when
            // no switch is configured.
            if (!PersistentSwitchEnabled) 
                return;

            PersistentSwitchDataChannel.UpdateCurrentValue((int)PersistentSwitchState);
        }

        private void RampStatusQueryTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stops polling once the ramp is reported done or the driver is disconnected.
                if (CheckRampStatus())
                    rampStatusQueryTimer.Stop();
            }
            catch (Exception x)
            {
                // Reports through the template, so the timer must not run before AddToMonitorPane
                // has set it.
                monitorPaneTemplate.ReportMonitorPaneOperationException(x, "LS625 update ramp status error");
            }
        }

        private void DoFinishOperations(CancellationToken cancellationToken)
        {
            if (Ls625Settings.ApplyGoToFieldAtFinish)
                GoToField(Ls625Settings.FieldAtFinish);
        }

        private string GetFinishOperationDescription()
        {
            var description = string.Empty;
            if (Ls625Settings.ApplyGoToFieldAtFinish)
                description += $"Ramp field to {Ls625Settings.FieldAtFinish.ConvertTo(userPreferences.PreferredFieldUnits)}";

            // Stays empty only when go-to-field at finish is turned off.
            if (string.IsNullOrEmpty(description))
                description = "No change to instrument";
            return description;
        }

        private bool CheckRampStatus()
        {
            // A disconnected driver counts as done so that polling always stops.
            if (!Connected)
            {
                isFieldRamping = false;
                RaisePropertyChanged(nameof(IsFieldRamping));
                return true;
            }

            var rampDone = supply.QueryCurrentRampDone();
            if (!rampDone)
                return false;

            isFieldRamping = false;
            RaisePropertyChanged(nameof(IsFieldRamping));

            return true;
        }

        private void Log(string message, Category category)
        {
            platformLogger.Log(DriverName + " (" + Name + "):  " + message, category, Priority.None);
        }

        private double FieldToCurrent(double fieldInTesla)
        {
            return (fieldInTesla / CachedFieldConstant);
        }
        MCSPlatformCommon.Models.DeviceMetadataCollection ILs625Driver.OwnedDevices => OwnedDevices;
        string ILs625Driver.InstrumentId => InstrumentId;

        T ILs625Driver.Query<T>(string fmt, params object[] args) => base.Query<T>(fmt, args);
    }

    #endregion
}
