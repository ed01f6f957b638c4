/*
 * Drives a teslameter over SCPI, or a simulator in its place, and exposes its measurement, analog
 * and digital I/O, qualifier and optional field-control settings as properties. Most members
 * follow the same pattern: check the connection, then either read or write the simulator or send
 * one query or command. Connecting builds the simulator when simulated, detects the field-control
 * option and the probe, pushes the stored settings in a fixed order, and starts a timer. Each
 * timer tick refreshes the data channels and advances a small state machine, guarded by a reset
 * event so that ticks do not overlap: a setpoint write or an output enable enters Ramping, the
 * instrument's ramp-done bit moves to Settling, and the settle criteria return it to OK. Blocking
 * GoToField calls write the setpoint on a task and poll IsFieldRamping until that timer logic
 * clears it, and every raw field number is labelled with the cached LastFieldUnits, so that cache
 * must follow the instrument's unit setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrisaDex.Linearization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using DataType = PrisaDex.MLInfrastructure.Types.DataType;

namespace PrisaDex
{
    /// <summary>
    /// Sealed driver that acts both as a field platform (setpoint, ramp rate, control state) and as
    /// a teslameter. Almost every property repeats the same shape of connection check, simulator
    /// branch, then a single query or write, so changes to one usually need mirroring in its
    /// neighbours.
    /// </summary>
    [Scriptable]
    public sealed class F71TeslameterDriver : FieldPlatformDriverBase, IF71TeslameterDriver
    {
        /// <summary>
        /// Public constant that is also handed to the configuration utility as its help target when
        /// AddFieldPlatformConfigUtility registers it.
        /// </summary>
        public const string HelpTarget = "F71TeslameterDriverModule";

        /// <summary>
        /// Each channel name is both the key under which InstantiateDataChannels adds the channel
        /// to DataChannels and, for some channels, its display label, so the names must stay
        /// distinct from one another.
        /// </summary>
        private const string FieldMagnitudeDataChannelName        = "Field Magnitude";
        private const string FieldXDataChannelName                = "Field X";
        private const string FieldYDataChannelName                = "Field Y";
        private const string FieldZDataChannelName                = "Field Z";
        private const string FieldControlStateDataChannelName     = "Field Control State";
        private const string FieldSetpointDataChannelName         = "Field Setpoint";
        private const string TemperatureDataChannelName           = "Temperature";
        private const string FrequencyDataChannelName             = "Frequency";
        private const string ManualRangeDataChannelName           = "ManualRange";

        /// <summary>
        /// Help page handed to the configuration utility alongside HelpTarget.
        /// </summary>
        private const string FieldPlatformHelpContext               = "FieldPlatformConfigUtility.html";

        /// <summary>
        /// Milliseconds between IsFieldRamping checks in the blocking waits of GoToField and
        /// GoToOpenLoopVoltage; the flag itself is cleared by the timer-driven settle logic, so
        /// polling much faster than the timer gains little.
        /// </summary>
        private const int DefaultStatusPollInterval = 250;

        // SCPI commands and parameters
        private const string FieldUnitsScpi                       = "UNIT:FIELd";
        /// <summary>
        /// Command head used by SetQualifierThreshold; the mode word and one or two limits are
        /// appended after a space and separated by commas.
        /// </summary>
        private const string QualifierThresholdScpi               = "SENSe:QUALifier:THReshold";
        /// <summary>
        /// Function words shared by the digital-input and digital-output helpers; replies are
        /// compared to them ignoring case, while the setters send them exactly as written here.
        /// </summary>
        private const string DigitalIOFunctionManualScpi          = "MANual";
        private const string DigitalInputFunctionResetMaxAndMinScpi   = "MRESet";
        private const string DigitalInputFunctionTareScpi             = "TARE";
        private const string DigitalInputFunctionLatchResetScpi       = "LRESet";
        private const string DigitalOutputFunctionFieldControlRampingScpi = "FCRamping";
        private const string DigitalOutputFunctionQualifierScpi       = "QUALifier";

        // Qualifier modes: See model manual section 8.2.16.1
        private readonly Dictionary<string, QualifierThresholdMode> qualifierModes = new Dictionary<string, QualifierThresholdMode>
        {
            {"OVER", QualifierThresholdMode.Over},
            {"UNDER", QualifierThresholdMode.Under},
            {"BETWEEN", QualifierThresholdMode.Between},
            {"OUTSIDE", QualifierThresholdMode.Outside},
            {"ABSBETWEEN", QualifierThresholdMode.AbsoluteBetween},
            {"ABSOUTSIDE", QualifierThresholdMode.AbsoluteOutside},
        };


        // Injected Dependencies
        private readonly IDataFeedEngine dataFeedEngine;
        /// <summary>
        /// Builds a fresh settings object each time GetDefaultSettings is called.
        /// </summary>
        private readonly Func<F71TeslameterSettings> settingsFactory;
        /// <summary>
        /// Initial tick period. ApplyCustomControlConfiguration can replace the timer interval, and
        /// DoUpdateSettleStatus converts tick counts into seconds using whatever interval is
        /// current at that moment.
        /// </summary>
        private readonly TimeSpan defaultTimerInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Drives Timer_OnTick. It is stopped whenever the connection state changes and started
        /// again only at the end of a successful connect.
        /// </summary>
        private readonly ITimer timer;
        /// <summary>
        /// Invoked on each simulated connect, so every connection starts from a new simulator built
        /// from the current settings.
        /// </summary>
        private readonly Func<F71TeslameterSettings, F71TeslameterSimulator> simulatorFactory;
        private readonly ILoggerFacade platformLogger;
        private readonly IUserPreferences userPreferences;
        /// <summary>
        /// Set means no tick is in progress. It starts set so the first tick runs; Timer_OnTick
        /// clears it for the length of a tick, and DisconnectCallback waits on it.
        /// </summary>
        private readonly ManualResetEventSlim refreshResetEvent;
        /// <summary>
        /// Factory for the configuration editor view model, used once, on first access through
        /// F71FieldPlatformUtilityViewModel.
        /// </summary>
        private readonly Func<F71FieldPlatformConfigurationEditorViewModel> fieldPlatformConfigurationUtilityViewModelFactory;




        /// <summary>
        /// Lazily built view model cache; it stays null until the configuration utility first needs
        /// it.
        /// </summary>
        private F71FieldPlatformConfigurationEditorViewModel fieldPlatformConfigurationUtilityViewModel;
        /// <summary>
        /// Holds a source only while StartAndWaitForTask is waiting, which is how
        /// CancelLongRunningProcesses reaches the running wait; null at all other times.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// The driver's own control state: Off when disconnected, OK when idle, Ramping after a
        /// setpoint or an output enable, Settling after the ramp-done bit. Timer_OnTick chooses its
        /// branch from this value.
        /// </summary>
        private FieldControlState storedFieldControlState;
        /// <summary>
        /// Predefined closed-loop configuration, used by ApplyPreDefinedControlConfiguration and as
        /// a fallback source of settle criteria when the settings are not custom.
        /// </summary>
        private F71ClosedLoopControlConfiguration controlConfiguration;
        /// <summary>
        /// True from a setpoint write or output enable until StopFieldRamp runs; IsFieldRamping
        /// exposes it to the blocking waits.
        /// </summary>
        private bool isFieldRamping;
        /// <summary>
        /// Last known output-enable state of the field source. Only UpdateStoredEnableFieldControl
        /// writes it, and a change there is what starts or ends a ramp cycle.
        /// </summary>
        private bool storedFieldControlEnabled;
        /// <summary>
        /// Number of Settling ticks evaluated so far; multiplied by the timer interval to compare
        /// against the settle timeout.
        /// </summary>
        private int settleTimeoutIterationCount = 0;
        /// <summary>
        /// Consecutive in-band ticks; reset to 0 whenever the field leaves the settle band, so only
        /// an unbroken run counts toward the assertion time.
        /// </summary>
        private int minimumAssertionTimeIterationCount = 0;
        /// <summary>
        /// Criteria for the ramp in progress; null means settling is skipped. StopFieldRamp and the
        /// GoToField cleanup clear it so that each ramp selects its criteria afresh.
        /// </summary>
        private FieldSettleCriteria activeSettleCriteria;
        /// <summary>
        /// Setpoint captured in gauss when the ramp finishes, so each settle tick compares against
        /// it without re-reading the setpoint from the instrument.
        /// </summary>
        private double settleSetpointInGauss;
        /// <summary>
        /// Index into the settle band list, derived from the measurement range by
        /// GetSettleBandIndex at the start of settling.
        /// </summary>
        private int settleRangeIndex;
        /// <summary>
        /// Alternates on every OK or Off tick, so that those states refresh the data channels on
        /// every second tick only.
        /// </summary>
        private bool executeOkTimerTick;
        private IMonitorPaneTemplate monitorPaneTemplate;
        /// <summary>
        /// Backing store for LastFieldUnits.
        /// </summary>
        private FieldUnits _lastFieldUnits;

        /// <summary>
        /// Stores the dependencies, subscribes to the timer tick through a weak event so that the
        /// timer holds no strong reference to the driver, and starts in the Off state. A null timer
        /// skips the subscription and interval setup.
        /// </summary>
        public F71TeslameterDriver(Func<F71TeslameterSettings> settingsFactory, IScpiCommunicator communicator, ITimer timer,
             Func<F71TeslameterSettings, F71TeslameterSimulator> simulatorFactory,
             ILoggerFacade platformLogger,
             Func<F71FieldPlatformConfigurationEditorViewModel> fieldPlatformConfigurationUtilityViewModelFactory,
             IDataFeedEngine dataFeedEngine)
             : base(communicator, "F71 Teslameter")
        {
            this.settingsFactory = settingsFactory;
            this.dataFeedEngine = dataFeedEngine;

            // Resolved from the container locator rather than injected, so the container must
            // already be built when a driver is constructed.
            userPreferences = Prism.Ioc.ContainerLocator.Container.Resolve<IUserPreferences>();

            if (timer != null)
            {
                this.timer = timer;
                // Ticks run at 500 ms until a custom control configuration replaces the interval.
                this.timer.Interval = defaultTimerInterval;
                System.Windows.WeakEventManager<ITimer, EventArgs>.AddHandler(this.timer, "Tick", Timer_OnTick);
            }

            // Registered with the base class; the callback waits up to one second for a tick in
            // progress to finish.
            RegisterDisconnectCallback(DisconnectCallback, 750);

            refreshResetEvent = new ManualResetEventSlim(true);
            this.simulatorFactory = simulatorFactory;
            this.platformLogger = platformLogger;
            this.fieldPlatformConfigurationUtilityViewModelFactory = fieldPlatformConfigurationUtilityViewModelFactory;
            // The version string is read from the assembly that contains this driver type.
            Version = System.Reflection.Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            Name = "F71Teslameter";
            Description = "PrisaDex F71 or F41 teslameter";
            // Starts in Off; only a connect moves the state to OK.
            UpdateStoredFieldControlState(FieldControlState.Off);
            cancellationTokenSource = null;


            // Before any connection, a predefined configuration is cached from the settings, when
            // the driver has them yet (the module's factory sets them after construction). It is
            // reloaded on each connect unless a custom configuration is in use.
            controlConfiguration = F71Settings?.GetSelectedFieldControlConfiguration() as F71ClosedLoopControlConfiguration;
        }

        public override string DriverName => "F71Teslameter";
        public override bool Connected
        {
            get => base.Connected;
            set
            {
                // Writing the current value again returns at once, so setting Connected to true
                // twice does not rerun the connect sequence.
                if (Connected == value)
                    return;

                // Stopping first keeps ticks from querying the instrument while the base class
                // opens or closes the link.
                timer.Stop();
                base.Connected = value;

                if (value)
                {
                    // The simulator has to exist before any query below, because every simulated
                    // branch reads from it.
                    if (IsSimulated)
                        Simulator = simulatorFactory(F71Settings);

                    // Custom configurations are read directly from the settings when applied, so
                    // only the predefined one is cached here; reloading on connect picks up a
                    // selection changed while disconnected.
                    if (!F71Settings.IsCustomConfiguration)
                        controlConfiguration = (F71ClosedLoopControlConfiguration)F71Settings.GetSelectedFieldControlConfiguration();

                    // After logging, the steps below run in a required order before the timer
                    // starts again.
                    Log("Connected", Category.Info);

                    // The option card query sets HasFieldControl and the probe query sets HasProbe
                    // before ApplySettings, which skips all control settings when the option is
                    // absent.
                    QueryOptionCard();
                    UpdateProbeStatus();
                    ApplySettings();

                    // Clear event registers/
                    _ = OperationStatusEvent;
                    _ = StandardEventStatus;

                    if (HasFieldControl)
                    {
                        // Replaces any Ramping state that enabling the output inside ApplySettings
                        // may have set, so the connection starts idle.
                        UpdateStoredFieldControlState(FieldControlState.OK);

                        // The output is forced on or off only when the settings ask for it;
                        // otherwise the instrument's present state is kept.
                        if (F71Settings.ApplyEnableFieldControlOnConnect)
                            FieldControlEnabled = F71Settings.EnableFieldControlOnConnect;

                        // Syncs the cached enable state with the instrument; skipSettle keeps this
                        // sync from starting a ramp cycle of its own.
                        UpdateStoredEnableFieldControl(skipSettle:true);
                    }
                    OnConnectedComplete();
                    // Creates the channels only if none exist yet, which covers a driver that was
                    // never added to a monitor pane.
                    InitializeDataChannelValues();
                    timer.Start();

                    return;
                }

                // The timer, stopped above, is not restarted on disconnect, so no ticks run until
                // the next connect.
                Log("Disconnected", Category.Info);
                UpdateStoredFieldControlState(FieldControlState.Off);
                SetDataChannelsInactive();
            }
        }

        #region Driver Properties
        /// <summary>
        /// Replaced on each simulated connect; null until the first one.
        /// </summary>
        public F71TeslameterSimulator Simulator { get; private set; }
        public IMonitorPaneTemplate MonitorPaneTemplate => monitorPaneTemplate;

        /// <summary>
        /// True only while the monitor pane's refresh timer runs; UpdateFieldDataChannels pushes
        /// values to the channels only then, and false when no pane was attached.
        /// </summary>
        public bool MonitorPaneEnabled => monitorPaneTemplate?.RefreshTimer.IsEnabled ?? false;

        /// <summary>
        /// Maps between the enum and the instrument's long-form words through
        /// ConvertAnalogOutputSourceToScpiParameter and
        /// ConvertInstrumentResponseToAnalogOutputSource.
        /// </summary>
        [Scriptable]
        public AnalogOutputSource AnalogOutputSource
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.AnalogOutputSource;
                }

                var response = Query("SOURce:AOUT?");
                return ConvertInstrumentResponseToAnalogOutputSource(response);
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.AnalogOutputSource = value;
                    return;
                }

                var scpiParameter = ConvertAnalogOutputSourceToScpiParameter(value);
                Write("SOURce:AOUT " + scpiParameter);
            }
        }

        [Scriptable]
        public double AnalogOutputScaleFactor
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.AnalogOutputScaleFactor;
                }

                return Query<double>("SOURce:AOUT:SFACtor?");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing analog output scale factor to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.AnalogOutputScaleFactor = value;
                    return;
                }

                // Invariant formatting keeps a decimal point in the command whatever the local
                // culture, so 0.5 is sent as 0.5 and not as 0,5.
                Write(FormattableString.Invariant($"SOURce:AOUT:SFACtor {value}"));
            }
        }

        /// <summary>
        /// Read values carry LastFieldUnits; the setter converts the given field to the
        /// instrument's current unit before writing.
        /// </summary>
        [Scriptable]
        public Field AnalogOutputBaseline
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return new Field(Simulator.AnalogOutputBaseline, LastFieldUnits);
                }

                return QueryField("SOURce:AOUT:BASEline?");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing analog output baseline to {value}", Category.Info);

                if (IsSimulated)
                {
                    var tmp = value;
                    // FieldUnits here is the simulator's unit, so a value in gauss is converted
                    // when the simulator is in tesla; a conversion that yields no number leaves
                    // the simulator unchanged.
                    if (FieldUnits != value.Units)
                    {
                        tmp = value.ConvertTo(FieldUnits);
                    }
                    if (tmp.Value.HasValue)
                        Simulator.AnalogOutputBaseline = tmp.Value.Value;

                    return;
                }
                // FieldUnits queries the instrument, and also refreshes LastFieldUnits, so the
                // number written matches the unit the instrument is set to even if the cache had
                // fallen behind.
                Write(FormattableString.Invariant($"SOURce:AOUT:BASEline {value.ConvertTo(FieldUnits).Value}"));
            }
        }

        /// <summary>
        /// Magnitude only. DC mode fetches the DC value, while AC and high-frequency modes both
        /// fetch the RMS value; the mode check costs one extra query per read.
        /// </summary>
        [Scriptable]
        public override Field Field
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoProbe();
                if (IsSimulated)
                {
                    // A missing simulator reads as a zero field instead of throwing.
                    if (Simulator == null)
                        return new Field(0, LastFieldUnits);
                    return new Field(Simulator.GetField(ProbeAxis.Default), LastFieldUnits);
                }

                if (MeasurementMode == MeasurementMode.Dc)
                    return QueryField("FETCh:FIELd:DC? MAGNitude");

                return QueryField("FETCh:FIELd:RMS? MAGNitude");
            }
        }

        /// <summary>
        /// The limit from the settings is in gauss, converted to LastFieldUnits and made positive:
        /// -5000 G with tesla units gives 0.5 T. Without settings the number is null and the
        /// property returns null; no connection is needed.
        /// </summary>
        [Scriptable]
        public override Field MaximumFieldSetpoint
        {
            get
            {
                var maxSetpoint = Field.Gauss(F71Settings?.MaxFieldSetpointInGauss)
                                       .ConvertTo(LastFieldUnits);

                if (maxSetpoint.Value == null)
                    return null;

                return new Field(Math.Abs(maxSetpoint.Value.Value), maxSetpoint.Units);
            }
        }

        [Scriptable]
        public override bool FieldIsVariable => true;

        /// <summary>
        /// Current-based control is not offered by this driver; FieldControlCurrentInAmpsSupported
        /// reports false to match.
        /// </summary>
        [Scriptable]
        public override double MaxFieldControlCurrentInAmps
        {
            get { throw new NotImplementedException(); }
        }

        [Scriptable]
        public override double FieldControlCurrentInAmps
        {
            get { throw new NotImplementedException("Not supported"); }
        }

        /// <summary>
        /// Read through QueryField, so a reply in an unexpected shape gives NaN rather than an
        /// exception.
        /// </summary>
        [Scriptable]
        public Field MaximumField
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return new Field(Simulator.MaximumField, LastFieldUnits);
                }

                return QueryField("FETCh:MAXimum?");
            }
        }

        [Scriptable]
        public Field MinimumField
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return new Field(Simulator.MinimumField, LastFieldUnits);
                }

                return QueryField("FETCh:MINimum?");
            }
        }

        [Scriptable]
        public Field RelativeField
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return new Field(Simulator.RelativeField, LastFieldUnits);
                }

                return QueryField("FETCh:RELative?");
            }
        }

        /// <summary>
        /// Unrecognised replies throw instead of defaulting, because the field getters and peak
        /// methods branch on this value.
        /// </summary>
        [Scriptable]
        public MeasurementMode MeasurementMode
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.MeasurementMode;
                }

                var response = Query("SENSe:MODE?");
                if (response.Equals("DC", StringComparison.InvariantCultureIgnoreCase))
                    return MeasurementMode.Dc;

                if (response.Equals("AC", StringComparison.InvariantCultureIgnoreCase))
                    return MeasurementMode.Ac;

                if (response.Equals("HIFRequency", StringComparison.InvariantCultureIgnoreCase))
                    return MeasurementMode.HighFrequency;

                throw new InstrumentCommunicationException(Name,
                                                            "Unexpected response to the SENSe:MODE? query. Response = \"" + response +
                                                            "\".");
            }
            set
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    Simulator.MeasurementMode = value;
                }
                else
                {
                    // Any value other than Ac or HighFrequency is sent as DC.
                    var cmd = "DC";
                    if (value == MeasurementMode.Ac)
                        cmd = "AC";
                    else if (value == MeasurementMode.HighFrequency)
                        cmd = "HIFRequency";

                    Write("SENSe:MODE " + cmd);
                }

                // Channel values are cleared on both paths, since readings taken in the previous
                // mode no longer match the new one.
                ClearDataChannelValues();
            }
        }

        [Scriptable]
        public FieldUnits FieldUnits
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.FieldUnits;
                }

                // Refreshing LastFieldUnits here keeps later Field values correctly labelled; the
                // OK-state tick reads this property each working tick for that reason.
                var response     = Query<string>("UNIT:FIELd?");
                var responseUnit = ParseFieldUnitsResponse(response);

                if (LastFieldUnits != responseUnit)
                {
                    LastFieldUnits = responseUnit;
                }

                return responseUnit;
            }
            set
            {
                ThrowIfNotConnected();

                // Clearing happens before the unit check, so even a rejected unit empties the
                // channels.
                ClearDataChannelValues();

                if (value == FieldUnits.AmpsPerMeter ||
                   value == FieldUnits.Oersted)
                {
                    throw new InvalidOperationException($"Field unit \"{value}\" not supported by this instrument");
                }

                if (IsSimulated)
                {
                    Simulator.FieldUnits = value;
                }
                else
                {
                    // Any unit other than tesla is sent as gauss, which is safe after the oersted
                    // check above.
                    var cmd = value == FieldUnits.Tesla ? "TESLa" : "GAUSs";
                    Write("UNIT:FIELd " + cmd);
                }

                // Set after the write, so the cache is not changed when the write throws.
                LastFieldUnits = value;
            }
        }

        /// <summary>
        /// Unit attached to every Field built from a raw instrument number. It is not queried per
        /// reading, so it is only as current as the last FieldUnits read or write, ApplySettings,
        /// or ResetMeasurementSettings in simulation.
        /// </summary>
        public FieldUnits LastFieldUnits
        {
            get => _lastFieldUnits;
            set
            {
                SetProperty(ref _lastFieldUnits, value);
                // Logs on every set, including the unconditional refresh made by
                // ExecuteOkOrOffTimerTick on each working tick.
                Log($"LastFieldUnits changed to {value}", Category.Info);
            }
        }

        [Scriptable]
        public bool AutoRangeEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.AutoRangeEnabled;
                }

                return ScpiUtilities.FromScpi(Query("SENSe:RANGe:AUTO?"));
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing auto-range enabled to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.AutoRangeEnabled = value;
                    return;
                }

                Write("SENSe:RANGe:AUTO " + ScpiUtilities.ToScpi(value));
            }
        }

        /// <summary>
        /// Besides being a setting, the range is read by GetSettleBandIndex to choose the settle
        /// band, and shown in the monitor pane on each refresh.
        /// </summary>
        [Scriptable]
        public Field ManualRange
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return new Field(Simulator.ManualRange, LastFieldUnits);
                }

                return QueryField("SENSe:RANGe?");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing manual range to {value}", Category.Info);

                if (IsSimulated)
                {
                    var tmp = value;
                    if (FieldUnits != value.Units)
                    {
                        tmp = value.ConvertTo(FieldUnits);
                    }
                    if (tmp.Value.HasValue)
                        Simulator.ManualRange = tmp.Value.Value;
                    return;
                }
                // As with the other field setters, the value is converted to the unit the
                // instrument reports before the number is sent.
                Write(FormattableString.Invariant($"SENSe:RANGe {value.ConvertTo(FieldUnits).Value}"));
            }
        }

        [Scriptable]
        public Field RelativeBaseline
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return new Field(Simulator.RelativeBaseline, LastFieldUnits);
                }

                return QueryField("SENSe:RELative:BASEline?");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing relative baseline to {value}", Category.Info);

                if (IsSimulated)
                {
                    var tmp = value;
                    if (FieldUnits != value.Units)
                    {
                        tmp = value.ConvertTo(FieldUnits);
                    }
                    if (tmp.Value.HasValue)
                        Simulator.RelativeBaseline = tmp.Value.Value;
                    return;
                }
                Write(FormattableString.Invariant($"SENSe:RELative:BASEline {value.ConvertTo(FieldUnits).Value}"));
            }
        }
        
        /// <summary>
        /// Corresponds to the simulator's averaging window in simulation.
        /// </summary>
        [Scriptable]
        public int MeasurementAveragingCount
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.AveragingWindow;
                }

                return Query<int>("SENSe:AVERage:COUNt?");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing measurement averaging count to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.AveragingWindow = value;
                    return;
                }

                Write($"SENSe:AVERage:COUNt {value}");
            }
        }

        [Scriptable]
        public TemperatureCompensationSource TemperatureCompensationSource
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.TemperatureCompensationSource;
                }

                var response = Query("SENSe:TCOMpensation:TSOurce?");
                if (response.Equals("NONE", StringComparison.InvariantCultureIgnoreCase))
                    return TemperatureCompensationSource.Disabled;

                if (response.Equals("PROBe", StringComparison.InvariantCultureIgnoreCase))
                    return TemperatureCompensationSource.Probe;

                if (response.Equals("MTEMperature", StringComparison.InvariantCultureIgnoreCase))
                    return TemperatureCompensationSource.ManualValue;

                throw new InstrumentCommunicationException(Name,
                                                            "Invalid response to the SENSe:TCOMpensation:TSOurce? query. Response = " +
                                                            response + ".");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing temperature compensation source to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.TemperatureCompensationSource = value;
                    return;
                }

                // Disabled, and any value not listed in the switch, is sent as NONE.
                var cmd = "NONE";
                switch (value)
                {
                    case TemperatureCompensationSource.Probe:
                        cmd = "PROBe";
                        break;
                    case TemperatureCompensationSource.ManualValue:
                        cmd = "MTEMperature";
                        break;
                }

                Write("SENSe:TCOMpensation:TSOurce " + cmd);
            }
        }

        /// <summary>
        /// The instrument stores this in Celsius. The getter reports Kelvin when cryogenic
        /// operation is on, which costs a second query, and the setter converts any unit to Celsius
        /// first, so 300 K is written as 26.85.
        /// </summary>
        [Scriptable]
        public Temperature ManualCompensationTemperature
        {
            get
            {
                ThrowIfNotConnected();

                Temperature temperature;

                if (IsSimulated)
                {
                    temperature = new Temperature(Simulator.ManualCompensationTemperatureInCelsius, TemperatureUnits.Celsius);
                }
                else
                {
                    temperature = new Temperature(Query<double>("SENSe:TCOMpensation:MTEMperature?"), TemperatureUnits.Celsius);
                }

                return CryogenicOperationEnabled ? temperature.ConvertTo(TemperatureUnits.Kelvin) : temperature;
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing temperature compensation manual temperature to {value}", Category.Info);

                var valueCelsius = value.ConvertTo(TemperatureUnits.Celsius);
                if (IsSimulated)
                {
                    // A temperature that does not convert leaves the simulator unchanged.
                    if (valueCelsius.Value.HasValue)
                        Simulator.ManualCompensationTemperatureInCelsius = valueCelsius.Value.Value;
                    return;
                }
                Write(FormattableString.Invariant($"SENSe:TCOMpensation:MTEMperature {valueCelsius.Value}"));
            }
        }

        /// <summary>
        /// Raw Celsius form of the same instrument setting, with no unit handling; ApplySettings
        /// writes through this one.
        /// </summary>
        [Scriptable]
        public double ManualCompensationTemperatureInCelsius
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.ManualCompensationTemperatureInCelsius;
                }

                return Query<double>("SENSe:TCOMpensation:MTEMperature?");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing temperature compensation manual temperature to {value} °C", Category.Info);

                if (IsSimulated)
                {
                    Simulator.ManualCompensationTemperatureInCelsius = value;
                    return;
                }

                Write(FormattableString.Invariant($"SENSe:TCOMpensation:MTEMperature {value}"));
            }
        }

        [Scriptable]
        public bool CryogenicOperationEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.CryogenicOperationEnabled;
                }

                return ScpiUtilities.FromScpi(Query("SENSe:CRYO?"));
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing cryogenic operation enabled value to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.CryogenicOperationEnabled = value;
                    return;
                }

                Write("SENSe:CRYO " + ScpiUtilities.ToScpi(value));
            }
        }

        [Scriptable]
        public bool FrequencyCompensationEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.FrequencyCompensationEnabled;
                }

                return ScpiUtilities.FromScpi(Query("SENSe:PCOMpensation?"));
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing frequency compensation enabled value to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.FrequencyCompensationEnabled = value;
                    return;
                }

                Write("SENSe:PCOMpensation " + ScpiUtilities.ToScpi(value));
            }
        }

        [Scriptable]
        public bool HighFrequencyModeFilterEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.HighFrequencyModeFilterEnabled;
                }

                return ScpiUtilities.FromScpi(Query("SENSe:FILTer:STATe?"));
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing high-frequency mode filter enabled value to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.HighFrequencyModeFilterEnabled = value;
                    return;
                }

                Write("SENSe:FILTer:STATe " + ScpiUtilities.ToScpi(value));
            }
        }

        [Scriptable]
        public FilterType HighFrequencyModeFilterType
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.HighFrequencyModeFilterType;
                }

                var response = Query("SENSe:FILTer:TYPE?");
                if (response.Equals("LPASS", StringComparison.InvariantCultureIgnoreCase))
                    return FilterType.LowPass;

                if (response.Equals("HPASS", StringComparison.InvariantCultureIgnoreCase))
                    return FilterType.HighPass;

                if (response.Equals("BPASS", StringComparison.InvariantCultureIgnoreCase))
                    return FilterType.BandPass;

                throw new InstrumentCommunicationException(Name,
                                                            "Unexpected response to the SENSe:FILTer:TYPE? query. Response = \"" + response +
                                                            "\".");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing high-frequency filter type to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.HighFrequencyModeFilterType = value;
                    return;
                }

                // LowPass and any unlisted value are sent as LPASs.
                var cmd = "LPASs";
                if (value == FilterType.HighPass)
                    cmd = "HPASs";
                else if (value == FilterType.BandPass)
                    cmd = "BPASs";

                Write("SENSe:FILTer:TYPE " + cmd);
            }
        }

        [Scriptable]
        public double LowPassFilterCutoffFrequency
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.LowPassFilterCutoffFrequency;
                }

                return Query<double>("SENSe:FILTer:LPASs:CUToff?");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing high-frequency low-pass filter cutoff frequency to {value} Hz", Category.Info);

                if (IsSimulated)
                {
                    Simulator.LowPassFilterCutoffFrequency = value;
                    return;
                }

                Write(FormattableString.Invariant($"SENSe:FILTer:LPASs:CUToff {value}"));
            }
        }

        [Scriptable]
        public double HighPassFilterCutoffFrequency
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.HighPassFilterCutoffFrequency;
                }

                return Query<double>("SENSe:FILTer:HPASs:CUToff?");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing high-frequency high-pass filter cutoff frequency to {value} Hz", Category.Info);

                if (IsSimulated)
                {
                    Simulator.HighPassFilterCutoffFrequency = value;
                    return;
                }

                Write(FormattableString.Invariant($"SENSe:FILTer:HPASs:CUToff {value}"));
            }
        }

        [Scriptable]
        public double BandPassFilterCenterFrequency
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.BandPassFilterCenterFrequency;
                }

                return Query<double>("SENSe:FILTer:BPASs:CENTer?");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing high-frequency band-pass filter center frequency to {value} Hz", Category.Info);

                if (IsSimulated)
                {
                    Simulator.BandPassFilterCenterFrequency = value;
                    return;
                }

                Write(FormattableString.Invariant($"SENSe:FILTer:BPASs:CENTer {value}"));
            }
        }

        /// <summary>
        /// Simulation reports a fixed 60. The refresh logic reads this into a channel only outside
        /// DC mode.
        /// </summary>
        [Scriptable]
        public double Frequency
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return 60;
                }

                return Query<double>("FETCh:FREQuency?");
            }
        }

        [Scriptable]
        public Temperature Temperature
        {
            get
            {
                ThrowIfNotConnected();

                Temperature temperature;
                if (IsSimulated)
                {
                    temperature = Simulator.Temperature;
                }
                else
                {
                    // One compound query returns the temperature and the cryogenic flag together,
                    // separated by a semicolon.
                    var response  = Query("FETCh:TEMPerature?;:SENSe:CRYO?");
                    var responses = response.Split(';');
                    var celsius   = Temperature.Celsius(ScpiUtilities.ScpiConvert<double>(responses[0]));
                    
                    // A flag of exactly 0 keeps Celsius; anything else converts. A reply of 23.5;0
                    // gives 23.5 °C, and -196;1 gives 77.15 K.
                    temperature = responses[1] == "0" ? celsius : celsius.ConvertTo(TemperatureUnits.Kelvin);
                }
                return temperature; 
            }
        }

        [Scriptable]
        public double TemperatureInCelsius
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    // Simulation returns the simulator's base constant rather than
                    // Simulator.Temperature, so the two properties can differ there.
                    return F71TeslameterSimulator.BaseTemperatureInC;
                }

                return Query<double>("FETCh:TEMPerature?");
            }
        }

        /// <summary>
        /// The input number is inserted into the command by the shared helpers;
        /// DigitalInput2Function differs only in that number.
        /// </summary>
        [Scriptable]
        public DigitalInputFunction DigitalInput1Function
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.DigitalInput1Function;
                }

                return QueryDigitalInputFunction(1);
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing digital input #1 function to {value}" , Category.Info);

                if (IsSimulated)
                {
                    Simulator.DigitalInput1Function = value;
                    return;
                }

                SetDigitalInputFunction(1, value);
            }
        }

        [Scriptable]
        public DigitalInputFunction DigitalInput2Function
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.DigitalInput2Function;
                }

                return QueryDigitalInputFunction(2);
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing digital input #2 function to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.DigitalInput2Function = value;
                    return;
                }

                SetDigitalInputFunction(2, value);
            }
        }

        /// <summary>
        /// Output number 1 is passed to the shared helpers; DigitalOutput2Function differs only in
        /// that number.
        /// </summary>
        [Scriptable]
        public DigitalOutputFunction DigitalOutput1Function
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.DigitalOutput1Function;
                }

                return QueryDigitalOutputFunction(1);
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing digital output #1 function to {value}" , Category.Info);

                if (IsSimulated)
                {
                    Simulator.DigitalOutput1Function = value;
                    return;
                }

                SetDigitalOutputFunction(1, value);
            }
        }

        [Scriptable]
        public DigitalOutputFunction DigitalOutput2Function
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.DigitalOutput2Function;
                }

                return QueryDigitalOutputFunction(2);
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing digital output #2 function to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.DigitalOutput2Function = value;
                    return;
                }

                SetDigitalOutputFunction(2, value);
            }
        }

        [Scriptable]
        public int DigitalOutputManualSetting
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.DigitalOutputManualSetting;
                }

                return Query<int>("DIGital:OSETting?");
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing digital output manual setting to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.DigitalOutputManualSetting = value;
                    return;
                }

                Write($"DIGital:OSETting {value}");
            }
        }

        /// <summary>
        /// Axis count alone, without the further queries that Probe makes, and without the probe
        /// check.
        /// </summary>
        public int ProbeAxes
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.Probe.AxisCount;
                }

                return Query<int>("PROBe:AXES?");
            }
        }

        [Scriptable]
        public ProbeInformation Probe
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoProbe();

                if (IsSimulated)
                {
                    return Simulator.Probe;
                }

                // Eight separate queries; each text reply has the surrounding double quotes the
                // instrument adds stripped off.
                var probe = new ProbeInformation();

                probe.AxisCount           = Query<int>("PROBe:AXES?");
                probe.CalibrationDate     = Query("PROBe:CALDate?").Trim('"');
                probe.ModelNumber         = Query("PROBe:MODel?").Trim('"');
                probe.ProbeType           = Query("PROBe:PTYPe?").Trim('"');
                probe.SerialNumber        = Query("PROBe:SNUMber?").Trim('"');
                probe.SensorOrientation   = Query("PROBe:SORientation?").Trim('"');
                probe.SensorType          = Query("PROBe:STYPe?").Trim('"');
                probe.TemperatureCompensated = ScpiUtilities.FromScpi(Query("PROBe:TCOMpensation?"));
            
                return probe;
            }
        }

        /// <summary>
        /// Set only by QueryOptionCard on connect. While it is false, every control member throws
        /// through ThrowIfNoFieldControl.
        /// </summary>
        [Scriptable]
        public bool HasFieldControl { get; private set; }

        [Scriptable]
        public FieldMode FieldMode
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                if (IsSimulated)
                {
                    return Simulator.FieldMode;
                }

                // Refreshing the enable cache first can start or end a ramp cycle as a side
                // effect, so reading FieldMode is not free of effects.
                UpdateStoredEnableFieldControl();
                return FieldControlEnabled ? SelectedControlMode : FieldMode.Disabled;
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();
                Log($"Changing field mode to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.FieldMode = value;
                    return;
                }

                // Selecting Disabled leaves the instrument's loop mode untouched and only
                // turns the output off.
                if (value != FieldMode.Disabled)
                {
                    var cmd = value == FieldMode.ClosedLoop ? "CLLoop" : "OPLoop";
                    Write("SOURce:FIELd:MODE " + cmd);
                }

                FieldControlEnabled = value != FieldMode.Disabled;
            }
        }

        /// <summary>
        /// The loop type that applies when the output is on, independent of the enable state. A
        /// simulated Disabled maps to ClosedLoop, and any instrument reply not starting with CLL
        /// counts as open loop.
        /// </summary>
        public FieldMode SelectedControlMode
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                if (IsSimulated)
                {
                    return Simulator.FieldMode == FieldMode.Disabled ? FieldMode.ClosedLoop : Simulator.FieldMode;
                }

                return Query("SOURce:FIELd:MODE?").StartsWith("CLL", StringComparison.InvariantCultureIgnoreCase)
                    ? FieldMode.ClosedLoop
                    : FieldMode.OpenLoop;
            }
        }

        /// <summary>
        /// The getter returns only the cache, which the timer refreshes each tick when both a probe
        /// and the option are present.
        /// </summary>
        public bool FieldControlEnabled
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                return storedFieldControlEnabled;
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();
                Log($"Changing field mode to {value}", Category.Info);

                if (IsSimulated)
                {
                    // Re-enabling restores the simulator's active mode rather than a fixed mode.
                    Simulator.FieldMode = value ? Simulator.ActiveFieldMode : FieldMode.Disabled;
                }
                else
                {
                    var cmd = ScpiUtilities.ToScpi(value);
                    Write("SOURce:FIELd:STATe " + cmd);
                }

                // Passing the value avoids a read-back. A change to on starts a Ramping cycle; a
                // change to off during a ramp ends it.
                UpdateStoredEnableFieldControl(value);
            }
        }

        [Scriptable]
        public double Gain
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                if (IsSimulated)
                {
                    return Simulator.Gain;
                }

                return Query<double>("SOURce:FIELd:CLLoop:GAIN?");
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                if (IsSimulated)
                {
                    Simulator.Gain = value;
                    return;
                }

                Write(FormattableString.Invariant($"SOURce:FIELd:CLLoop:GAIN {value}"));
            }
        }

        [Scriptable]
        public double Integral
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                if (IsSimulated)
                {
                    return Simulator.Integral;
                }

                return Query<double>("SOURce:FIELd:CLLoop:INTegral?");
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                if (IsSimulated)
                {
                    Simulator.Integral = value;
                    return;
                }

                Write(FormattableString.Invariant($"SOURce:FIELd:CLLoop:INTegral {value}"));
            }
        }

        [Scriptable]
        public double VoltageLimit
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                // In simulation this reads the canned reply that the setter stores under the same
                // query text.
                return Query<double>("SOURce:FIELd:VLIMit?");
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                if (IsSimulated)
                {
                    // Stored under the exact query text the getter sends, formatted invariantly.
                    SimulatorSettings.SimulatedCommands["SOURce:FIELd:VLIMit?"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return;
                }

                Write(FormattableString.Invariant($"SOURce:FIELd:VLIMit {value}"));
            }
        }

        [Scriptable]
        public double SlewRateLimit
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                return Query<double>("SOURce:FIELd:SLEW?");
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                if (IsSimulated)
                {
                    // Same arrangement as VoltageLimit: the simulated reply for the getter's query
                    // is replaced.
                    SimulatorSettings.SimulatedCommands["SOURce:FIELd:SLEW?"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return;
                }

                Write(FormattableString.Invariant($"SOURce:FIELd:SLEW {value}"));
            }
        }

        /// <summary>
        /// The rate is in the instrument's current unit per time, so callers convert first: 100 G/s
        /// becomes 0.01 T/s when the instrument is in tesla.
        /// </summary>
        [Scriptable]
        public override double CurrentRampRate
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                if (IsSimulated)
                {
                    return Simulator.RampRate;
                }

                return Query<double>("SOURce:FIELd:CLLoop:RAMPrate?");
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();
                Log($"Changing ramp rate to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.RampRate = value;
                    return;
                }

                Write(FormattableString.Invariant($"SOURce:FIELd:CLLoop:RAMPrate {value}"));
            }
        }

        /// <summary>
        /// When connected, reading this sends *ESR?, which also clears that register, and reports
        /// Fault if a command execution error was latched since the last read; otherwise it returns
        /// the stored state.
        /// </summary>
        [Scriptable]
        public override FieldControlState FieldControlState { get => Connected
                                                                         ? (HasFieldControlError ? FieldControlState.Fault
                                                                                                 : storedFieldControlState)
                                                                         : storedFieldControlState; }
        [Scriptable]
        public override bool FieldControlCurrentInAmpsSupported => false;

        [Scriptable]
        public override Field FieldSetPoint
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                // Labelled with LastFieldUnits, like every raw read.
                return new Field(IsSimulated ? Simulator.FieldSetpoint : Query<double>("SOURce:FIELd:CLLoop:SETPoint?"), LastFieldUnits);
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();
                
                // Both a null Field and a Field without a number are refused before anything
                // changes.
                if (value?.Value == null)
                {
                    throw new InvalidOperationException("Cannot ramp to a null field");
                }
                // The state is reset to OK first, so an earlier Fault state does not carry into
                // this ramp.
                UpdateStoredFieldControlState(FieldControlState.OK);

                // Converted to the instrument's unit first: 0.2 T with the instrument in gauss is
                // written as 2000.
                var valueInDeviceUnits = value.ConvertTo(FieldUnits);
                Log($"Field setpoint set to {valueInDeviceUnits}", Category.Info);
                // The setpoint channel is updated before the write, so it shows the target
                // throughout the ramp.
                FieldSetpointDataChannel.UpdateCurrentValue(valueInDeviceUnits);

                if (IsSimulated)
                {
                    Simulator.FieldSetpoint = valueInDeviceUnits.Value.Value;
                }

                // Clear errors
                var _ = StandardEventStatus;
                Write(FormattableString.Invariant($"SOURce:FIELd:CLLoop:SETPoint {valueInDeviceUnits.Value}"));

                // With the output off, the setpoint is only stored on the instrument and no ramp
                // cycle starts here.
                if (!FieldControlEnabled)
                    return;

                // Criteria are chosen before entering Ramping, so that PrepareForSettle finds them
                // when the ramp-done bit arrives.
                InitializeSettleCriteria();
                isFieldRamping = true;
                UpdateStoredFieldControlState(FieldControlState.Ramping);
            }
        }

        [Scriptable]
        public double OpenLoopVoltageSetPointInVolts
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                return IsSimulated ? Simulator.OpenLoopVoltageSetPointInVolts : Query<double>("SOURce:FIELd:OPLoop:VOLTage?");
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfNoFieldControl();

                // Reading FieldMode queries the instrument and may refresh the enable cache as
                // well.
                if (FieldMode != FieldMode.OpenLoop)
                {
                    throw new InvalidOperationException("The teslameter must be in open-loop field mode to change the " +
                                                        nameof(OpenLoopVoltageSetPointInVolts) + ".");
                }

                UpdateStoredFieldControlState(FieldControlState.OK);
                Log($"Open-loop voltage setpoint set to {value} V", Category.Info);

                if (IsSimulated)
                {
                    Simulator.OpenLoopVoltageSetPointInVolts = value;
                }

                // Clear errors
                var _ = StandardEventStatus;

                // Replaces any closed-loop criteria left over; the voltage change then follows the
                // same Ramping and Settling path on the timer.
                activeSettleCriteria = new FieldSettleCriteria();
                Write(FormattableString.Invariant($"SOURce:FIELd:OPLoop:VOLTage {value}"));

                isFieldRamping = true;
                UpdateStoredFieldControlState(FieldControlState.Ramping);
            }
        }

        [Scriptable]
        public bool HasProbe          { get; private set; }

        /// <summary>
        /// Tests only the command execution error bit, which ApplySettings also enables in the
        /// event status enable mask. Each read clears the register.
        /// </summary>
        [Scriptable]
        public override bool HasFieldControlError => StandardEventStatus.HasFlag(ScpiUtilities.StandardEventStatusRegister.CommandExecutionError);

        /// <summary>
        /// A non-empty message from the custom callback takes precedence. Otherwise the whole error
        /// queue is read and the text of its first entry returned, so a reply of 0,"No error" gives
        /// No error.
        /// </summary>
        [Scriptable]
        public override string FieldControlErrorMessage
        {
            get
            {
                if (CustomFieldErrorMessageCallback != null)
                {
                    var customError = CustomFieldErrorMessageCallback();
                    if (!string.IsNullOrEmpty(customError))
                        return customError;
                }

                var errors = GetAllErrors().Split(',');
                return errors[1].Trim('\"');
            }
        }

        /// <summary>
        /// Settable only from outside, readable only here; lets a host supply its own message ahead
        /// of the instrument's error queue.
        /// </summary>
        public Func<string> CustomFieldErrorMessageCallback
        {
            private get;
            set;
        }

        [Scriptable]
        public override bool IsFieldRamping => isFieldRamping;

        /// <summary>
        /// Reading *ESR? clears the register on the instrument, so each read consumes the events it
        /// returns; the setpoint setters read it on purpose just to clear errors before writing.
        /// </summary>
        public ScpiUtilities.StandardEventStatusRegister StandardEventStatus
        {
            get
            {
                ThrowIfNotConnected();
                return (ScpiUtilities.StandardEventStatusRegister)Query<int>("*ESR?");
            }
        }

        /// <summary>
        /// Status byte from *STB?, which reports without clearing.
        /// </summary>
        public ScpiUtilities.StatusRegister Status
        {
            get
            {
                ThrowIfNotConnected();
                return (ScpiUtilities.StatusRegister)Query<int>("*STB?");
            }
        }
        /// <summary>
        /// Bit masks of the operation status register. NoProbe drives HasProbe, while Ranging and
        /// RampDone drive the ramp state machine.
        /// </summary>
        [Flags]
        public enum OperationStatusRegister
        {
            [Description("No error")]
            None          = 0b000000,
            [Description("Probe not connected")]
            NoProbe       = 0b000001,
            [Description("Overload")]
            Overload      = 0b000010,
            [Description("Ranging")]
            Ranging       = 0b000100,
            [Description("Ramp done")]
            RampDone      = 0b100000,
            [Description("No data on breakout adapter")]
            NoData        = 0b1000000
        }

        /// <summary>
        /// Bit masks of the questionable status register, exposed raw through QuestionableCondition
        /// and QuestionableConditionEvent; no logic in this class branches on these bits.
        /// </summary>
        [Flags]
        public enum QuestionableConditionRegister
        {
            [Description("No error")]
            None                          = 0b000000000,
            [Description("Sensor error X")]
            SensorErrorX                  = 0b000000001,
            [Description("Sensor error Y")]
            SensorErrorY                  = 0b000000010,
            [Description("Sensor error Z")]
            SensorErrorZ                  = 0b000000100,
            [Description("EEPROM read error")]
            ProbeMemoryError              = 0b000001000,
            [Description("Temperature compensation Error")]
            TemperatureCompensationError  = 0b000010000,
            [Description("Invalid probe")]
            InvalidProbe                  = 0b000100000,
            [Description("Field control slew rate limit")]
            FieldControlSlewRateLimit     = 0b001000000,
            [Description("Field control overload")]
            FieldControlOverload          = 0b010000000,
            [Description("Calibration error")]
            CalibrationError              = 0b100000000,
            [Description("Heartbeat error")]
            HeartbeatError                = 0b1000000000
        }
        /// <summary>
        /// Condition register: the live state, not latched and not cleared by reading.
        /// UpdateProbeStatus and the ramp tick rely on this to see current conditions.
        /// </summary>
        public OperationStatusRegister OperationStatus
        {
            get
            {
                ThrowIfNotConnected();
                return (OperationStatusRegister)Query<int>("STATus:OPERation:CONDition?");
            }
        }

        /// <summary>
        /// Event register: latched bits that the read clears; the connect sequence reads it only
        /// for that clearing.
        /// </summary>
        public OperationStatusRegister OperationStatusEvent
        {
            get
            {
                ThrowIfNotConnected();
                return (OperationStatusRegister)Query<int>("STATus:OPERation:EVENt?");
            }
        }

        [Scriptable]
        public bool QualifierEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.QualifierEnabled;
                }

                return ScpiUtilities.FromScpi(Query("SENSe:QUALifier?"));
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing qualifier enabled to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.QualifierEnabled = value;
                    return;
                }

                Write("SENSe:QUALifier " + ScpiUtilities.ToScpi(value));
            }
        }

        /// <summary>
        /// In simulation the threshold object is stored and returned as given, with no unit
        /// conversion.
        /// </summary>
        [Scriptable]
        public QualifierThreshold QualifierThreshold
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.QualifierThreshold;
                }

                return QueryQualifierThreshold();
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing qualifier threshold mode to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.QualifierThreshold = value;
                    return;
                }

                SetQualifierThreshold(value);
            }
        }

        [Scriptable]
        public bool QualifierLatchEnabled
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.QualifierLatchEnabled;
                }

                return ScpiUtilities.FromScpi(Query("SENSe:QUALifier:LATCh?"));
            }
            set
            {
                ThrowIfNotConnected();
                Log($"Changing qualifier latch enabled to {value}", Category.Info);

                if (IsSimulated)
                {
                    Simulator.QualifierLatchEnabled = value;
                    return;
                }

                Write("SENSe:QUALifier:LATCh " + ScpiUtilities.ToScpi(value));
            }
        }

        [Scriptable]
        public bool QualifierConditionMet
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.QualifierConditionMet;
                }

                return ScpiUtilities.FromScpi(Query("SENSe:QUALifier:CONDition?"));
            }
        }

        
        
        /// <summary>
        /// Live condition bits, cast straight from the integer reply.
        /// </summary>
        public QuestionableConditionRegister QuestionableCondition
        {
            get
            {
                ThrowIfNotConnected();
                return (QuestionableConditionRegister)Query<int>("STATus:QUEStionable:CONDition?");
            }
        }

        public QuestionableConditionRegister QuestionableConditionEvent
        {
            get
            {
                ThrowIfNotConnected();
                return (QuestionableConditionRegister)Query<int>("STATus:QUEStionable:EVENt?");
            }
        }

        /// <summary>
        /// Goes through Query and Write even in simulation, as there is no simulator branch.
        /// </summary>
        public bool LinearizationEnabled
        {
            get
            {
                ThrowIfNotConnected();
                return ScpiUtilities.FromScpi(Query("SOURce:FIELd:CLLoop:LINearization?"));
            }
            set
            {
                ThrowIfNotConnected();
                Write("SOURce:FIELd:CLLoop:LINearization " + ScpiUtilities.ToScpi(value));
            }
        }

        /// <summary>
        /// All nine channels are created together by InstantiateDataChannels and are null before
        /// that, so updating them requires that AddToMonitorPane or a connect has run first.
        /// </summary>
        public DataChannel FieldMagnitudeDataChannel { get; private set; }
        public DataChannel FieldXDataChannel { get; private set; }
        public DataChannel FieldYDataChannel { get; private set; }
        public DataChannel FieldZDataChannel { get; private set; }
        public DataChannel FieldControlStateDataChannel { get; private set; }
        public DataChannel FieldSetpointDataChannel { get; private set; }
        public DataChannel TemperatureDataChannel { get; private set; }
        public DataChannel FrequencyDataChannel { get; private set; }
        public DataChannel ManualRangeDataChannel { get; private set; }
        
        /// <summary>
        /// Casts the base Settings on each access.
        /// </summary>
        private F71TeslameterSettings F71Settings => (F71TeslameterSettings)Settings;
        /// <summary>
        /// First interface entry of the settings, cast to SimulatorSettings; VoltageLimit and
        /// SlewRateLimit keep their simulated replies there.
        /// </summary>
        private SimulatorSettings SimulatorSettings => (SimulatorSettings)Settings.Interfaces[0];

        /// <summary>
        /// Built on first use and pointed back at this driver as its field controller, so both
        /// utility views share one view model.
        /// </summary>
        private F71FieldPlatformConfigurationEditorViewModel F71FieldPlatformUtilityViewModel
        {
            get
            {
                if (fieldPlatformConfigurationUtilityViewModel == null)
                {
                    fieldPlatformConfigurationUtilityViewModel = fieldPlatformConfigurationUtilityViewModelFactory();
                    fieldPlatformConfigurationUtilityViewModel.FieldController = this;
                }
                return fieldPlatformConfigurationUtilityViewModel;
            }
        }

        DeviceMetadataCollection IF71TeslameterDriver.OwnedDevices => base.OwnedDevices;

        string IF71TeslameterDriver.InstrumentId => base.InstrumentId;

        #endregion

        #region Public Methods

        /// <summary>
        /// Clears a latched qualifier result on the simulator or the instrument.
        /// </summary>
        [Scriptable]
        public void ResetQualifierLatch()
        {
            ThrowIfNotConnected();
            Log("Resetting the qualifier latch.", Category.Info);

            if (IsSimulated)
            {
                Simulator.ResetQualifierLatch();
                return;
            }

            Write("SENSe:QUALifier:LRESet");
        }

        [Scriptable]
        public void TareRelativeBaseline()
        {
            ThrowIfNotConnected();

            if (IsSimulated)
            {
                Simulator.TareRelativeBaseline();
                return;
            }

            Write("SENSe:RELative:TARE");
        }

        /// <summary>
        /// Raw input word as an integer, with no simulator branch.
        /// </summary>
        [Scriptable]
        public int GetDigitalData() => Query<int>("DIGital:IDATa?");

        [Scriptable]
        public void ClearBuffer()
        {
            Write("FETCh:BUFFer:CLEar");
        }

        /// <summary>
        /// The buffer reply is returned unparsed; GetBufferFormat gives its layout.
        /// </summary>
        [Scriptable]
        public string FetchBuffer() => Query("FETCh:BUFFer:DC?");

        [Scriptable]
        public string GetBufferFormat() => Query("FETCh:BUFFer:FORMat?");

        /// <summary>
        /// Gets the most recent measurement for the specified probe axis.  For example, you can
        /// specify ProbeAxis.X to get just the X axis measurement.  You can also specify
        /// ProbeAxis.Magnitude to get the magnitude of the fields.
        /// </summary>
        /// <param name="axis">The probe axis whose field should be retrieved.</param>
        /// <returns>
        /// The field in the measurement field units.
        /// </returns>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the instrument is in high-frequency measurement mode.  To query the field in
        /// high-frequency measurement mode, use the <see cref="Field"/> property.
        /// </exception>
        [Scriptable]
        public Field GetField(ProbeAxis axis)
        {
            ThrowIfNotConnected();
            ThrowIfNoProbe();

            // All has to go through GetFields, which parses the multi-value reply.
            if (axis == ProbeAxis.All)
            {
                throw new ArgumentException("Probe axis 'All' is not supported by this method. Use the GetFields method.");
            }

            if (IsSimulated)
            {
                return new Field(Simulator.GetField(axis), LastFieldUnits);
            }

            // Any mode other than DC, including high-frequency, uses the RMS fetch.
            if (MeasurementMode == MeasurementMode.Dc)
            {
                var dcCommand = $"FETCh:FIELd:DC? {axis.ToScpi()}";
                return QueryField(dcCommand);
            }

            var rmsCommand = $"FETCh:FIELd:RMS? {axis.ToScpi()}";
            return QueryField(rmsCommand);
        }

        /// <summary>
        /// Gets the most recent measurements for all axes of the probe.  Use the Quick Field
        /// Acquisition functionality to update these values.
        /// </summary>
        /// <returns>
        /// The field, in the measurement field units, for all axes of the probe.
        /// </returns>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the instrument is in high-frequency measurement mode.  To query the field in
        /// high-frequency measurement mode, use the <see cref="Field"/> property.
        /// </exception>
        [Scriptable]
        public AllAxesFields GetFields()
        {
            // Shared fallback for a missing or short reply; every axis receives the same NaN
            // field.
            AllAxesFields BuildNaNResult()
            {
                var nanField = new Field(double.NaN, LastFieldUnits);
                return new AllAxesFields
                {
                    Magnitude = nanField,
                    X         = nanField,
                    Y         = nanField,
                    Z         = nanField
                };
            }

            ThrowIfNotConnected();
            ThrowIfNoProbe();

            if (IsSimulated)
            {
                return new AllAxesFields
                {
                    Magnitude = new Field(Simulator.GetField(ProbeAxis.Magnitude), LastFieldUnits),
                    X = new Field(Simulator.GetField(ProbeAxis.X), LastFieldUnits),
                    Y = new Field(Simulator.GetField(ProbeAxis.Y), LastFieldUnits),
                    Z = new Field(Simulator.GetField(ProbeAxis.Z), LastFieldUnits)
                };
            }

            // Checked after the simulator branch, so simulation still answers in high-frequency
            // mode.
            if (MeasurementMode == MeasurementMode.HighFrequency)
            {
                throw new InvalidOperationException("The GetFields method is not supported in the high-frequency " +
                                                    "measurement mode.");
            }

            // Appending *OPC? makes a good reply end in ;1, so 1.5,0.2,0.3,1.4;1 splits into five
            // parts whose first four are magnitude, X, Y and Z.
            var response = Query(MeasurementMode == MeasurementMode.Dc ? "FETCh:FIELd:DC? ALL;*OPC?"
                                                                       : "FETCh:FIELd:RMS? ALL;*OPC?");
            // A null reply gives NaN on every axis rather than an exception.
            if (response == null)
            {
                return BuildNaNResult();
            }

            var values = response.Split(new[] {',', ';'});
            // Fewer than four parts gives NaN; anything after the fourth, such as the *OPC?
            // answer, is ignored.
            if (values.Length >= 4)
            {
                return new AllAxesFields
                {
                    Magnitude = new Field(double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits),
                    X = new Field(double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits),
                    Y = new Field(double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits),
                    Z = new Field(double.Parse(values[3], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits)
                };
            }
            return BuildNaNResult();
        }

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
        public Field GetPeak(ProbeAxis axis)
        {
            ThrowIfNotConnected();

            if (axis == ProbeAxis.All)
            {
                throw new ArgumentException("Probe axis 'All' is not supported by this method. Use the GetPeaks method.");
            }

            // The mode check runs before the simulator branch, so simulation also throws in DC
            // mode.
            if (MeasurementMode == MeasurementMode.Dc)
            {
                throw new InvalidOperationException("Cannot query the peak in DC measurement mode.");
            }

            if (IsSimulated)
            {
                return new Field(Simulator.GetField(ProbeAxis.X), LastFieldUnits);
            }

            var peakCommand = $"FETCh:PEAK? {axis.ToScpi()}";
            return QueryField(peakCommand);
        }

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
        public AllAxesFields GetPeaks()
        {
            ThrowIfNotConnected();

            if (MeasurementMode == MeasurementMode.Dc)
            {
                throw new InvalidOperationException("Cannot query the peak in DC measurement mode.");
            }

            if (IsSimulated)
            {
                // The simulated result sets only X, Y and Z; Magnitude keeps its default.
                return new AllAxesFields
                {
                    X = new Field(Simulator.GetField(ProbeAxis.X), LastFieldUnits),
                    Y = new Field(Simulator.GetField(ProbeAxis.Y), LastFieldUnits),
                    Z = new Field(Simulator.GetField(ProbeAxis.Z), LastFieldUnits)
                };
            }

            // The peak fetch returns X, Y and Z only, so a good reply such as 0.5,0.6,0.7;1 has
            // exactly four parts, the fourth being the *OPC? answer; Magnitude is set to NaN.
            var response = Query("FETCh:PEAK? ALL;*OPC?");
            var values   = response.Split(new[] { ',', ';' });
            var nanField = new Field(double.NaN, LastFieldUnits);

            // A reply missing the *OPC? part has only three parts and so falls through to NaN.
            if (values.Length >= 4)
            {
                return new AllAxesFields
                {
                    Magnitude = nanField,
                    X = new Field(double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits),
                    Y = new Field(double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits),
                    Z = new Field(double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits)
                };
            }
            return new AllAxesFields
            {
                Magnitude = nanField, X = nanField, Y = nanField, Z = nanField
            };
        }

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
        public Field GetMaxPeak(ProbeAxis axis)
        {
            ThrowIfNotConnected();

            if (axis == ProbeAxis.All)
            {
                throw new ArgumentException("Probe axis 'All' is not supported by this method. Use the GetMaxPeaks method.");
            }

            if (MeasurementMode == MeasurementMode.Dc)
            {
                throw new InvalidOperationException("Cannot query the max peak in DC measurement mode.");
            }
            if (IsSimulated)
            {
                return new Field(Simulator.GetField(ProbeAxis.X), LastFieldUnits);
            }

            // Produces the same axis word as the extension-method form used in GetPeak.
            var peakCommand = "FETCh:MAXPeak? " + ProbeAxisExtensions.ToScpi(axis);

            return QueryField(peakCommand);
        }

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
        public Field GetMinPeak(ProbeAxis axis)
        {
            ThrowIfNotConnected();

            if (axis == ProbeAxis.All)
            {
                throw new ArgumentException("Probe axis 'All' is not supported by this method. Use the GetMinPeaks method.");
            }

            if (MeasurementMode == MeasurementMode.Dc)
            {
                throw new InvalidOperationException("Cannot query the min peak in DC measurement mode.");
            }

            if (IsSimulated)
            {
                return new Field(Simulator.GetField(ProbeAxis.X), LastFieldUnits);
            }

            var peakCommand = "FETCh:MINPeak? " + ProbeAxisExtensions.ToScpi(axis);
            return QueryField(peakCommand);
        }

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
        public AllAxesFields GetMaxPeaks()
        {
            ThrowIfNotConnected();

            if (MeasurementMode == MeasurementMode.Dc)
            {
                throw new InvalidOperationException("Cannot query the max peaks in DC measurement mode.");
            }

            if (IsSimulated)
            {
                return new AllAxesFields
                {
                    X = new Field(Simulator.GetField(ProbeAxis.X), LastFieldUnits),
                    Y = new Field(Simulator.GetField(ProbeAxis.Y), LastFieldUnits),
                    Z = new Field(Simulator.GetField(ProbeAxis.Z), LastFieldUnits)
                };
            }

            // Parsed exactly like GetPeaks: three axis values followed by the *OPC? answer.
            var response = Query("FETCh:MAXPeak? ALL;*OPC?");
            var values = response.Split(new[] { ',', ';' });
            var nanField = new Field(double.NaN, LastFieldUnits);

            if (values.Length >= 4)
            {
                return new AllAxesFields
                {
                    Magnitude = nanField,
                    X = new Field(double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits),
                    Y = new Field(double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits),
                    Z = new Field(double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits)
                };
            }
            return new AllAxesFields
            {
                Magnitude = nanField,
                X = nanField,
                Y = nanField,
                Z = nanField
            };
        }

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
        public AllAxesFields GetMinPeaks()
        {
            ThrowIfNotConnected();

            if (MeasurementMode == MeasurementMode.Dc)
            {
                throw new InvalidOperationException("Cannot query the min peaks in DC measurement mode.");
            }
            if (IsSimulated)
            {
                return new AllAxesFields
                {
                    X = new Field(Simulator.GetField(ProbeAxis.X), LastFieldUnits),
                    Y = new Field(Simulator.GetField(ProbeAxis.Y), LastFieldUnits),
                    Z = new Field(Simulator.GetField(ProbeAxis.Z), LastFieldUnits)
                };
            }

            // Same reply layout as GetMaxPeaks.
            var response = Query("FETCh:MINPeak? ALL;*OPC?");
            var values = response.Split(new[] { ',', ';' });
            var nanField = new Field(double.NaN, LastFieldUnits);

            if (values.Length >= 4)
            {
                return new AllAxesFields
                {
                    Magnitude = nanField,
                    X = new Field(double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits),
                    Y = new Field(double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits),
                    Z = new Field(double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits)
                };
            }
            return new AllAxesFields
            {
                Magnitude = nanField,
                X = nanField,
                Y = nanField,
                Z = nanField
            };
        }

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
        public double GetCrestFactor(ProbeAxis axis)
        {
            ThrowIfNotConnected();

            if (axis == ProbeAxis.All)
            {
                throw new ArgumentException("Probe axis 'All' is not supported by this method. Use the GetCrestFactors method.");
            }

            // Only X, Y and Z are accepted, since the all-axes reply carries exactly those three
            // values.
            if (axis == ProbeAxis.Magnitude)
            {
                throw new ArgumentException("Probe axis 'Magnitude' is not supported by this method.");
            }

            if (MeasurementMode == MeasurementMode.Dc)
            {
                throw new InvalidOperationException("Cannot query the crest factor in DC measurement mode.");
            }

            if (IsSimulated)
            {
                // Simulation reports a crest factor of 1.
                return 1;
            }

            var peakCommand = $"FETCh:CRESt? {axis.ToScpi()}";
            return Query<double>(peakCommand);
        }

        /// <summary>
        /// Gets the crest factor for all axes of the probe.  If it exists, the peak reading has not been read yet.
        /// </summary>
        /// <returns>
        /// The crest factor for all axes of the probe, or NaN if the peak array is empty or has not been read.
        /// </returns>
        [Scriptable]
        public AllAxesCrestFactors GetCrestFactors()
        {
            ThrowIfNotConnected();

            if (MeasurementMode == MeasurementMode.Dc)
            {
                throw new InvalidOperationException("Cannot query the crest factor in DC measurement mode.");
            }

            if (IsSimulated)
            {
                return new AllAxesCrestFactors { X = 1, Y = 1, Z = 1};
            }

            // No *OPC? is appended here, so the reply is split on commas only and needs at least
            // three values.
            const string peakCommand = "FETCh:CRESt? ALL";
            var response = Query(peakCommand);

            var values = response.Split(new[] {','});
            if (values.Length >= 3)
            {
                return new AllAxesCrestFactors
                {
                    X = double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture),
                    Y = double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture),
                    Z = double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture)
                };
            }
            var nanField = double.NaN;
            return new AllAxesCrestFactors
            {
                X = nanField,
                Y = nanField,
                Z = nanField
            };
        }

        [Scriptable]
        public void ResetMaximumAndMinimum()
        {
            ThrowIfNotConnected();

            if (IsSimulated)
            {
                Simulator.ResetMaximumAndMinimum();
            }

            Write("SENSe:MRESet");
        }

        /// <summary>
        /// Nothing is prepared before connecting; the constructor and the connect sequence do the
        /// setup.
        /// </summary>
        public override void Initialize() { }

        /// <summary>
        /// Registers the driver as a monitor-pane template and keeps that template for
        /// MonitorPaneEnabled and error reporting. It then creates the data channels, which also
        /// registers them with the data feed engine, and embeds a view built on this driver.
        /// </summary>
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            var id = templateService.AddTemplate(this);
            monitorPaneTemplate = templateService.GetTemplate(id);
            InstantiateDataChannels();

            var view = new F71TeslameterDriverMonitor(new F71TeslameterDriverMonitorViewModel(this, monitorPaneTemplate, userPreferences));

            var settings = (F71TeslameterSettings)Settings;
            // Header combines the instrument signature from the settings with this driver's name.
            monitorPaneTemplate.Header = settings.InstrumentSignature + " Teslameter (\"" + Name + "\")";
            monitorPaneTemplate.EmbeddedView = view;
            monitorPaneTemplate.ValueVisible = true;
            monitorPaneTemplate.StatusVisible = true;
            monitorPaneTemplate.ConnectionSwitchEnabled = true;
        }

        public override void AddToUtilities(IUtilityTemplateService utilityTemplateService)
        {
            AddFieldPlatformConfigUtility(utilityTemplateService);
        }

        /// <summary>
        /// Cancels any calls to MMC or FieldPlaformConfigUtility from ramping the magnet/
        /// </summary>
        public override void CancelLongRunningProcesses()
        {
            // Cancelling triggers the cleanup registered on the token and ends the wait in
            // StartAndWaitForTask with an OperationCanceledException; with no wait running the
            // field is null and nothing happens.
            cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Each call returns a new settings object from the injected factory.
        /// </summary>
        public override DeviceSettings GetDefaultSettings()
        {
            return settingsFactory();
        }


        /// <summary>
        /// Resets the measurement-type instrument settings to their factory defaults.
        /// </summary>
        /// <remarks>
        /// This does not reset the field-control settings of the instrument.  The affected settings
        /// are those that are used to perform field measurements only.
        /// </remarks>
        [Scriptable]
        public void ResetMeasurementSettings()
        {
            ThrowIfNotConnected();

            if (IsSimulated)
            {
                Simulator.ResetMeasurementSettings();
                // The simulator's preset may change the unit, so LastFieldUnits is resynced at
                // once; on the instrument, the next working OK-state tick resyncs it.
                LastFieldUnits = Simulator.FieldUnits;
                return;
            }

            Write("SYSTem:PRESet");
        }

        public void ClearErrors()
        {
            ThrowIfNotConnected();
            // *CLS clears the status event registers and the error queue on the instrument.
            Write("*CLS");
        }

        public string GetAllErrors()
        {
            ThrowIfNotConnected();
            // Returns the whole error queue as one reply; FieldControlErrorMessage splits it.
            return Query("SYSTem:ERRor:ALL?");
        }

        /// <summary>
        /// Ramps the field of the instrument to the setpoint at the specified
        /// ramp rate.  This does not block until the field is settled.  If you
        /// need a blocking method, see <see cref="GoToField(PrisaDex.MLInfrastructure.Field)"/>.
        /// 
        /// If you set <seealso cref="FieldControlEnabled"/> to true while the
        /// field is ramping, the field controller will reevaluate its settle
        /// criteria and might not report IsFieldRamping is false until the
        /// new criteria is met.
        /// </summary>
        /// <param name="setPoint">The target field.</param>
        [Scriptable]
        public override void StartGoToField(Field setPoint)
        {
            // Guard order is connection, option, probe, then loop mode; the last check reads
            // FieldMode, which queries the instrument.
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();
            ThrowIfNoProbe();
            ThrowIfNotClosedLoopFieldMode();

            // The setter does the work: it writes the setpoint and, if the output is on, enters
            // Ramping.
            FieldSetPoint = setPoint;
        }

        /// <summary>
        /// Ramps the field of the instrument to the setpoint at the specified
        /// ramp rate.  This does not block until the field is settled.  If you
        /// need a blocking method, see <see cref="GoToField(PrisaDex.MLInfrastructure.Field, double)"/>.
        /// 
        /// If you set <seealso cref="FieldControlEnabled"/> to true while the
        /// field is ramping, the field controller will reevaluate its settle
        /// criteria and might not report IsFieldRamping is false until the
        /// new criteria is met.
        /// </summary>
        /// <param name="setPoint"></param>
        /// <param name="rampRate">The ramp rate in Gauss per second</param>
        [Scriptable]
        public override void StartGoToField(Field setPoint, double rampRate)
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();
            ThrowIfNoProbe();
            ThrowIfNotClosedLoopFieldMode();

            // The rate is treated as a field in the setpoint's unit and converted like one, so 10
            // with a gauss setpoint becomes 0.001 when the instrument is in tesla; a conversion
            // without a number writes 0.
            var rampRateAsUnits = new Field(rampRate, setPoint.Units);
            var rampRateInDeviceUnits = rampRateAsUnits.ConvertTo(FieldUnits);
            CurrentRampRate = rampRateInDeviceUnits.Value.GetValueOrDefault();

            FieldSetPoint = setPoint;
        }

        /// <summary>
        /// Ramps the field of the instrument to the setpoint at the specified
        /// ramp rate.  This method blocks until the field is settled.  If you
        /// need a non-blocking method, see
        /// <see cref="StartGoToField(PrisaDex.MLInfrastructure.Field)"/>.
        /// 
        /// If <seealso cref="FieldControlEnabled"/> is set to true while this
        /// method is running, this method will return immediately.
        /// </summary>
        /// <param name="setPoint"></param>
        /// <exception cref="InvalidOperationException">
        /// Instrument is not in closed loop field mode, the field control option is not installed, the
        /// probe is missing or the instrument is not connected.
        /// </exception>
        [Scriptable]
        public override void GoToField(Field setPoint)
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();
            ThrowIfNoProbe();
            ThrowIfNotClosedLoopFieldMode();
            if (FieldMode != FieldMode.ClosedLoop)
            {
                throw new InvalidOperationException("The teslameter must be in closed-loop field mode to GoToField");
            }

            if (setPoint?.Value == null)
            {
                throw new InvalidOperationException("Cannot ramp to a null field");
            }

            // The setpoint write and the polling loop run on a task while this thread blocks until
            // the task ends or is cancelled; the cleanup drops the settle criteria so the next
            // ramp selects them again.
            StartAndWaitForTask(token =>
                                {
                                    FieldSetPoint = setPoint;

                                    while (IsFieldRamping)
                                    {
                                        Log("==>Waiting for ramp", Category.Debug);
                                        // Both Delay and Wait observe the token, so a cancel ends
                                        // the loop within one poll interval.
                                        Task.Delay(TimeSpan.FromMilliseconds(DefaultStatusPollInterval), token).Wait(token);
                                    }
                                    Log("==>Ramp task done", Category.Debug);
                                },
                                () => { activeSettleCriteria = null; });

            

            Log("GoToField complete", Category.Info);
        }

        /// <summary>
        /// Ramps the field of the instrument to the setpoint at the specified
        /// ramp rate.  This method blocks until the field is settled.  If you
        /// need a non-blocking method, see
        /// <see cref="StartGoToField(PrisaDex.MLInfrastructure.Field, double)"/>.
        /// 
        /// If <seealso cref="FieldControlEnabled"/> is set to true while this
        /// method is running, this method will return immediately.
        /// </summary>
        /// <param name="setPoint"></param>
        /// <param name="rampRate"></param>
        /// <exception cref="InvalidOperationException">
        /// Instrument is not a closed loop field mode, the field control option is not installed, the
        /// probe is missing or the instrument is not connected.
        /// </exception>
        [Scriptable]
        public override void GoToField(Field setPoint, double rampRate)
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();
            ThrowIfNoProbe();
            ThrowIfNotClosedLoopFieldMode();
            if (FieldMode != FieldMode.ClosedLoop)
            {
                throw new InvalidOperationException("The teslameter must be in closed-loop field mode to GoToField");
            }
            if (setPoint?.Value == null)
            {
                throw new InvalidOperationException("Cannot ramp to a null field");
            }

            // The conversion runs before the task starts, so the FieldUnits query happens on the
            // calling thread.
            var rampRateAsUnits       = new Field(rampRate, setPoint.Units);
            var rampRateInDeviceUnits = rampRateAsUnits.ConvertTo(FieldUnits);

            StartAndWaitForTask(token =>
                                {
                                    // The rate is written inside the task just before the
                                    // setpoint, so both belong to the same cancellable work.
                                    CurrentRampRate = rampRateInDeviceUnits.Value.GetValueOrDefault();
                                    FieldSetPoint   = setPoint;

                                    while (IsFieldRamping)
                                    {
                                        Log("==>Waiting for ramp", Category.Debug);
                                        Task.Delay(TimeSpan.FromMilliseconds(DefaultStatusPollInterval), token).Wait(token);
                                    }

                                    Log("==>Ramp task done", Category.Debug);
                                },
                                () => { activeSettleCriteria = null; });

            Log("GoToField complete", Category.Info);
        }

        [Scriptable]
        public void StartGoToField(Field setPoint, double fieldSettleBandInGauss, double minimumAssertionTimeInSeconds, double settleTimeoutTimeInSeconds)
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();
            ThrowIfNoProbe();
            ThrowIfNotClosedLoopFieldMode();

            // Criteria stored here take precedence, because InitializeSettleCriteria keeps an
            // existing object. The band is added four times, so all four entries of the band list
            // hold the same value.
            activeSettleCriteria = new FieldSettleCriteria {
                SettleTimeoutTime                 = settleTimeoutTimeInSeconds,
                MinimumAssertionTime              = minimumAssertionTimeInSeconds,
                FieldSettleBandsInGauss = {
                                            fieldSettleBandInGauss,
                                            fieldSettleBandInGauss,
                                            fieldSettleBandInGauss,
                                            fieldSettleBandInGauss
                                         }
                                                                      };
            // Calls the one-argument overload, which repeats the guards and starts the ramp
            // without waiting.
            StartGoToField(setPoint);
        }

        [Scriptable]
        public void GoToField(Field setPoint, double fieldSettleBandInGauss, double minimumAssertionTimeInSeconds, double settleTimeoutTimeInSeconds)
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();
            ThrowIfNoProbe();
            ThrowIfNotClosedLoopFieldMode();

            // Same criteria as the non-blocking overload; the GoToField cleanup clears them when
            // the wait ends, so they apply to this one ramp.
            activeSettleCriteria = new FieldSettleCriteria {
                                                               SettleTimeoutTime                 = settleTimeoutTimeInSeconds,
                                                               MinimumAssertionTime              = minimumAssertionTimeInSeconds,
                                                               FieldSettleBandsInGauss = {
                                                                                             fieldSettleBandInGauss,
                                                                                             fieldSettleBandInGauss,
                                                                                             fieldSettleBandInGauss,
                                                                                             fieldSettleBandInGauss
                                                                                         }
                                                           };
            GoToField(setPoint);
        }

        /// <summary>
        /// Ramps the open loop output voltage of the field source to the setpoint at the specified
        /// ramp rate.  This does not block until the voltage is stable.
        /// </summary>
        /// <param name="voltageSetPointInVolts">The target voltage setpoint, in volts.</param>
        [Scriptable]
        public void StartGoToOpenLoopVoltage(double voltageSetPointInVolts)
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();
            ThrowIfNotOpenLoopFieldMode();

            // The setter repeats the open-loop check and then enters Ramping.
            OpenLoopVoltageSetPointInVolts = voltageSetPointInVolts;
        }

        /// <summary>
        /// Ramps the open loop output voltage of the field source to the setpoint at the specified
        /// ramp rate.  This method blocks until the voltage is stable.
        /// </summary>
        /// <param name="voltageSetPointInVolts">The target voltage setpoint, in volts.</param>
        [Scriptable]
        public void GoToOpenLoopVoltage(double voltageSetPointInVolts)
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();
            if (FieldMode != FieldMode.OpenLoop)
            {
                throw new InvalidOperationException("The teslameter must be in open-loop field mode to GoToOpenLoopVoltage");
            }

            // No settle-criteria cleanup is needed here, since the setter has already replaced the
            // criteria.
            StartAndWaitForTask(token =>
                                {
                                    OpenLoopVoltageSetPointInVolts = voltageSetPointInVolts;

                                    while (IsFieldRamping)
                                    {
                                        Log("==>Waiting for ramp", Category.Debug);
                                        Task.Delay(TimeSpan.FromMilliseconds(DefaultStatusPollInterval), token).Wait(token);
                                    }

                                    Log("==>Ramp task done", Category.Debug);
                                },
                                () => { });
        }

        public void ClearLinearizationCurve()
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();

            // ApplyLinearization calls this before loading new points.
            Write("CAL:OPTion:FCONTrol:LCLear");
        }

        public void SaveLinearizationCurve()
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();

            Write("CAL:OPTion:FCONTrol:LCURve:SAVE");
        }

        public void SetLinearizationCurveName(string curveName)
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();

            // Quotes inside the name are doubled for the quoted SCPI string, so My "A" is sent as
            // "My ""A""". A null name sends an empty quoted string.
            Write("CAL:OPTion:FCONTrol:LCURve:NAME \"" + curveName?.Replace("\"", "\"\"") + "\"");
        }

        public void AddLinearizationCurvePoint(double fieldInOersted, double voltageInVolts, double curvature)
        {
            ThrowIfNotConnected();
            ThrowIfNoFieldControl();

            // Three numbers, comma-separated and formatted invariantly: 100, 0.5 and 0 are sent as
            // POINt 100,0.5,0.
            Write(FormattableString.Invariant($"CAL:OPTion:FCONTrol:LCURve:POINt {fieldInOersted},{voltageInVolts},{curvature}"));
        }

        /// <summary>
        /// Passes straight through to the base query, exposed only through the interface.
        /// </summary>
        T IF71TeslameterDriver.Query<T>(string fmt, params object[] args) => base.Query<T>(fmt, args);

        #endregion


        #region Exposed Methods

        /// <summary>
        /// Pairs a text description with DoFinishOperations; the operation is created enabled on
        /// each call.
        /// </summary>
        public override InstrumentFinishOperation GetFinishOperation()
        {
            return new InstrumentFinishOperation(GetFinishOperationDescription(), DoFinishOperations)
            {
                InstrumentName = Name,
                IsEnabled = true
            };
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Inverse of ConvertInstrumentResponseToAnalogOutputSource. An unknown enum value throws
        /// instead of sending a default word.
        /// </summary>
        private static string ConvertAnalogOutputSourceToScpiParameter(AnalogOutputSource value)
        {
            string ret;
            switch (value)
            {
                case AnalogOutputSource.RawXAxisHallVoltage:
                    ret = "XRAW";
                    break;
                case AnalogOutputSource.RawYAxisHallVoltage:
                    ret = "YRAW";
                    break;
                case AnalogOutputSource.RawZAxisHallVoltage:
                    ret = "ZRAW";
                    break;
                case AnalogOutputSource.CorrectedXAxisField:
                    ret = "XCORrected";
                    break;
                case AnalogOutputSource.CorrectedYAxisField:
                    ret = "YCORrected";
                    break;
                case AnalogOutputSource.CorrectedZAxisField:
                    ret = "ZCORrected";
                    break;
                case AnalogOutputSource.CorrectedMagnitudeField:
                    ret = "MCORrected";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), @"Unknown analog output source value.");
            }
            return ret;
        }

        /// <summary>
        /// Accepts only the long forms TESLa and GAUSs, ignoring case; any other reply throws.
        /// </summary>
        private static FieldUnits ParseFieldUnitsResponse(string response)
        {
            if (response.Equals("TESLa", StringComparison.InvariantCultureIgnoreCase))
                return FieldUnits.Tesla;

            if (response.Equals("GAUSs", StringComparison.InvariantCultureIgnoreCase))
                return FieldUnits.Gauss;

            throw new InvalidOperationException("Invalid field units reported from instrument: \"" + response + "\"");
        }
        
        /// <summary>
        /// Runs the action on a pool task under a fresh token that CancelLongRunningProcesses can
        /// trip. The cleanup runs from the continuation when the action ends, or from the token
        /// registration when a cancel arrives, which also cancels the continuation. A failure in
        /// the action is rethrown as its first inner exception.
        /// </summary>
        private void StartAndWaitForTask(Action<CancellationToken> actionToPerform, Action cleanupAction)
        {
            try
            {
                using (cancellationTokenSource = new CancellationTokenSource())
                {
                    var token        = cancellationTokenSource.Token;
                    // The registration covers the cancelled path, where the continuation below
                    // does not run.
                    token.Register(cleanupAction);
                    var work = Task.Factory
                                   .StartNew(() =>
                                    {
                                        actionToPerform(token);
                                    }, token);
                    // The cleanup runs once the action has ended, whether it succeeded or failed.
                    var task = work.ContinueWith(_ => cleanupAction(), token);

                    // Throws OperationCanceledException when cancelled, which reaches the caller
                    // after the finally block.
                    task.Wait(token);

                    // A faulted action still completes its continuation without error, so the
                    // fault is surfaced here rather than by Wait.
                    if (work.Exception != null)
                    {
                        throw work.Exception.InnerExceptions.First();
                    }
                }
            }
            finally
            {
                // The source is disposed when the using block ends. Clearing the field, also when
                // the wait was cancelled or the action failed, stops a later cancel from touching
                // a disposed object.
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Runs the finish field ramp only when the settings ask for one; otherwise this does
        /// nothing.
        /// </summary>
        private void DoFinishOperations(CancellationToken cancellationToken)
        {
            if (F71Settings.ApplyFieldAtFinish)
            {
                // Cancelling the finish operation cancels the blocking ramp.
                cancellationToken.Register(CancelLongRunningProcesses);
                // Blocks until the finish field settles, so a meter in open-loop mode or without
                // the option makes the finish step throw.
                GoToField(F71Settings.FieldAtFinish);
            }
        }

        /// <summary>
        /// Builds the finish text; a finish field of 1000 G with a tesla preference reads as a ramp
        /// to 0.1 T.
        /// </summary>
        private string GetFinishOperationDescription()
        {
            var fieldAction = string.Empty;
            if (F71Settings.ApplyFieldAtFinish)
            {
                fieldAction += $"Ramp field to {F71Settings.FieldAtFinish.ConvertTo(userPreferences.PreferredFieldUnits)}";
            }

            if (string.IsNullOrEmpty(fieldAction))
                fieldAction = "No change to instrument";

            return fieldAction;
        }

        private void QueryOptionCard()
        {
            // Only an exact reply of 1 counts as the option being present.
            HasFieldControl = Query("CAL:OPTion?") == "1";
        }

        private void ThrowIfNoFieldControl()
        {
            if (HasFieldControl)
                return;

            throw new InvalidOperationException("The device " + Name + " (" + DriverName + ") cannot do this operation.  " +
                                                "The instrument does not have the field control option installed.");
        }

        private void ThrowIfNoProbe()
        {
            if (HasProbe)
                return;

            throw new InvalidOperationException("The device " + Name + " (" + DriverName + ") cannot do this operation.  " +
                                                "The instrument does not have a probe installed.");
        }

        /// <summary>
        /// Reads FieldMode, so it needs the option and may refresh the enable cache.
        /// </summary>
        private void ThrowIfNotOpenLoopFieldMode()
        {
            if (FieldMode == FieldMode.OpenLoop)
                return;

            throw new InvalidOperationException("The device " + Name + " (" + DriverName + ") cannot do this operation.  " +
                                                "The instrument is not set to Open Loop Field Mode.");
        }

        private void ThrowIfNotClosedLoopFieldMode()
        {
            if (FieldMode == FieldMode.ClosedLoop)
                return;

            throw new InvalidOperationException("The device " + Name + " (" + DriverName + ") cannot do this operation.  " +
                                                "The instrument is not set to Closed Loop Field Mode.");
        }

        /// <summary>
        /// Each channel gets the driver name, its key, a display label, a data type and the same
        /// final argument, and is added to DataChannels under its key. The full set is handed to
        /// the data feed engine at the end.
        /// </summary>
        private void InstantiateDataChannels()
        {
            // Add Empty data channels
            FieldMagnitudeDataChannel = new DataChannel(Name,
                                                        FieldMagnitudeDataChannelName,
                                                        "Field magnitude",
                                                        DataType.Double,
                                                        500);
            DataChannels.Add(FieldMagnitudeDataChannel.ChannelName, FieldMagnitudeDataChannel);

            FieldXDataChannel = new DataChannel(Name,
                                                FieldXDataChannelName,
                                                FieldXDataChannelName,
                                                DataType.Double,
                                                500);
            DataChannels.Add(FieldXDataChannel.ChannelName, FieldXDataChannel);

            FieldYDataChannel = new DataChannel(Name,
                                                FieldYDataChannelName,
                                                FieldYDataChannelName,
                                                DataType.Double,
                                                500);
            DataChannels.Add(FieldYDataChannel.ChannelName, FieldYDataChannel);

            FieldZDataChannel = new DataChannel(Name,
                                                FieldZDataChannelName,
                                                FieldZDataChannelName,
                                                DataType.Double,
                                                500);
            DataChannels.Add(FieldZDataChannel.ChannelName, FieldZDataChannel);

            FieldControlStateDataChannel = new DataChannel(Name,
                                                           FieldControlStateDataChannelName,
                                                           "Field control state",
                                                           DataType.String,
                                                           500);
            DataChannels.Add(FieldControlStateDataChannel.ChannelName, FieldControlStateDataChannel);

            FieldSetpointDataChannel = new DataChannel(Name,
                                                       FieldSetpointDataChannelName,
                                                       "Field setpoint",
                                                       DataType.Double,
                                                       500);
            DataChannels.Add(FieldSetpointDataChannel.ChannelName, FieldSetpointDataChannel);

            TemperatureDataChannel = new DataChannel(Name,
                                                     TemperatureDataChannelName,
                                                     TemperatureDataChannelName,
                                                     DataType.Temperature,
                                                     500);
            DataChannels.Add(TemperatureDataChannel.ChannelName, TemperatureDataChannel);

            FrequencyDataChannel = new DataChannel(
                Name,
                FrequencyDataChannelName,
                FrequencyDataChannelName,
                DataType.Int,
                500);
            DataChannels.Add(FrequencyDataChannel.ChannelName, FrequencyDataChannel);

            ManualRangeDataChannel = new DataChannel(Name,
                                                     ManualRangeDataChannelName,
                                                     "Manual range",
                                                     DataType.Double,
                                                     500);
            DataChannels.Add(ManualRangeDataChannel.ChannelName, ManualRangeDataChannel);
            dataFeedEngine.AddRange(DataChannels.Values);
        }

        /// <summary>
        /// The reply is the mode word and one or two limits: OVER,1.5 gives a lower limit only, and
        /// BETWEEN,0.1,0.5 gives both. Limits carry LastFieldUnits.
        /// </summary>
        private QualifierThreshold QueryQualifierThreshold()
        {
            var response    = Query("SENSe:QUALifier:THReshold?");
            var responses   = response.Split(',');
            // Fewer than two or more than three parts is rejected before any lookup.
            if (responses.Length < 2 || responses.Length > 3)
            {
                throw new InstrumentCommunicationException(Name,
                                                            "Unexpected response to the SENSe:QUALifier:THReshold? query. Response = \"" +
                                                            response + "\".");
            }

            // The mode word has to match a key exactly, since the dictionary uses the default
            // case-sensitive comparer.
            var mode = qualifierModes[responses[0]];

            double temp;
            // AllowThousands accepts group separators, and the invariant culture fixes comma
            // grouping and a point as the decimal mark.
            if (!double.TryParse(responses[1], System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out temp))
            {
                throw new InstrumentCommunicationException(Name,
                                                            "Unexpected response to the SENSe:QUALifier:THReshold? query. Response = \"" +
                                                            responses[1] + "\".");
            }
            if (responses.Length == 2)
            {
                return new QualifierThreshold(mode, new Field(temp, LastFieldUnits), null);
            }

            if (!double.TryParse(responses[2], System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var temp2))
            {
                throw new InstrumentCommunicationException(Name,
                                                            "Unexpected response to the SENSe:QUALifier:THReshold? query. Response = \"" +
                                                            responses[2] + "\".");
            }
            return new QualifierThreshold(mode, new Field(temp, LastFieldUnits), new Field(temp2, LastFieldUnits));
        }

        /// <summary>
        /// The value object validates itself; only its first error is reported.
        /// </summary>
        private void SetQualifierThreshold(QualifierThreshold value)
        {
            if (!value.ValidationResult.IsValid)
            {
                throw new ArgumentException($"Qualifier threshold is invalid. {value.ValidationResult.Errors[0]}");
            }

            // Reverse lookup from enum to mode word by scanning qualifierModes.
            var mode = qualifierModes.FirstOrDefault(kvp => kvp.Value == value.ThresholdMode).Key;
            var lower = value.LowerThresholdField.Value?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Over and Under send one limit; every other mode sends two, for example
            // BETWEEN,0.1,0.5. Limits go out as bare numbers, so callers convert them to the
            // instrument's unit first, as ApplySettings does.
            if (value.ThresholdMode == QualifierThresholdMode.Over || value.ThresholdMode == QualifierThresholdMode.Under)
            {
                Write($"{QualifierThresholdScpi} {mode},{lower}");
            }
            else
            {
                var upper = value.UpperThresholdField.Value?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Write($"{QualifierThresholdScpi} {mode},{lower},{upper}");
            }
        }

        /// <summary>
        /// Matches only the long forms, ignoring case; any other reply throws with the reply in the
        /// message.
        /// </summary>
        private AnalogOutputSource ConvertInstrumentResponseToAnalogOutputSource(string stringResponse)
        {
            if (stringResponse.Equals("XRAW", StringComparison.InvariantCultureIgnoreCase))
                return AnalogOutputSource.RawXAxisHallVoltage;
            if (stringResponse.Equals("YRAW", StringComparison.InvariantCultureIgnoreCase))
                return AnalogOutputSource.RawYAxisHallVoltage;
            if (stringResponse.Equals("ZRAW", StringComparison.InvariantCultureIgnoreCase))
                return AnalogOutputSource.RawZAxisHallVoltage;
            if (stringResponse.Equals("XCORrected", StringComparison.InvariantCultureIgnoreCase))
                return AnalogOutputSource.CorrectedXAxisField;
            if (stringResponse.Equals("YCORrected", StringComparison.InvariantCultureIgnoreCase))
                return AnalogOutputSource.CorrectedYAxisField;
            if (stringResponse.Equals("ZCORrected", StringComparison.InvariantCultureIgnoreCase))
                return AnalogOutputSource.CorrectedZAxisField;
            if (stringResponse.Equals("MCORrected", StringComparison.InvariantCultureIgnoreCase))
                return AnalogOutputSource.CorrectedMagnitudeField;

            throw new InstrumentCommunicationException(Name,
                                                        "Unexpected response to the SOURce:AOUT? query. Response = \"" + stringResponse +
                                                        "\".");
        }

        /// <summary>
        /// Pushes every setting whose Apply flag is set, in a fixed order. Units come first because
        /// later field values are converted to LastFieldUnits. Measurement settings follow, then
        /// control settings only with the option card, then analog output, digital I/O and
        /// qualifier settings.
        /// </summary>
        private void ApplySettings()
        {
            var errorMask = ScpiUtilities.StandardEventStatusRegister.CommandExecutionError;
            // Enables the command execution error bit in the event status enable mask;
            // HasFieldControlError tests the same bit.
            Write("*ESE " + (int)errorMask);

            if (F71Settings.ApplyFieldUnits)
                FieldUnits = F71Settings.FieldUnits;
            else if (IsSimulated)
            {
                // Even without applying a unit, LastFieldUnits is synced from the simulator or the
                // instrument, so the conversions below are right.
                LastFieldUnits = Simulator.FieldUnits;
            }
            else
            {
                var response = Query(FieldUnitsScpi + "?");
                LastFieldUnits = ParseFieldUnitsResponse(response);
            }

            if (F71Settings.ApplyMeasurementMode)
                MeasurementMode = F71Settings.MeasurementMode;

            if (F71Settings.ApplyAveragingWindow)
                MeasurementAveragingCount = F71Settings.AveragingWindow;

            if (F71Settings.ApplyCryogenicOperationEnabled)
                CryogenicOperationEnabled = F71Settings.CryogenicOperationEnabled;

            // Converted to LastFieldUnits, which matches the instrument's unit after the block
            // above.
            if (F71Settings.ApplyMeasurementRange)
                ManualRange = F71Settings.MeasurementRange.ConvertTo(LastFieldUnits);

            if (F71Settings.ApplyAutoRangeEnabled)
                AutoRangeEnabled = F71Settings.AutoRangeEnabled;

            if (F71Settings.ApplyRelativeBaseline)
                RelativeBaseline = F71Settings.RelativeBaseline.ConvertTo(LastFieldUnits);

            if (F71Settings.ApplyTemperatureCompensationSource)
                TemperatureCompensationSource = F71Settings.TemperatureCompensationSource;

            if (F71Settings.ApplyManualCompensationTemperature)
                ManualCompensationTemperatureInCelsius = F71Settings.ManualCompensationTemperatureInCelsius;

            if (F71Settings.ApplyFrequencyCompensationEnabled)
                FrequencyCompensationEnabled = F71Settings.FrequencyCompensationEnabled;

            if (F71Settings.ApplyHighFrequencyModeFilterEnabled)
                HighFrequencyModeFilterEnabled = F71Settings.HighFrequencyModeFilterEnabled;

            if (F71Settings.ApplyHighFrequencyModeFilterType)
                HighFrequencyModeFilterType = F71Settings.HighFrequencyModeFilterType;

            if (F71Settings.ApplyLowPassFilterCutoffFrequency)
                LowPassFilterCutoffFrequency = F71Settings.LowPassFilterCutoffFrequency;

            if (F71Settings.ApplyHighPassFilterCutoffFrequency)
                HighPassFilterCutoffFrequency = F71Settings.HighPassFilterCutoffFrequency;

            if (F71Settings.ApplyBandPassFilterCenterFrequency)
                BandPassFilterCenterFrequency = F71Settings.BandPassFilterCenterFrequency;

            // Control settings throw without field control, so a meter without the option card
            // skips them.
            if (HasFieldControl)
            {
                if (F71Settings.IsCustomConfiguration)
                {
                    ApplyCustomControlConfiguration();
                }
                else
                {
                    ApplyPreDefinedControlConfiguration();
                }
            }

            if (F71Settings.ApplyAnalogOutputSource)
                AnalogOutputSource = F71Settings.AnalogOutputSource;

            // The stored scale factor is relative to the settings' field unit and is converted by
            // Field.ConvertUnitsPerField to LastFieldUnits; these differ when ApplyFieldUnits is
            // off.
            if (F71Settings.ApplyAnalogOutputScaleFactor)
                AnalogOutputScaleFactor = Field.ConvertUnitsPerField(F71Settings.AnalogOutputScaleFactor, F71Settings.FieldUnits, LastFieldUnits);

            if (F71Settings.ApplyAnalogOutputBaseline)
                AnalogOutputBaseline = F71Settings.AnalogOutputBaseline.ConvertTo(LastFieldUnits);

            if (F71Settings.ApplyDigitalInput1Function)
                DigitalInput1Function = F71Settings.DigitalInput1Function;

            if (F71Settings.ApplyDigitalInput2Function)
                DigitalInput2Function = F71Settings.DigitalInput2Function;

            if (F71Settings.ApplyDigitalOutput1Function)
                DigitalOutput1Function = F71Settings.DigitalOutput1Function;

            if (F71Settings.ApplyDigitalOutput2Function)
                DigitalOutput2Function = F71Settings.DigitalOutput2Function;

            if (F71Settings.ApplyQualifierEnabled)
                QualifierEnabled = F71Settings.QualifierEnabled;

            // The limits are converted before writing, because SetQualifierThreshold sends bare
            // numbers.
            if (F71Settings.ApplyQualifierThreshold)
                QualifierThreshold = F71Settings.QualifierThreshold.ConvertTo(LastFieldUnits);

            if (F71Settings.ApplyQualifierLatchEnabled)
                QualifierLatchEnabled = F71Settings.QualifierLatchEnabled;
        }

        /// <summary>
        /// Applies each custom control value whose Apply flag is set, then the tick interval, then
        /// the field mode.
        /// </summary>
        private void ApplyCustomControlConfiguration()
        {
            Log("Applying custom control configuration", Category.Debug);

            if (F71Settings.ApplyCustomGain)
                Gain = F71Settings.CustomGain;

            if (F71Settings.ApplyCustomIntegral)
                Integral = F71Settings.CustomIntegral;

            if (F71Settings.ApplyVoltageLimit)
                VoltageLimit = F71Settings.VoltageLimitInVolts;

            if (F71Settings.ApplySlewRate)
                SlewRateLimit = F71Settings.SlewRateInVoltsPerSecond;

            if (F71Settings.ApplyRampRate)
            {
                var rampRate = F71Settings.RampRate.ConvertTo(LastFieldUnits);
                Log($"Convert and set ramp rate from {F71Settings.RampRate} to {rampRate}", Category.Debug);
                CurrentRampRate = rampRate.Value.GetValueOrDefault();
            }

            // The tick interval is also the time base for settling. With 100 ms ticks and a 2 s
            // minimum assertion time, success comes on the 22nd consecutive in-band tick, the
            // first whose 2.1 s exceeds 2.
            timer.Interval = TimeSpan.FromMilliseconds(F71Settings.TimeConstantInMilliseconds);

            // Field mode goes last, after gains, limits and ramp rate are in place.
            if (F71Settings.ApplyFieldMode)
                FieldMode = F71Settings.FieldMode;
        }

        /// <summary>
        /// Applies gains, limits and ramp rate from the predefined configuration, then reloads the
        /// linearization curve; it returns early when no configuration is cached.
        /// </summary>
        private void ApplyPreDefinedControlConfiguration()
        {
            Log("Applying pre-defined control configuration", Category.Debug);

            if (controlConfiguration == null)
                return;

            // A missing value leaves the instrument's present gain or integral in place.
            if (controlConfiguration.Gain.HasValue)
                Gain = controlConfiguration.Gain.Value;

            if (controlConfiguration.Integral.HasValue)
                Integral = controlConfiguration.Integral.Value;

            // Voltage and slew limits come from the settings even here, not from the
            // configuration.
            if (F71Settings.ApplyVoltageLimit)
                VoltageLimit = F71Settings.VoltageLimitInVolts;

            if (F71Settings.ApplySlewRate)
                SlewRateLimit = F71Settings.SlewRateInVoltsPerSecond;

            if (controlConfiguration.MaxRampRateInGaussPerSecond != null)
            {
                // A 100 G/s maximum becomes 0.01 when the instrument is in tesla.
                var rampRate = Field.Gauss(controlConfiguration.MaxRampRateInGaussPerSecond).ConvertTo(LastFieldUnits);
                Log($"Convert and set ramp rate from {controlConfiguration.MaxRampRateInGaussPerSecond} Gauss to {rampRate}", Category.Debug);

                CurrentRampRate = rampRate.Value.GetValueOrDefault();
            }

            // Tells bindings to re-read MaximumFieldSetpoint; that property still reads its limit
            // from the settings.
            if (controlConfiguration.MaxFieldSetpointInGauss != null)
                RaisePropertyChanged(nameof(MaximumFieldSetpoint));

            ApplyLinearization();
        }

        /// <summary>
        /// Turns the output off, clears the instrument's curve, loads and saves the configured
        /// points, and ends in closed-loop mode.
        /// </summary>
        private void ApplyLinearization()
        {
            // Disabled switches the output off through FieldControlEnabled without changing the
            // loop mode, so the curve is replaced while nothing is driven.
            FieldMode = FieldMode.Disabled;
            LinearizationEnabled = false;

            ClearLinearizationCurve();

            // With no points, the curve stays cleared and linearization stays off.
            if (controlConfiguration.Linearization != null)
            {
                SetLinearizationCurveName("Correction");

                foreach (var linearizationPoint in controlConfiguration.Linearization)
                {
                    AddLinearizationCurvePoint(linearizationPoint.FieldInOersted,
                                               linearizationPoint.VoltageInVolts,
                                               linearizationPoint.Curvature);
                }

                SaveLinearizationCurve();
                LinearizationEnabled = true;
            }

            // Any mode other than Disabled also enables the output, so the connect sequence leaves
            // closed-loop control running.
            FieldMode = FieldMode.ClosedLoop;
        }

        private void FieldPlatformConfigurationUtilityNavigationComplete(IUtilityTemplate obj)
        {
            F71FieldPlatformUtilityViewModel.UtilityTemplate = obj;
        }

        /// <summary>
        /// An unknown reply throws, with the command text in the message.
        /// </summary>
        private DigitalInputFunction QueryDigitalInputFunction(int digitalInput)
        {
            var cmd = $"DIGital:INPut{digitalInput}:FUNCtion?";
            var response = Query(cmd);
            if (response.Equals(DigitalIOFunctionManualScpi, StringComparison.InvariantCultureIgnoreCase))
                return DigitalInputFunction.Manual;

            if (response.Equals(DigitalInputFunctionResetMaxAndMinScpi, StringComparison.InvariantCultureIgnoreCase))
                return DigitalInputFunction.ResetMaximumAndMinimumHoldValues;

            if (response.Equals(DigitalInputFunctionTareScpi, StringComparison.InvariantCultureIgnoreCase))
                return DigitalInputFunction.Tare;

            if (response.Equals(DigitalInputFunctionLatchResetScpi, StringComparison.InvariantCultureIgnoreCase))
                return DigitalInputFunction.QualifierLatchReset;

            throw new InstrumentCommunicationException(Name, $"Invalid response to the {cmd} query. Response = {response}.");
        }

        private void SetDigitalInputFunction(int digitalInput, DigitalInputFunction value)
        {
            // Manual is the fallback for any value not matched below.
            var cmd = DigitalIOFunctionManualScpi;
            if (value == DigitalInputFunction.ResetMaximumAndMinimumHoldValues)
                cmd = DigitalInputFunctionResetMaxAndMinScpi;

            if (value == DigitalInputFunction.Tare)
                cmd = DigitalInputFunctionTareScpi;

            if (value == DigitalInputFunction.QualifierLatchReset)
                cmd = DigitalInputFunctionLatchResetScpi;

            Write($"DIGital:INPut{digitalInput}:FUNCtion {cmd}");
        }

        private DigitalOutputFunction QueryDigitalOutputFunction(int digitalOutput)
        {
            var cmd = $"DIGital:OUTPut{digitalOutput}:FUNCtion?";
            var response = Query(cmd);
            if (response.Equals(DigitalIOFunctionManualScpi, StringComparison.InvariantCultureIgnoreCase))
                return DigitalOutputFunction.Manual;

            if (response.Equals(DigitalOutputFunctionFieldControlRampingScpi, StringComparison.InvariantCultureIgnoreCase))
                return DigitalOutputFunction.FieldControlRamping;

            if (response.Equals(DigitalOutputFunctionQualifierScpi, StringComparison.InvariantCultureIgnoreCase))
                return DigitalOutputFunction.Qualifier;

            throw new InstrumentCommunicationException(Name, $"Invalid response to the {cmd} query. Response = {response}.");
        }

        private void SetDigitalOutputFunction(int digitalOutput, DigitalOutputFunction value)
        {
            // Manual is the fallback here too.
            var cmd = DigitalIOFunctionManualScpi;
            if (value == DigitalOutputFunction.FieldControlRamping)
                cmd = DigitalOutputFunctionFieldControlRampingScpi;

            if (value == DigitalOutputFunction.Qualifier)
                cmd = DigitalOutputFunctionQualifierScpi;

            Write($"DIGital:OUTPut{digitalOutput}:FUNCtion {cmd}");
        }

        /// <summary>
        /// *OPC? is appended, so a good reply is "value;1". Anything other than exactly two parts
        /// gives NaN.
        /// </summary>
        private Field QueryField(string fmt, params object[] args)
        {
            fmt += ";*OPC?";

            // The format runs after the suffix is added, using the invariant culture; the calls in
            // this class pass finished commands with no placeholders.
            var cmd = string.Format(System.Globalization.CultureInfo.InvariantCulture, fmt, args);
            var response = Query(cmd);
            var values = response.Split(';');
            // The number is labelled with LastFieldUnits, so a reply of 12.3;1 becomes 12.3 in
            // whatever unit that cache holds.
            return values.Length != 2 ? new Field(double.NaN, LastFieldUnits) : new Field(double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture), LastFieldUnits);
        }
        #endregion

        #region Event Handlers
        private void Timer_OnTick(object sender, EventArgs e)
        {
            // There are some issues when the field is ramping. The current theory is that
            // a fresh Timer_OnTick event fires before the previous one completes and we start
            // stomping on calls midway. For now the effort is to allow queued requests to indeed
            // queue/wait until the issues are better understood.
            if (!refreshResetEvent.IsSet)
                return;
            // Checked after the event is cleared, so a tick that begins while disconnected still
            // sets the event again in the finally block.
            refreshResetEvent.Reset();
            try
            {
                if (!base.Connected)
                    return;

                // Polling the output state on each tick lets changes made outside the driver start
                // or end a ramp cycle.
                if (HasProbe && HasFieldControl)
                    UpdateStoredEnableFieldControl();

                // Ramping, Settling and Fault states need per-tick status polling. Off and
                // OK only refresh the data channels, and only on every second tick.
                switch (storedFieldControlState)
                {
                    case FieldControlState.Ramping:
                    case FieldControlState.Settling:
                    case FieldControlState.Fault:
                        ExecuteRampingSettlingTimerTick();
                        break;
                    case FieldControlState.Off:
                    case FieldControlState.OK:
                        ExecuteOkOrOffTimerTick();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception exception)
            {
                // The failure is shown in the monitor pane and swallowed, so one failed refresh
                // does not stop later ticks.
                monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "F71 refresh error");
            }
            finally
            {
                // Set again on every path, so a failed tick blocks neither later ticks nor the
                // disconnect wait.
                refreshResetEvent.Set();
            }
        }

        /// <summary>
        /// Compares the given or read-back enable state with the cache and acts only on a change:
        /// off during a ramp ends it, and on starts a Ramping cycle with criteria. skipSettle
        /// updates the cache and raises the notice without either.
        /// </summary>
        private void UpdateStoredEnableFieldControl(bool? value = null, bool skipSettle = false)
        {
            ThrowIfNoFieldControl();

            // The default of true is replaced by the read-back whenever no value was passed.
            var valueSet = value ?? true;
            if (value == null)
            {
                if (IsSimulated)
                {
                    valueSet = Simulator.FieldMode != FieldMode.Disabled;
                }
                else
                {
                    valueSet = ScpiUtilities.FromScpi(Query("SOURce:FIELd:STATe?"));
                }
            }

            // An unchanged state does nothing further, so repeated polling costs only the query.
            if (valueSet == storedFieldControlEnabled)
                return;

            storedFieldControlEnabled = valueSet;
            RaisePropertyChanged(nameof(FieldControlEnabled));

            if (skipSettle)
                return;

            // Turning off while idle changes only the cache.
            if (!valueSet && isFieldRamping)
            {
                StopFieldRamp();
            }
            else if (valueSet)
            {
                InitializeSettleCriteria();
                isFieldRamping = true;
                UpdateStoredFieldControlState(FieldControlState.Ramping);
            }
        }

        /// <summary>
        /// This runs in the Ramping, Settling and Fault states. Ramping waits for the
        /// RampDone status bit, or the simulator flag, then moves to Settling. Settling
        /// evaluates the settle criteria on each tick.
        /// </summary>
        private void ExecuteRampingSettlingTimerTick()
        {
            // The probe state is refreshed first, since the field reads below depend on HasProbe
            // elsewhere.
            UpdateProbeStatus();
            // Reading FieldControlState sends *ESR? and reports Fault if a command execution error
            // was latched since the last read.
            var localFieldControlState = FieldControlState;
            if (localFieldControlState == FieldControlState.Ramping || localFieldControlState == FieldControlState.Fault)
            {
                var operationStatus = OperationStatus;
                if (localFieldControlState == FieldControlState.Fault)
                {
                    // A fault while the instrument is ranging is ignored and the stored state used
                    // instead, so a range change during a ramp does not end it.
                    if (operationStatus.HasFlag(OperationStatusRegister.Ranging))
                    {
                        localFieldControlState = storedFieldControlState;
                        Log("Ignoring ranging error", Category.Debug);
                    }
                    else
                    {
                        Log($"Stopping ramp with operation status {operationStatus}", Category.Error);
                        // Any other fault ends the ramp and returns to OK; StopFieldRamp also
                        // drops the criteria.
                        StopFieldRamp();
                    }
                }
                if (localFieldControlState == FieldControlState.Ramping)
                {
                    Log("Ramping", Category.Debug);
                    UpdateFieldDataChannels();
                    UpdateOtherDataChannels();

                    // In Simulator mode, we never get ramp completed bit in the Operation status.
                    if (IsSimulated ? Simulator.IsRampCompleted : operationStatus.HasFlag(OperationStatusRegister.RampDone))
                    {
                        // In hardware mode, RampDone comes from the condition register read above,
                        // so it reflects the present state rather than a latched event.
                        Log("Ramp Done", Category.Info);
                        // Settle setup runs before the state change, so the first Settling
                        // evaluation already has the setpoint and band.
                        PrepareForSettle();
                        UpdateStoredFieldControlState(FieldControlState.Settling);
                    }
                }
            }
            // Checked against the stored state, so the tick that sees RampDone also runs the first
            // settle evaluation.
            if (storedFieldControlState == FieldControlState.Settling)
            {
                UpdateSettleStatus();
            }
        }

        /// <summary>
        /// Skips every other call, so with the default 500 ms interval the channels refresh once a
        /// second. On the working tick, LastFieldUnits is resynced from the instrument.
        /// </summary>
        private void ExecuteOkOrOffTimerTick()
        {
            if (!executeOkTimerTick)
            {
                executeOkTimerTick = true;
                return;
            }

            // This unconditional resync corrects LastFieldUnits after a unit change made outside
            // the driver.
            LastFieldUnits = FieldUnits;

            UpdateProbeStatus();
            // Field channels need a probe; the other channels are refreshed regardless.
            if (HasProbe)
                UpdateFieldDataChannels();

            UpdateOtherDataChannels();
            executeOkTimerTick = false;
        }

        /// <summary>
        /// Checks the operation status of the instrument to see if the probe is connected.  Updates
        /// internal logic accordingly.
        /// </summary>
        private void UpdateProbeStatus()
        {
            var previousHasProbeStatus = HasProbe;
            // The NoProbe bit set means no probe; any reading with that bit clear counts as a
            // probe present.
            HasProbe = (OperationStatus & OperationStatusRegister.NoProbe) == 0;
            if (previousHasProbeStatus != HasProbe)
            {
                // HasProbe is an auto-property, so its change notice is raised here by hand.
                RaisePropertyChanged(nameof(HasProbe));
            }
        }

        private void PrepareForSettle()
        {
            // With settling disabled nothing is captured; UpdateSettleStatus then ends the ramp on
            // the first Settling evaluation.
            if (IsSettleDisabled())
                return;

            settleTimeoutIterationCount = 0;
            minimumAssertionTimeIterationCount = 0;

            StoreSetpointValue();
            GetSettleBandIndex();
        }

        private void StoreSetpointValue()
        {
            // Reads the setpoint back from the instrument and converts it, so 0.1 T is stored as
            // 1000 G.
            var fieldSetpointInGauss = FieldSetPoint.ConvertTo(FieldUnits.Gauss);
            if (fieldSetpointInGauss.Value == null)
            {
                throw new OperationFailedException("Invalid field setpoint value.");
            }

            settleSetpointInGauss = fieldSetpointInGauss.Value.Value;
        }

        /// <summary>
        /// Maps the measurement range to a band index by counting decades from a reference range,
        /// taking the absolute value and truncating. In gauss, 3500 G gives |1 - 3| = 2, 350 G
        /// gives 3, and 1000 G gives |0.456 - 3| = 2.544, truncated to 2.
        /// </summary>
        private void GetSettleBandIndex()
        {
            var fieldUnits = FieldUnits;
            var manualRange = ManualRange;
            if (manualRange.Value != null)
            {
                switch (fieldUnits)
                {
                    case FieldUnits.Gauss:
                        // Interpolated from F71 manual.  Final value chosen to alias similar curve elsewhere
                        settleRangeIndex = (int)Math.Abs(Math.Log10(manualRange.Value.Value / 350) - 3);
                        break;
                    case FieldUnits.Oersted:
                        throw new NotSupportedException("Field unit not supported.");
                    // The tesla reference equals the gauss one, so 0.35 T gives index 2, just as
                    // 3500 G does.
                    case FieldUnits.Tesla:
                        // Based on F41 manual, 2019-10-29.
                        // Converted 350 G value to 0.035 T, taken from described example in 2.4.11.
                        settleRangeIndex = (int)Math.Abs(Math.Log10(manualRange.Value.Value / 0.035) - 3);
                        break;
                    case FieldUnits.AmpsPerMeter:
                        throw new NotSupportedException("Field unit not supported.");
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                throw new OperationFailedException("Invalid range value.");
            }
            // Read once into a local, since the GoToField cleanup can null the field from another
            // thread.
            var settleCriteria = activeSettleCriteria;
            if (settleCriteria != null)
                Log($"For range, {manualRange}, settle band = {settleCriteria.GetFieldSettleBandInGauss(settleRangeIndex)}", Category.Debug);
        }

        /// <summary>
        /// Settling is off when there are no criteria, or when either time is zero by
        /// MathHelper.AreEqual; the ramp then ends at the ramp-done bit.
        /// </summary>
        private bool IsSettleDisabled()
        {
            var settleCriteria = activeSettleCriteria;
            return (settleCriteria == null) || MathHelper.AreEqual(settleCriteria.SettleTimeoutTime, 0) ||
                   MathHelper.AreEqual(settleCriteria.MinimumAssertionTime, 0);
        }

        private void UpdateSettleStatus()
        {
            if (IsSettleDisabled())
            {
                Log("Settle disabled.", Category.Debug);
                StopFieldRamp();
                return;
            }

            // The measured magnitude, which also goes to the channels when the pane is live, is
            // converted to gauss to match the stored setpoint and the bands.
            var field = UpdateFieldDataChannels().ConvertTo(FieldUnits.Gauss);
            if (field.Value != null)
            {
                DoUpdateSettleStatus(field.Value.Value);
            }
            else
            {
                throw new InvalidOperationException("Invalid field value.");
            }
            UpdateOtherDataChannels();
        }


        /// <summary>
        /// One settle step per tick, with the timeout tested first. With 500 ms ticks and a 10 s
        /// timeout, the elapsed time is 0.5 × count, so the 22nd evaluation (count 21, 10.5 s)
        /// stops the ramp. Otherwise, leaving the band resets the assertion count, and staying in
        /// it past the minimum assertion time ends the ramp as settled.
        /// </summary>
        private void DoUpdateSettleStatus(double fieldInGauss)
        {
            var settleCriteria = activeSettleCriteria;
            // Null means StopFieldRamp or the GoToField cleanup already ran since the last tick.
            if (settleCriteria == null)
            {
                Log("DoUpdateSettleStatus exiting, field already settled", Category.Debug);
                return;
            }

            Log("Settle iteration: " + settleTimeoutIterationCount, Category.Debug);

            // The post-increment makes the first evaluation measure 0 s.
            if (((timer.Interval.TotalMilliseconds*settleTimeoutIterationCount++)/1000.0) > settleCriteria.SettleTimeoutTime)
            {
                Log($"Settle timeout (field = {fieldInGauss} G).", Category.Debug);
                StopFieldRamp();
            }
            else if (Math.Abs(settleSetpointInGauss - fieldInGauss) > settleCriteria.GetFieldSettleBandInGauss(settleRangeIndex))
            {
                Log($"Field out of settle band (field = {fieldInGauss} G). Reset minimum assertion time.", Category.Debug);
                minimumAssertionTimeIterationCount = 0;
            }
            else
            {
                // With 500 ms ticks and a 2 s assertion time, the sixth consecutive in-band tick
                // (count 5, 2.5 s) is the first over 2 and ends the ramp.
                var assertionTime = (timer.Interval.TotalMilliseconds*minimumAssertionTimeIterationCount++)/1000.0;
                if (assertionTime <= settleCriteria.MinimumAssertionTime)
                {
                    Log($"Field in settle band (field = {fieldInGauss} G). Assertion time = {assertionTime}.", Category.Debug);
                }
                else
                {
                    Log($"Settle successful (field = {fieldInGauss} G).", Category.Debug);
                    // Timeout and success both end in StopFieldRamp; only the log tells them
                    // apart.
                    StopFieldRamp();
                }
            }
        }

        /// <summary>
        /// Returns the magnitude whether or not the pane is live, so settling works without a
        /// monitor pane.
        /// </summary>
        private Field UpdateFieldDataChannels()
        {
            Field fieldMagnitude;
            // GetFields throws in high-frequency mode, so that mode reads the magnitude alone
            // through Field.
            if (MeasurementMode == MeasurementMode.HighFrequency)
            {
                fieldMagnitude = Field;
                if (MonitorPaneEnabled)
                {
                    FieldMagnitudeDataChannel.UpdateCurrentValue(fieldMagnitude);
                }
            }
            else
            {
                var fieldsCache = GetFields();
                if (fieldsCache == null)
                {
                    throw new OperationFailedException("An error occurred while communicating with the instrument.");
                }
                fieldMagnitude = fieldsCache.Magnitude;
                if (MonitorPaneEnabled)
                {
                    FieldMagnitudeDataChannel.UpdateCurrentValue(fieldMagnitude);
                    FieldXDataChannel.UpdateCurrentValue(fieldsCache.X);
                    FieldYDataChannel.UpdateCurrentValue(fieldsCache.Y);
                    FieldZDataChannel.UpdateCurrentValue(fieldsCache.Z);
                }
            }
            return fieldMagnitude;
        }

        /// <summary>
        /// Every value here is a separate instrument query, so this dominates the cost of a
        /// refresh.
        /// </summary>
        private void UpdateOtherDataChannels()
        {
            if (HasFieldControl && HasProbe)
            {
                FieldControlStateDataChannel.UpdateCurrentValue(storedFieldControlState);
                FieldSetpointDataChannel.UpdateCurrentValue(FieldSetPoint);
            }
            TemperatureDataChannel.UpdateCurrentValue(Temperature);
            // Frequency is read only in AC and high-frequency modes.
            if (MeasurementMode != MeasurementMode.Dc)
            {
                FrequencyDataChannel.UpdateCurrentValue(Frequency);
            }
            ManualRangeDataChannel.UpdateCurrentValue(ManualRange);
        }

        /// <summary>
        /// Precedence: criteria already set by a GoToField overload with explicit bands, then the
        /// custom settings, then the predefined configuration. With no source available, the
        /// criteria stay null and settling is skipped.
        /// </summary>
        private void InitializeSettleCriteria()
        {
            if (activeSettleCriteria != null)
            {
                LogSettleCriteria();
                return;
            }

            if (F71Settings.IsCustomConfiguration)
            {
                activeSettleCriteria = F71Settings.FieldSettleCriteria;
                LogSettleCriteria();
            }
            else if (controlConfiguration != null)
            {
                activeSettleCriteria = controlConfiguration.SettleCriteria;
                LogSettleCriteria();
            }
        }

        /// <summary>
        /// Throws NullReferenceException, after logging where to look, when the chosen source held
        /// null. In the setpoint setter this happens after the setpoint has already been written.
        /// </summary>
        private void LogSettleCriteria()
        {
            var settleCriteria = activeSettleCriteria;
            if (settleCriteria == null)
            {
                var criterionMessage = F71Settings.IsCustomConfiguration
                                           ? "Check custom configuration in the F71 settings."
                                           : "Check settle criteria i the config file '" + controlConfiguration.Name + "'";
                var errorMessage = "F71 Active settle criteria is NULL.  " + criterionMessage;
                Log(errorMessage, Category.Error);
                throw new NullReferenceException(errorMessage);
            }
            Log("Active settle criteria for current ramp:", Category.Debug);
            Log($"Settle time out = {settleCriteria.SettleTimeoutTime}", Category.Debug);
            Log($"Minimum assertion time = {settleCriteria.MinimumAssertionTime}", Category.Debug);
            Log($"Settle band values = {settleCriteria.FieldSettleBandsInGauss}", Category.Debug);
        }

        /// <summary>
        /// Common end of every ramp: clears the flag the blocking waits poll, drops the criteria
        /// and returns to OK.
        /// </summary>
        private void StopFieldRamp()
        {
            isFieldRamping = false;
            activeSettleCriteria = null;
            UpdateStoredFieldControlState(FieldControlState.OK);
        }

        private void UpdateStoredFieldControlState(FieldControlState newState)
        {
            storedFieldControlState = newState;
            Log($"Field control state set to: {storedFieldControlState}", Category.Debug);
        }
        #endregion

        #region Logging

        /// <summary>
        /// Prefixes the driver and instance names; with no logger, nothing is written.
        /// </summary>
        private void Log(string message, Category category)
        {
            platformLogger?.Log($"{DriverName} ({Name}):  {message}", category, Priority.None);
        }

        #endregion

        /// <summary>
        /// Installs the shared configuration utility only if no utility with that header exists
        /// yet, so a second driver reuses the first one's utility. Its views bind to this driver's
        /// lazily built view model.
        /// </summary>
        private void AddFieldPlatformConfigUtility(IUtilityTemplateService utilityTemplateService)
        {
            if (utilityTemplateService.IsUtilityInstalled("Field Platform Configuration"))
            {
                return;
            }
            
            var imageResourceManager = ImageResourceLoader.LoadCallingAssemblyImage("FieldPlatformConfiguration2.png");
            var utilityParameters = new UtilityTemplateParameters(
                () => new FieldPlatformConfigurationEditor(F71FieldPlatformUtilityViewModel),
                () => new FieldPlatformConfigurationEditorRibbonTabView(F71FieldPlatformUtilityViewModel))
            {
                Device               = this,
                Header               = "Field Platform Configuration",
                HelpTarget           = HelpTarget,
                HelpContext = FieldPlatformHelpContext,
                NavigationEnabled    = true,
                NavigationCompleteCallback = FieldPlatformConfigurationUtilityNavigationComplete,
                Icon                 = imageResourceManager
            };
            utilityTemplateService.AddUtility(utilityParameters);
        }

        private void InitializeDataChannelValues()
        {
            // With the null-conditional form, a null collection compares as false, so nothing is
            // created; an empty collection gets all nine channels.
            if (DataChannels?.Count < 1)
            {
                InstantiateDataChannels();
            }
        }

        private void DisconnectCallback()
        {
            // Blocks for up to one second while a tick holds the event, then returns whether or
            // not the tick finished.
            refreshResetEvent.Wait(1000);
        }
    }
}
