/*
 * Drives a PrisaDex 737 VSM controller as a field platform driver, passing field moves, range
 * changes and raw commands on to an injected field controller and communicator. Setting Connected
 * to true runs Initialize, which (when built from a container) resolves a fresh set of
 * collaborators, then Start subscribes to their events, starts packet retrieval and logging,
 * checks the instrument identity and Hall probe, and seeds the field controller with the measured
 * setpoint. Measurements arrive on event threads and are cached in a volatile field that the Field
 * properties and the blocking measurement wait read. Background task failures are stored as a
 * fault that the next Connected read rethrows once, after disconnecting.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PrisaDex.Zalsalix.FieldStateMachine;
using PrisaDex.Zalsalix.PrisaDex737;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Ioc;


namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Field controller driver whose collaborators come either from the full constructor or, lazily
    /// on connect, from a child container built by InjectDependencies.
    /// </summary>
    [Scriptable]
    public class Ls737Driver : FieldPlatformDriverBase, IVsmController, IDisposable
    {
        private const string MonitorPaneHeader = "PrisaDex 737 field controller";
        private readonly IContainerProvider parentContainer;
        private readonly ILs737DataChannelProvider dataChannelProvider;

        /// <summary>
        /// Produces default settings; replaced by the injected driver's factory during
        /// InjectDependencies.
        /// </summary>
        private Func<Ls737Settings> settingsFactory;
        private IPacketRetriever packetRetriever;
        private ILoggingDataReceiver loggingDataReceiver;
        private IVsmControllerMonitor vsmControllerMonitor;
        private IFieldController fieldController;
        private IInstrumentInitializer instrumentInitializer;
        private IPacketWaiter packetWaiter;
        private IDataReceivedEventGenerator dataReceivedEventGenerator;
        private ILogger logger;
        private FieldUnits preferredFieldUnits;
        /// <summary>
        /// Written by the measurement event thread and read by the polling loop in
        /// GetLatestVsmControllerMeasurement, hence volatile; Start resets it to null so each
        /// connection waits for a fresh reading.
        /// </summary>
        private volatile VsmControllerMeasurement latestVsmControllerMeasurement;
        /// <summary>
        /// Replaced on every go-to-field call, so CancelLongRunningProcesses only cancels the most
        /// recent move.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Fault recorded by SetFieldControlFault from a failed background task; the Connected
        /// getter rethrows it once and clears it.
        /// </summary>
        private Exception exception;
        /// <summary>
        /// Message of the last recorded fault; it stays set after the fault itself has been
        /// rethrown and cleared.
        /// </summary>
        private string fieldControlErrorMessage;
        /// <summary>
        /// Only set when dependencies come from a container; null otherwise, which Stop checks
        /// before unsubscribing.
        /// </summary>
        private IUserPreferences userPreferences;
        /// <summary>
        /// Backing value of Connected, assigned only after connect or disconnect work has finished,
        /// so a throwing Initialize leaves it false.
        /// </summary>
        private bool connected;
        private bool disposed;

        /// <summary>
        /// Builds a ready driver from explicit collaborators; parentContainer stays null, so
        /// Initialize skips InjectDependencies and uses these instances as given.
        /// </summary>
        public Ls737Driver(Func<Ls737Settings> settingsFactory,
                           IPacketRetriever packetRetriever,
                           ILoggingDataReceiver loggingDataReceiver,
                           IVsmControllerMonitor vsmControllerMonitor,
                           IFieldController fieldController,
                           IDiagnosticCommunicator communicator,
                           IFieldControllerConfiguration fieldControllerConfiguration,
                           IVsmControllerConfiguration vsmControllerConfiguration,
                           IInstrumentInitializer instrumentInitializer,
                           IPacketWaiter packetWaiter,
                           IDataReceivedEventGenerator dataReceivedEventGenerator,
                           ILs737DataChannelProvider dataChannelProvider,
                           ILogger logger) : base(communicator, MonitorPaneHeader)
        {
            this.settingsFactory = settingsFactory;
            this.packetRetriever = packetRetriever;
            this.loggingDataReceiver = loggingDataReceiver;
            this.vsmControllerMonitor = vsmControllerMonitor;
            this.fieldController = fieldController;
            VsmControllerConfiguration = vsmControllerConfiguration;
            this.instrumentInitializer = instrumentInitializer;
            this.packetWaiter = packetWaiter;
            this.dataReceivedEventGenerator = dataReceivedEventGenerator;
            this.dataChannelProvider = dataChannelProvider;
            // The controller receives the configuration before the property is set, the same order
            // SetFieldControllerConfiguration keeps.
            this.fieldController.SetFieldControllerConfiguration(fieldControllerConfiguration);
            FieldControllerConfiguration = fieldControllerConfiguration;
            Communicator = communicator;
            this.logger = logger;

            this.logger.Info($"Zalsalix driver is created on {Communicator.ActualResource}.");
        }

        /// <summary>
        /// Builds a lightweight driver whose collaborators stay null until Initialize resolves them
        /// from a child of parentContainer; until then members that touch fieldController or the
        /// other collaborators cannot be used.
        /// </summary>
        public Ls737Driver(Func<Ls737Settings> settingsFactory,
                        IDiagnosticCommunicator communicator,
                        IContainerProvider parentContainer) : base(communicator, MonitorPaneHeader)
        {
            this.settingsFactory = settingsFactory;
            this.parentContainer = parentContainer;
            // Resolved now, not at connect time, because the monitor pane, utilities and
            // disconnect callback need it before any connection exists.
            dataChannelProvider = parentContainer.Resolve<ILs737DataChannelProvider>();
            DriverName = "Zalsalix";
            Description = MonitorPaneHeader;
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            // Registers the data channel provider's disconnect handling with the base class so the
            // disconnect path can run it.
            RegisterDisconnectCallback(dataChannelProvider.DisconnectCallback, 750);
        }

        public override string DriverName { get; }

        public event EventHandler<FieldControlStateChangedEventArgs> FieldControlStateChanged;

        public event EventHandler<VsmControllerMeasurementEventArgs> VsmControllerMeasurementUpdated;

        public event ErrorEventHandler ErrorDetectedWhileMonitoring;

        public event EventHandler SetpointStartedChanging;

        public event EventHandler<SetpointRampEventArgs> SetpointRampDone;

        public event EventHandler DisconnectionComplete;

        /// <summary>
        /// Reading may throw: a stored background fault forces a disconnect and is rethrown to the
        /// reader.
        /// </summary>
        public override bool Connected
        {
            get
            {
                // The fault is taken and cleared before disconnecting, so it is rethrown exactly
                // once and later reads return false.
                if (exception != null)
                {
                    var e = exception;
                    exception = null;
                    connected = false;
                    DisconnectAndIgnoreException();
                    RaisePropertyChanged(nameof(Connected));
                    throw e;
                }

                return connected;
            }

            set
            {
                // Setting the current value again does nothing, so a second connect does not
                // reinitialize.
                if (connected == value)
                {
                    return;
                }

                if (value)
                {
                    // If Initialize throws, connected is not updated and no property change is
                    // raised.
                    Initialize();
                    OnConnectedComplete();
                }
                else
                {
                    // Disconnect callbacks run before the collaborators are disposed, then the
                    // data channels are marked inactive.
                    ExecuteDisconnectCallbacks();
                    Disconnect();
                    SetDataChannelsInactive();
                }

                connected = value;
                RaisePropertyChanged(nameof(Connected));
            }
        }


        public string FieldConfigurationName { get; set; }

        /// <summary>
        /// Pushes the units to the field controller, the measurement monitor and the VSM
        /// configuration so all three report in the same units; those collaborators must already
        /// exist when this is set.
        /// </summary>
        public FieldUnits PreferredFieldUnits
        {
            get => preferredFieldUnits;
            set
            {
                preferredFieldUnits = value;
                fieldController.PreferredUnits = value;
                vsmControllerMonitor.PreferredUnits = value;
                VsmControllerConfiguration.PreferredFieldUnits = value;
            }
        }

        public IDiagnosticCommunicator Communicator { get; private set; }

        /// <summary>
        /// Target of the current or last move as held by the field controller.
        /// </summary>
        public double DestinationSetpointInPreferredUnits => fieldController.DestinationSetpointInPreferredUnits;

        public bool IsSimulator => Communicator.IsSimulator;

        public bool IsNullDriver => false;

        public bool IsFieldAutoRange => fieldController.IsAutoRange;

        public IFieldControllerConfiguration FieldControllerConfiguration { get; private set; }

        [Scriptable]
        public override FieldControlState FieldControlState
        {
            // Reports Off while no field controller exists, as with the container constructor
            // before Initialize.
            get => fieldController?.FieldControlState ?? FieldControlState.Off;
        }

        [Scriptable]
        public override Field Field
        {
            // Built from the most recent cached measurement, not by querying the instrument.
            get => new Field(latestVsmControllerMeasurement.FieldMeasurement.FieldInPreferredUnits, fieldController.PreferredUnits);
        }

        [Scriptable]
        public override Field FieldSetPoint
        {
            get => new Field(latestVsmControllerMeasurement.FieldMeasurement.FieldSetpointInPreferredUnits, fieldController.PreferredUnits);
            // Setting starts a non-blocking move at the configured maximum ramp rate.
            set => StartGoToField(value);
        }

        [Scriptable]
        public override Field MaximumFieldSetpoint
        {
            get
            {
                if (FieldControllerConfiguration == null)
                {
                    throw new OperationFailedException("Unable to resolve field control configuration.");
                }

                // The configured maximum is taken as a magnitude; for example a configured -5000
                // gives 5000 G, which is then expressed in the preferred units.
                var maximumFieldSetpointInGauss = Field.Gauss(Math.Abs(FieldControllerConfiguration.MaxFieldSetpointInGauss));

                if (fieldController.PreferredUnits == maximumFieldSetpointInGauss.Units)
                {
                    return maximumFieldSetpointInGauss;
                }

                return maximumFieldSetpointInGauss.ConvertTo(fieldController.PreferredUnits);
            }
        }

        [Scriptable]
        public override bool FieldIsVariable => true;

        /// <summary>
        /// Always throws; this driver does not expose a coil current limit.
        /// </summary>
        [Scriptable]
        public override double MaxFieldControlCurrentInAmps => throw new NotImplementedException("Not applicable");

        [Scriptable]
        public override double FieldControlCurrentInAmps
        {
            // Always throws; FieldControlCurrentInAmpsSupported reports false.
            get => throw new NotImplementedException("Not supported");
        }

        [Scriptable]
        public override bool FieldControlCurrentInAmpsSupported => false;

        /// <summary>
        /// Updated by the synchronous GoToField overloads; the async overloads leave it unchanged.
        /// </summary>
        [Scriptable]
        public override double CurrentRampRate { get; set; }

        [Scriptable]
        public override bool HasFieldControlError
        {
            // True only while the field controller is in the Fault state, which
            // SetFieldControlFault sets.
            get => fieldController.FieldControlState == FieldControlState.Fault;
        }

        [Scriptable]
        public override string FieldControlErrorMessage
        {
            get => fieldControlErrorMessage;
        }

        /// <summary>
        /// Settling counts as ramping, so this stays true after the setpoint is reached until the
        /// controller leaves Settling.
        /// </summary>
        [Scriptable]
        public override bool IsFieldRamping => fieldController.FieldControlState == FieldControlState.Ramping ||
                                               fieldController.FieldControlState == FieldControlState.Settling;

        /// <summary>
        /// Read from the monitor directly, unlike Field and FieldSetPoint which use the cached
        /// event value.
        /// </summary>
        public VsmControllerMeasurement CurrentVsmControllerMeasurement => vsmControllerMonitor.CurrentVsmControllerMeasurement;

        public IVsmControllerConfiguration VsmControllerConfiguration { get; private set; }

        public DataChannel SetpointDataChannel { get; set; }

        public DataChannel FieldDataChannel { get; set; }

        /// <summary>
        /// Pane and utility contents come from the data channel provider, not from this class.
        /// </summary>
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            dataChannelProvider.AddToMonitorPane(this, templateService);
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
            dataChannelProvider.AddToUtilities(templateService);
        }

        /// <summary>
        /// Settings must hold an Ls737Settings instance, or the cast throws; dependencies are
        /// resolved before Start uses them.
        /// </summary>
        public override void Initialize()
        {
            var settings = (Ls737Settings)Settings;
            InjectDependencies(settings);
            Start();
        }

        /// <summary>
        /// Cancels only the token of the latest move started through the Field overloads; a token
        /// passed directly to the double overloads is not affected.
        /// </summary>
        public override void CancelLongRunningProcesses()
        {
            cancellationTokenSource?.Cancel();
        }

        public override DeviceSettings GetDefaultSettings()
        {
            return settingsFactory.Invoke();
        }

        /// <summary>
        /// A Field with no value is ignored; otherwise the setpoint is converted to the preferred
        /// units and the move is started without awaiting it, at the default ramp rate.
        /// </summary>
        [Scriptable]
        public override void StartGoToField(Field setPoint)
        {
            if (!setPoint.Value.HasValue)
            {
                return;
            }

            cancellationTokenSource = new CancellationTokenSource();
            // For example a 1 T setpoint with preferred units of gauss is passed on as the gauss
            // value the unit conversion gives.
            var fieldInPreferredUnits = setPoint.Units.ConvertTo(fieldController.PreferredUnits, setPoint.Value.Value);
            GoToFieldAsync(fieldInPreferredUnits, FieldRampMode.Normal, 0, cancellationTokenSource.Token);
        }

        [Scriptable]
        public override void StartGoToField(Field setPoint, double rampRate)
        {
            if (!setPoint.Value.HasValue)
            {
                return;
            }

            cancellationTokenSource = new CancellationTokenSource();
            var fieldInPreferredUnits = setPoint.Units.ConvertTo(fieldController.PreferredUnits, setPoint.Value.Value);
            // The ramp rate is converted with the setpoint's units, so it must be given per second
            // in those same units.
            var rampRateInPreferredUnits = setPoint.Units.ConvertTo(fieldController.PreferredUnits, rampRate);
            GoToFieldAsync(fieldInPreferredUnits, rampRateInPreferredUnits, FieldRampMode.Normal, 0, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Blocking form of StartGoToField; returns once the field controller's GoToField returns,
        /// and its result is discarded.
        /// </summary>
        [Scriptable]
        public override void GoToField(Field setPoint)
        {
            if (!setPoint.Value.HasValue)
            {
                return;
            }

            cancellationTokenSource = new CancellationTokenSource();
            var fieldInPreferredUnits = setPoint.Units.ConvertTo(fieldController.PreferredUnits, setPoint.Value.Value);
            GoToField(fieldInPreferredUnits, FieldRampMode.Normal, 0, cancellationTokenSource.Token);
        }

        [Scriptable]
        public override void GoToField(Field setPoint, double rampRate)
        {
            if (!setPoint.Value.HasValue)
            {
                return;
            }

            cancellationTokenSource = new CancellationTokenSource();
            var fieldInPreferredUnits = setPoint.Units.ConvertTo(fieldController.PreferredUnits, setPoint.Value.Value);
            var rampRateInPreferredUnits = setPoint.Units.ConvertTo(fieldController.PreferredUnits, rampRate);
            GoToField(fieldInPreferredUnits, rampRateInPreferredUnits, FieldRampMode.Normal, 0, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Records the requested rate as CurrentRampRate, then runs the move on the calling thread.
        /// </summary>
        public GoToFieldResult GoToField(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone,
            CancellationToken cancellationToken)
        {
            CurrentRampRate = fieldRampRateInPreferredUnitsPerSecond;
            return fieldController.GoToField(fieldInPreferredUnits, CurrentRampRate, fieldRampMode, pauseTimeAfterRampDone, cancellationToken);
        }

        public GoToFieldResult GoToField(double fieldInPreferredUnits, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone,
                                         CancellationToken cancellationToken)
        {
            // Without an explicit rate the configured maximum ramp rate, held in gauss per second,
            // is converted to the preferred units and used.
            CurrentRampRate = FieldUnits.Gauss.ConvertTo(PreferredFieldUnits, FieldControllerConfiguration.MaxRampRateInGaussPerSecond);
            return fieldController.GoToField(fieldInPreferredUnits, CurrentRampRate, fieldRampMode, pauseTimeAfterRampDone, cancellationToken);
        }

        /// <summary>
        /// Hands the move to the field controller unchanged and returns its task; CurrentRampRate
        /// is not updated.
        /// </summary>
        public Task<GoToFieldResult> GoToFieldAsync(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone,
                                                    CancellationToken cancellationToken)
        {
            return fieldController.GoToFieldAsync(fieldInPreferredUnits, fieldRampRateInPreferredUnitsPerSecond, fieldRampMode, pauseTimeAfterRampDone, cancellationToken);
        }

        public Task<GoToFieldResult> GoToFieldAsync(double fieldInPreferredUnits, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone,
                                                    CancellationToken cancellationToken)
        {
            // Uses the same default rate as the synchronous overload, the configured maximum
            // converted to preferred units.
            var defaultFieldRampRate = FieldUnits.Gauss.ConvertTo(PreferredFieldUnits, FieldControllerConfiguration.MaxRampRateInGaussPerSecond);
            return fieldController.GoToFieldAsync(fieldInPreferredUnits, defaultFieldRampRate, fieldRampMode, pauseTimeAfterRampDone, cancellationToken);
        }

        /// <summary>
        /// Loads a configuration from the named file and applies it through the overload below.
        /// </summary>
        public void SetFieldControllerConfiguration(string filename)
        {
            var configuration = FieldControllerConfiguration.CreateFromFile(filename);
            SetFieldControllerConfiguration(configuration);
        }

        /// <summary>
        /// The controller is updated first so it never runs with an older configuration than the
        /// one this driver reports.
        /// </summary>
        public void SetFieldControllerConfiguration(IFieldControllerConfiguration configuration)
        {
            fieldController.SetFieldControllerConfiguration(configuration);
            FieldControllerConfiguration = configuration;
        }

        /// <summary>
        /// Requires collaborators to be present, so it runs after InjectDependencies or the full
        /// constructor.
        /// </summary>
        public void Start()
        {
            // Cleared before subscribing so the checks below wait for a measurement from this
            // connection rather than a stale one.
            latestVsmControllerMeasurement = null;
            // Handlers are attached before packet retrieval starts so no early measurement or task
            // failure is missed.
            vsmControllerMonitor.VsmControllerMeasurementUpdated += VsmControllerMonitor_VsmControllerMeasurementUpdated;
            fieldController.StateChanged += FieldController_StateChanged;
            loggingDataReceiver.TaskCompleted += LoggingDataReceiver_TaskCompleted;
            packetRetriever.TaskCompleted += PacketRetriever_TaskCompleted;
            dataReceivedEventGenerator.TaskCompleted += DataReceivedEventGenerator_TaskCompleted;

            instrumentInitializer.Initialize();
            packetRetriever.Start();
            loggingDataReceiver.Start();
            // The identity query comes after retrieval and logging are running, and
            // ThrowIfWrongInstrument then reads the signature the communicator holds.
            instrumentInitializer.QueryInstrumentId();
            try
            {
                ThrowIfWrongInstrument();

                ThrowIfNoProbe();
            }
            catch
            {
                // A wrong instrument or missing probe tears down what was just started before the
                // exception reaches the caller.
                DisconnectAndIgnoreException();
                throw;
            }

            var measurement = GetLatestVsmControllerMeasurement();
            // The controller starts from the setpoint the instrument already reports, so
            // connecting does not change the field.
            fieldController.Start(measurement.FieldMeasurement.FieldSetpointInPreferredUnits);
            // Ramp notifications are subscribed only after the controller has started.
            fieldController.SetpointRampDone += FieldController_SetpointRampDone;
            fieldController.SetpointStartedChanging += FieldController_SetpointStartedChanging;
        }

        /// <summary>
        /// Detaches handlers before stopping the background workers so their shutdown does not
        /// raise events into this driver.
        /// </summary>
        public void Stop()
        {
            vsmControllerMonitor.VsmControllerMeasurementUpdated -= VsmControllerMonitor_VsmControllerMeasurementUpdated;
            fieldController.StateChanged -= FieldController_StateChanged;
            loggingDataReceiver.TaskCompleted -= LoggingDataReceiver_TaskCompleted;
            packetRetriever.TaskCompleted -= PacketRetriever_TaskCompleted;
            dataReceivedEventGenerator.TaskCompleted -= DataReceivedEventGenerator_TaskCompleted;

            if (userPreferences != null)
            {
                userPreferences.PropertyChanged -= UserPreferences_PropertyChanged;
            }

            packetRetriever.Stop();
            loggingDataReceiver.Stop();
            fieldController.Stop();
        }

        public VsmControllerMeasurement GetLatestVsmControllerMeasurement()
        {
            // Blocks by polling until the first measurement event arrives, for at most the
            // communication timeout.
            var waited = Stopwatch.StartNew();
            // With a 2000 ms timeout, for example, the loop checks about every millisecond and
            // throws once more than 2000 ms have elapsed with no measurement.
            while (latestVsmControllerMeasurement == null)
            {
                if (waited.ElapsedMilliseconds > VsmControllerConfiguration.CommunicationTimeoutMilliseconds)
                {
                    throw new InstrumentCommunicationException(SerialPortCommunicator.InstrumentName,
                        $"No measurement from the controller within {VsmControllerConfiguration.CommunicationTimeoutMilliseconds} ms.");
                }

                Thread.Sleep(1);
            }

            return latestVsmControllerMeasurement;
        }

        /// <summary>
        /// Delegates to the field controller; the driver keeps no range or zero state of its own.
        /// </summary>
        public void TurnOffField()
        {
            fieldController.TurnOffField();
        }

        public void SetFieldManualRange(int range)
        {
            fieldController.SetFieldManualRangeNumber(range);
        }

        public void SetFieldAutoRange()
        {
            fieldController.SetFieldAutoRange();
        }

        public int GetCurrentFieldRange()
        {
            return fieldController.GetFieldManualRangeNumber();
        }

        public void ZeroHallProbe()
        {
            fieldController.ZeroHallProbe();
        }

        public double GetFieldLagTime()
        {
            return fieldController.GetFieldLagTime();
        }

        /// <summary>
        /// Waits for the given time as measured by the packet waiter rather than by a timer.
        /// </summary>
        public void WaitUsingPacket(double seconds, CancellationToken cancellationToken)
        {
            packetWaiter.Wait(seconds, cancellationToken);
        }

        public Task<int> WaitUsingPacketAsync(double seconds, CancellationToken cancellationToken)
        {
            return packetWaiter.WaitAsync(seconds, cancellationToken);
        }

        /// <summary>
        /// Reads Connected, so a stored background fault is rethrown here and the driver
        /// disconnects.
        /// </summary>
        public void RefreshPropertyValues()
        {
            if (!Connected)
            {
                return;
            }

            RaisePropertyChanged(nameof(Field));
            RaisePropertyChanged(nameof(FieldSetPoint));
        }

        public void ThrowIfInvalidFieldSetpoint(double fieldInPreferredUnits)
        {
            fieldController.ThrowIfInvalidSetpoint(fieldInPreferredUnits);
        }

        public void ThrowIfInvalidFieldRampRate(double fieldRampRateInPreferredUnitsPerSecond)
        {
            fieldController.ThrowIfInvalidRampRate(fieldRampRateInPreferredUnitsPerSecond);
        }

        /// <summary>
        /// Sends a raw command only after the disposed and connected checks pass; Read and Query
        /// follow the same guard order.
        /// </summary>
        [Scriptable]
        public override void Write(string command)
        {
            ThrowIfDisposed();
            ThrowIfNotConnected();
            Communicator.Write(command);
        }

        [Scriptable]
        public override string Read()
        {
            ThrowIfDisposed();
            ThrowIfNotConnected();
            return Communicator.Read();
        }

        [Scriptable]
        public override string Query(string query)
        {
            ThrowIfDisposed();
            ThrowIfNotConnected();
            return Communicator.Query(query);

        }
        public virtual void OnDisconnectionComplete()
        {
            DisconnectionComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Standard dispose pattern; the finalizer call is suppressed because all cleanup runs
        /// here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls do nothing once disposed is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // When connected, the full disconnect disposes every collaborator including the
                // communicator; otherwise only the communicator is disposed.
                if (connected)
                {
                    DisconnectAndIgnoreException();
                    connected = false;
                }
                else
                {
                    Communicator?.Dispose();
                }

                logger?.Info("VSM controller driver is disposed.");
                disposed = true;
            }
        }

        protected virtual void OnVsmControllerMeasurementUpdated(VsmControllerMeasurementEventArgs e)
        {
            VsmControllerMeasurementUpdated?.Invoke(this, e);
        }

        protected virtual void OnStateChanged(FieldControlStateChangedEventArgs e)
        {
            FieldControlStateChanged?.Invoke(this, e);
        }

        protected virtual void OnSetpointRampDone(SetpointRampEventArgs e)
        {
            SetpointRampDone?.Invoke(this, e);
        }

        protected virtual void OnSetpointStartedChanging()
        {
            SetpointStartedChanging?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnErrorDetectedWhileMonitoring(ErrorEventArgs e)
        {
            ErrorDetectedWhileMonitoring?.Invoke(this, e);
        }

        /// <summary>
        /// Only runs for the container constructor; it builds a driver in a child container and
        /// takes over its collaborators, so each connection gets its own instances.
        /// </summary>
        private void InjectDependencies(Ls737Settings settings)
        {
            if (parentContainer == null)
            {
                return;
            }

            var uniqueContainer = parentContainer.CreateChild();

            var newDriver = Ls737DriverFactory.Create(settings, uniqueContainer);

            settingsFactory = newDriver.settingsFactory;
            packetRetriever = newDriver.packetRetriever;
            loggingDataReceiver = newDriver.loggingDataReceiver;
            vsmControllerMonitor = newDriver.vsmControllerMonitor;
            fieldController = newDriver.fieldController;
            instrumentInitializer = newDriver.instrumentInitializer;
            packetWaiter = newDriver.packetWaiter;
            dataReceivedEventGenerator = newDriver.dataReceivedEventGenerator;
            logger = newDriver.logger;
            // The settings object itself serves as the VSM configuration.
            VsmControllerConfiguration = (Ls737Settings)Settings;
            FieldControllerConfiguration = uniqueContainer.Resolve<IFieldControllerConfiguration>();
            userPreferences = parentContainer.Resolve<IUserPreferences>();
            userPreferences.PropertyChanged += UserPreferences_PropertyChanged;
            // Set only after the field controller, monitor and VSM configuration have been
            // replaced, because the setter writes to all three.
            PreferredFieldUnits = userPreferences.PreferredFieldUnits;
            dataChannelProvider.PreferredFieldDigits = userPreferences.PreferredFieldDigits;
            // The communicator is swapped for the child container's instance, so commands and
            // identity checks after this use it.
            Communicator = uniqueContainer.Resolve<IDiagnosticCommunicator>();
        }

        /// <summary>
        /// Keeps units and display digits in step with user preferences while connected; other
        /// property changes are ignored.
        /// </summary>
        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IUserPreferences.PreferredFieldUnits):
                    PreferredFieldUnits = userPreferences.PreferredFieldUnits;
                    break;
                case nameof(IUserPreferences.PreferredFieldDigits):
                    dataChannelProvider.PreferredFieldDigits = userPreferences.PreferredFieldDigits;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Stop runs first so handlers are detached and workers halted before their objects are
        /// disposed; the communicator goes last.
        /// </summary>
        private void Disconnect()
        {
            Stop();
            packetRetriever.Dispose();
            loggingDataReceiver.Dispose();
            vsmControllerMonitor.Dispose();
            fieldController.Dispose();
            packetWaiter.Dispose();
            Communicator.Dispose();
        }

        /// <summary>
        /// Used on failure and fault paths, where an error during teardown must not replace the
        /// error being reported.
        /// </summary>
        private void DisconnectAndIgnoreException()
        {
            try
            {
                Disconnect();
            }
            catch
            {
            }
        }

        private void FieldController_StateChanged(object sender, FieldControlStateChangedEventArgs e)
        {
            OnStateChanged(e);
        }

        /// <summary>
        /// The cached value is stored before subscribers are told, so a handler reading Field sees
        /// the new measurement.
        /// </summary>
        private void VsmControllerMonitor_VsmControllerMeasurementUpdated(object sender, VsmControllerMeasurementEventArgs e)
        {
            latestVsmControllerMeasurement = e.VsmControllerMeasurement;
            OnVsmControllerMeasurementUpdated(e);
            // The connected field is read here rather than Connected, so a stored fault is not
            // rethrown on this event thread.
            if (connected)
            {
                RaisePropertyChanged(nameof(Field));
                RaisePropertyChanged(nameof(FieldSetPoint));
            }
        }

        private void FieldController_SetpointRampDone(object sender, SetpointRampEventArgs e)
        {
            OnSetpointRampDone(e);
        }

        private void FieldController_SetpointStartedChanging(object sender, EventArgs e)
        {
            OnSetpointStartedChanging();
        }

        private void LoggingDataReceiver_TaskCompleted(object sender, AsyncCompletedEventArgs e)
        {
            CheckAsyncCompletedException(e);
        }

        private void PacketRetriever_TaskCompleted(object sender, AsyncCompletedEventArgs e)
        {
            CheckAsyncCompletedException(e);
        }

        private void DataReceivedEventGenerator_TaskCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // All three background workers report completion here; a completion without an error
            // is ignored.
            CheckAsyncCompletedException(e);
        }

        /// <summary>
        /// A stored fault is kept until Connected rethrows it, even if another task then ends
        /// without error.
        /// </summary>
        private void CheckAsyncCompletedException(AsyncCompletedEventArgs e)
        {
            // The field controller is put into Fault before listeners are notified, so
            // HasFieldControlError is already true inside their handlers.
            if (e.Error != null)
            {
                SetFieldControlFault(e.Error);
                OnErrorDetectedWhileMonitoring(new ErrorEventArgs(e.Error));
            }
        }

        /// <summary>
        /// Marks the field controller faulted, picks one message for display, and wraps it in a new
        /// exception for Connected to rethrow.
        /// </summary>
        private void SetFieldControlFault(Exception e)
        {
            fieldController.FieldControlState = FieldControlState.Fault;
            var messagesToVerifyInVariant = e.Message;

            // For an aggregate, the loop overwrites the message on each pass, so the last
            // flattened inner exception wins, using its own inner message when it has one; for
            // example inner exceptions "timeout" and one wrapping "port closed" give "port
            // closed".
            if (e is AggregateException aggregateException)
            {
                foreach (var ex in aggregateException.Flatten().InnerExceptions)
                {
                    if (ex.InnerException == null)
                    {
                        messagesToVerifyInVariant = ex.Message;
                    }
                    else
                    {
                        messagesToVerifyInVariant = ex.InnerException.Message;
                    }
                }
            }

            fieldControlErrorMessage = messagesToVerifyInVariant;
            exception = new InstrumentCommunicationException("PrisaDex737", messagesToVerifyInVariant);
        }

        /// <summary>
        /// Blocks until a measurement arrives, then fails if it reports no Hall probe.
        /// </summary>
        private void ThrowIfNoProbe()
        {
            var measurement = GetLatestVsmControllerMeasurement();

            if (measurement.FieldMeasurement.NoHallProbe)
            {
                throw new FieldControlException("No Hall probe is attached to PrisaDex 737 VSM Controller.", FieldControlError.NoHallProbe);
            }
        }

        /// <summary>
        /// Accepts any signature that contains the expected model text; anything else is logged
        /// with the resource and reply, then rejected.
        /// </summary>
        private void ThrowIfWrongInstrument()
        {
            var instrumentSignature = Communicator.InstrumentSignature;

            if (instrumentSignature.Contains("PrisaDex 737 VSM Controller"))
            {
                return;
            }

            var logMessage = $"Device connected to {Communicator.ActualResource} returns '{Communicator.InstrumentSignature}' for '*IDN?' query.";

            logger.Error(logMessage);

            throw new InvalidInstrumentConfigurationException(Communicator.InstrumentSignature, logMessage);
        }

        /// <summary>
        /// Guards raw communicator access after Dispose has run.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(Ls737Driver));
            }
        }
    }
}
