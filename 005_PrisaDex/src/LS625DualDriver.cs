namespace PrisaDex
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.Enums;
    using PrisaDex.MLInfrastructure.Interfaces;
    using MCSPlatformCommon.Communicators;
    using MCSPlatformCommon.DataFeed;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Interfaces;
    using MCSPlatformCommon.Models;
    using MCSPlatformCommon.Settings;
    using ITimer = PrisaDex.MLInfrastructure.Interfaces.ITimer;

    /// <summary>
    /// Driver for a PrisaDex 625 superconducting magnet power supply and its simulations.
    /// </summary>
    [Scriptable]
    public sealed class Ls625DualDriver :
        FieldPlatformDriverBase, ICryostatMagnetPowerSupplyDriver, ILs625DualDriver
    {
        /// <summary>
        /// Polling interval of field set point while ramping.
        /// </summary>
        private const int RampPollInterval = 500;

        /// <summary>
        /// The data feed engine.
        /// </summary>
        private readonly IDataFeedEngine dataFeedEngine;

        /// <summary>
        /// The settings factory.
        /// </summary>
        private readonly Func<Ls625DualSettings> settingsFactory;

        /// <summary>
        /// The dispatcher timer to poll the field set point while ramping.
        /// </summary>
        private readonly ITimer rampStatusQueryTimer;

        /// <summary>
        /// The MCSPlatform logger.
        /// </summary>
        private readonly ILoggerFacade platformLogger;

        /// <summary>
        /// The data channels.
        /// </summary>
        private readonly Ls625CommonDataChannels dataChannels;

        /// <summary>
        /// The user preferences instance.
        /// </summary>
        private readonly IUserPreferences userPreferences;

        /// <summary>
        /// The instrument driver for the first LS625 instance.
        /// </summary>
        private Ls625Driver ls625A;

        /// <summary>
        /// The instrument driver for the second LS625 instance.
        /// </summary>
        private Ls625Driver ls625B;

        /// <summary>
        /// The cached field constant.
        /// </summary>
        private double? cachedFieldConstant = null;

        /// <summary>
        /// The IMonitorPaneTemplate.
        /// </summary>
        private IMonitorPaneTemplate monitorPaneTemplate;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ls625DualDriver"/> class.
        /// </summary>
        /// <param name="dataFeedEngine">The data feed engine.</param>
        /// <param name="settingsFactory">The settings factory.</param>
        /// <param name="dispatcherTimer">The dispatcher timer.</param>
        /// <param name="platformLogger">The platform logger.</param>
        /// <param name="communicator">The communicator.</param>
        /// <param name="userPreferences">The user preferences instance.</param>
        public Ls625DualDriver(
            IDataFeedEngine dataFeedEngine,
            Func<Ls625DualSettings> settingsFactory,
            ITimer dispatcherTimer,
            ILoggerFacade platformLogger,
            ICommunicator communicator,
            IUserPreferences userPreferences)
            : base(communicator, "Dual LS625 Field Controller")
        {
            this.dataFeedEngine = dataFeedEngine;
            this.settingsFactory = settingsFactory;
            this.platformLogger = platformLogger;
            this.userPreferences = userPreferences;
            base.Description = "Dual PrisaDex 625 superconducting magnet power supplies";
            // The version comes from the assembly of the runtime type of this instance.
            base.Version = Assembly.GetAssembly(base.GetType()).GetName().Version.ToString();
            this.dataChannels = new Ls625CommonDataChannels(platformLogger);

            this.rampStatusQueryTimer = dispatcherTimer;
            // Ramp status is polled every 500 ms once a ramp has started.
            this.rampStatusQueryTimer.Interval = TimeSpan.FromMilliseconds(RampPollInterval);
            this.rampStatusQueryTimer.Tick += this.RampStatusQueryTimer_Tick;
        }

        #region MCSPlatform implementation

        /// <inheritdoc/>
        public override string DriverName
        {
            get { return "Dual625"; }
        }

        /// <inheritdoc/>
        public override bool Connected
        {
            get
            {
                // The pair counts as connected only when both children exist and both are
                // connected; Disconnect sets the children to null, which makes this false.
                return this.ls625A != null &&
                       this.ls625B != null &&
                       this.ls625A.Connected &&
                       this.ls625B.Connected;
            }

            set
            {
                // Setting the current state again does nothing, so connecting twice does not cast
                // or reconfigure the children a second time.
                if (this.Connected == value)
                {
                    return;
                }

                if (value)
                {
                    this.Connect();
                    this.dataChannels.SetConnected(true);
                }
                else
                {
                    if (this.monitorPaneTemplate != null)
                    {
                        // The pane is updated before the children are released, since Disconnect
                        // sets both of them to null.
                        this.monitorPaneTemplate.Value = "--";
                        this.monitorPaneTemplate.Status = "Not Connected";
                    }

                    this.dataChannels.SetConnected(false);
                    // The timer is stopped before Disconnect, so a tick cannot run against the
                    // null children.
                    this.rampStatusQueryTimer.Stop();
                    this.Disconnect();
                }

                this.RaisePropertyChanged("Connected");
            }
        }

        /// <inheritdoc/>
        public string Errors
        {
            get
            {
                string errorString = string.Empty;

                if (this.ls625A.HasFieldControlError)
                {
                    errorString += "LS625A error: " + this.ls625A.FieldControlErrorMessage;
                }

                if (this.ls625B.HasFieldControlError)
                {
                    errorString += " LS625B error: " + this.ls625B.FieldControlErrorMessage;
                }

                return errorString;
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override FieldControlState FieldControlState
        {
            get { return this.GetState(); }
        }

        /// <inheritdoc/>
        [Scriptable]
        public double MaxField
        {
            get
            {
                this.ThrowIfNotConnected();
                // Both the current and the constant here are combined values, so the product is
                // the magnet's maximum field.
                return this.MaxFieldControlCurrentInAmps * this.FieldConstantInTeslaPerAmp;
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override Field FieldSetPoint
        {
            get
            {
                this.ThrowIfNotConnected();
                // Both supplies always receive the same set point, so supply A's set point stands
                // for the pair.
                return this.ls625A.FieldSetPoint;
            }

            set
            {
                this.ThrowIfNotConnected();
                // A field with no value is ignored without logging, raising a change or starting
                // polling.
                if (!value.Value.HasValue)
                {
                    return;
                }

                this.Log(string.Format("Field setpoint set to {0}", value), Category.Info);
                // The field set point is not halved, because each supply's field constant is
                // already doubled and the field value stays consistent.
                this.ls625A.FieldSetPoint = value;
                this.ls625B.FieldSetPoint = value;

                this.RaisePropertyChanged("FieldSetPoint");
                // Polling starts after the change notification is raised; each tick stops the
                // timer once both ramps finish or the driver disconnects.
                this.InitiateRampWithPolling();
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override Field Field
        {
            get
            {
                this.ThrowIfNotConnected();
                // The combined current times the combined constant; this equals either supply's
                // current times its doubled constant.
                return Field.Tesla(this.Current * this.FieldConstantInTeslaPerAmp);
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override Field MaximumFieldSetpoint
        {
            get { return Field.Tesla(this.MaxField); }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override bool FieldIsVariable
        {
            get { return true; }
        }

        /// <inheritdoc/>
        [Scriptable]
        public double FieldConstantInTeslaPerAmp
        {
            get
            {
                this.ThrowIfNotConnected();
                // Each supply carries half the magnet current, so its own constant is twice the
                // combined one; halving it back gives the combined value. For example, a supply
                // constant of 0.2 T/A yields 0.1 T/A here. Every read also refreshes the cache
                // used by FieldToCurrent.
                this.cachedFieldConstant = this.ls625A.FieldConstantInTeslaPerAmp / 2;
                return this.cachedFieldConstant.Value;
            }

            set
            {
                this.ThrowIfNotConnected();
                this.cachedFieldConstant = value;

                // Each LS625 supplies half the current, so its field constant is doubled.
                double ls625FieldConstant = value * 2;
                this.ls625A.FieldConstantInTeslaPerAmp = ls625FieldConstant;
                this.ls625B.FieldConstantInTeslaPerAmp = ls625FieldConstant;
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public double Current
        {
            get
            {
                this.ThrowIfNotConnected();
                // Both supplies are driven with the same half current, so supply A alone is read
                // and doubled. For example, 30 A on supply A reports 60 A for the magnet.
                return this.ls625A.Current * 2;
            }

            set
            {
                this.ThrowIfNotConnected();
                // Each supply gets half the requested magnet current. For example, 60 A becomes 30
                // A on each supply.
                var current = value / 2;
                this.Log(string.Format("Current set to {0}", value), Category.Info);
                this.ls625A.Current = current;
                this.ls625B.Current = current;
                this.RaisePropertyChanged("Current");
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override double MaxFieldControlCurrentInAmps
        {
            get
            {
                this.ThrowIfNotConnected();

                // Max of either LS625, assume they are the same
                return this.ls625A.MaxFieldControlCurrentInAmps * 2;
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override double FieldControlCurrentInAmps
        {
            get { return this.Current; }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override bool FieldControlCurrentInAmpsSupported
        {
            get { return true; }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override double CurrentRampRate
        {
            get
            {
                this.ThrowIfNotConnected();
                // Only supply A is read, on the assumption that both supplies share one rate;
                // doubling it gives the combined rate.
                return this.ls625A.CurrentRampRate * 2;
            }

            set
            {
                this.ThrowIfNotConnected();

                // Ramp at half the rated per sec rate as set value.
                double doubleRampRate = value / 2;
                // Both supplies get the same halved rate, so together they ramp the magnet at the
                // requested total rate.
                this.ls625A.CurrentRampRate = doubleRampRate;
                this.ls625B.CurrentRampRate = doubleRampRate;
                this.RaisePropertyChanged("CurrentRampRate");
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public double LastCurrentSetting
        {
            get
            {
                this.ThrowIfNotConnected();

                // Because each LS625 is operating at half the implied field, the value has to be
                // doubled
                return this.ls625A.LastCurrentSetting * 2;
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public bool EnableRampSegments
        {
            set
            {
                this.ThrowIfNotConnected();
                this.ls625A.EnableRampSegments = value;
                this.ls625B.EnableRampSegments = value;
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public double ComplianceVoltage
        {
            get
            {
                this.ThrowIfNotConnected();
                return this.ls625A.ComplianceVoltage;
            }

            set
            {
                this.ThrowIfNotConnected();
                this.ls625A.ComplianceVoltage = value;
                this.ls625B.ComplianceVoltage = value;
                this.RaisePropertyChanged("ComplianceVoltage");
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override bool HasFieldControlError
        {
            // An error on either supply marks the combined controller as in error.
            get { return this.ls625A.HasFieldControlError || this.ls625B.HasFieldControlError; }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override string FieldControlErrorMessage
        {
            get
            {
                if (!this.HasFieldControlError)
                {
                    return string.Empty;
                }

                return this.GetErrorDescription();
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override bool IsFieldRamping
        {
            // The field counts as ramping while either supply is still ramping, so the magnet is
            // not reported stable while one side is still moving.
            get { return this.ls625A.IsFieldRamping || this.ls625B.IsFieldRamping; }
        }

        /// <summary>
        /// Gets the field constant cached or live from the instrument.
        /// </summary>
        private double CachedFieldConstant
        {
            get
            {
                if (!this.cachedFieldConstant.HasValue)
                {
                    // Filled only on first use; after that the value is refreshed whenever
                    // FieldConstantInTeslaPerAmp is read or set.
                    this.cachedFieldConstant = this.FieldConstantInTeslaPerAmp;
                }

                return this.cachedFieldConstant.Value;
            }
        }

        /// <summary>
        /// Gets settings cast to Ls625Settings.
        /// </summary>
        private Ls625DualSettings Ls625DualSettings
        {
            get
            {
                // This cast assumes Settings holds the dual settings type that GetDefaultSettings
                // supplies.
                return (Ls625DualSettings)this.Settings;
            }
        }

        /// <inheritdoc/>
        public override InstrumentFinishOperation GetFinishOperation()
        {
            return new InstrumentFinishOperation(
                       this.GetFinishOperationDescription(), this.DoFinishOperations)
            {
                InstrumentName = base.Name,
                IsEnabled = true
            };
        }

        /// <inheritdoc/>
        public override void Disconnect()
        {
            this.ls625A.Disconnect();
            this.ls625B.Disconnect();
            this.Log("Disconnected", Category.Info);
            // The children are set to null after they disconnect, so Connected reports false and
            // the next connect picks them up from OwnedDevices again.
            this.ls625A = null;
            this.ls625B = null;
        }

        /// <inheritdoc/>
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
            // Not used
        }

        /// <inheritdoc/>
        [Scriptable]
        public void SetSimulationMode(bool simulated)
        {
            if (simulated == this.IsSimulated)
            {
                return;
            }

            this.IsSimulated = simulated;

            // The children may still be null before the first connect; in that case only this
            // driver's flag is changed.
            if (this.ls625A != null)
            {
                this.ls625A.IsSimulated = simulated;
            }

            if (this.ls625B != null)
            {
                this.ls625B.IsSimulated = simulated;
            }

            // Simulation mode is applied by disconnecting and reconnecting, so the children
            // reconnect in the new mode.
            if (this.Connected)
            {
                this.Connected = false;
                this.Connected = true;
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public void SetRampSegment(int segment, double upperBoundaryCurrent, double currentRampRate)
        {
            this.ThrowIfNotConnected();
            // The boundary current and the ramp rate are both halved, because each supply carries
            // half the magnet current; the segment index is passed unchanged.
            var current = upperBoundaryCurrent / 2;
            double ramp = currentRampRate / 2;
            this.ls625A.SetRampSegment(segment, current, ramp);
            this.ls625B.SetRampSegment(segment, current, ramp);
        }

        /// <inheritdoc/>
        [Scriptable]
        public void SetOutputLimits(double current, double voltage, double currentRampRate)
        {
            this.ThrowIfNotConnected();
            // Current and ramp rate are halved per supply. Voltage is passed unchanged, because
            // each supply has its own compliance voltage.
            var i = current / 2;
            var rate = currentRampRate / 2;
            this.ls625A.SetOutputLimits(i, voltage, rate);
            this.ls625B.SetOutputLimits(i, voltage, rate);
        }

        /// <inheritdoc/>
        public void SetMaxCurrentRampRate(double currentRampRate)
        {
            this.ThrowIfNotConnected();
            double halfCurrentRate = currentRampRate / 2;
            var inspect = this.GetOutputLimits();
            var current1 = inspect[0];
            var voltage1 = inspect[1];
            inspect = this.ls625B.GetOutputLimits();
            var current2 = inspect[0];
            var voltage2 = inspect[1];
            this.ls625A.SetOutputLimits(current1, voltage1, halfCurrentRate);
            this.ls625B.SetOutputLimits(current2, voltage2, halfCurrentRate);
        }

        /// <inheritdoc/>
        [Scriptable]
        public double[] GetOutputLimits()
        {
            this.ThrowIfNotConnected();
            // Only supply A's limits are returned, and they are per-supply values, not doubled.
            return this.ls625A.GetOutputLimits();
        }

        /// <inheritdoc/>
        public bool QueryCurrentRampDone()
        {
            this.ThrowIfNotConnected();
            // The ramp counts as done only when neither supply is still ramping.
            return !this.ls625A.IsFieldRamping && !this.ls625B.IsFieldRamping;
        }

        /// <inheritdoc/>
        [Scriptable]
        public void ConfigureOutput(bool onOff)
        {
            this.ThrowIfNotConnected();
            this.ls625A.ConfigureOutput(onOff);
            this.ls625B.ConfigureOutput(onOff);
        }

        /// <inheritdoc/>
        public void ClearError()
        {
            this.ThrowIfNotConnected();
            this.ls625A.ClearError();
            this.ls625B.ClearError();
        }

        /// <inheritdoc/>
        [Scriptable]
        public override void StartGoToField(Field setPoint)
        {
            if (!setPoint.Value.HasValue)
            {
                return;
            }

            this.FieldSetPoint = setPoint;
        }

        /// <inheritdoc/>
        [Scriptable]
        public override void StartGoToField(Field setPoint, double fieldRampRate)
        {
            if (!setPoint.Value.HasValue)
            {
                return;
            }

            // Only Tesla rates are passed straight through; any other unit is converted to Tesla
            // first, so FieldToCurrent always receives Tesla per second.
            double ratePerSec = setPoint.Units == FieldUnits.Tesla
                                    ? fieldRampRate
                                    : new Field(fieldRampRate, setPoint.Units)
                                          .ConvertTo(FieldUnits.Tesla)
                                          .Value
                                          .Value;

            // The rate is converted through the field constant and applied before the set point,
            // because setting FieldSetPoint starts the ramp and polling straight away.
            this.CurrentRampRate = this.FieldToCurrent(ratePerSec);
            this.FieldSetPoint = setPoint;
        }

        /// <inheritdoc/>
        [Scriptable]
        public override void GoToField(Field setPoint)
        {
            // The two supplies ramp in parallel so that neither one leads the other for the whole
            // ramp; the call returns only after both tasks finish.
            var task1 = Task.Run(() => this.ls625A.GoToField(setPoint));
            var task2 = Task.Run(() => this.ls625B.GoToField(setPoint));

            try
            {
                Task.WaitAll(task1, task2);
            }
            catch (AggregateException ex)
            {
                // Only the first inner exception is rethrown, so callers see the same exception
                // type as a single-supply driver would raise.
                throw ex.InnerExceptions.First();
            }
        }

        /// <inheritdoc/>
        [Scriptable]
        public override void GoToField(Field setPoint, double fieldRampRate)
        {
            var task1 = Task.Run(() => this.ls625A.GoToField(setPoint, fieldRampRate));
            var task2 = Task.Run(() => this.ls625B.GoToField(setPoint, fieldRampRate));

            try
            {
                Task.WaitAll(task1, task2);
            }
            catch (AggregateException ex)
            {
                throw ex.InnerExceptions.First();
            }
        }

        /// <inheritdoc/>
        public override void Initialize()
        {
        }

        /// <inheritdoc/>
        public override void AddToMonitorPane(IMonitorPaneTemplate template)
        {
            this.monitorPaneTemplate = template;

            this.dataChannels.SetUpDataChannels(
                template, this.dataFeedEngine, this, this.Name);
            template.EmbeddedView = new Ls625DriverMonitorViewModel(this, this.dataChannels, template);

            base.AddToMonitorPane(template);
        }

        /// <inheritdoc/>
        public override void CancelLongRunningProcesses()
        {
            this.ThrowIfNotConnected();
            // The null-conditional calls allow for children that are missing.
            this.ls625A?.CancelLongRunningProcesses();
            this.ls625B?.CancelLongRunningProcesses();
        }

        /// <inheritdoc/>
        public override string Read()
        {
            throw new NotImplementedException("Not applicable.");
        }

        /// <inheritdoc/>
        public override void Write(string command)
        {
            throw new NotImplementedException("Not applicable.");
        }

        /// <inheritdoc/>
        public override string Query(string query)
        {
            throw new NotImplementedException("Not applicable.");
        }

        /// <inheritdoc/>
        public override DeviceSettings GetDefaultSettings()
        {
            return this.settingsFactory.Invoke();
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Gets the FieldControlState based on the instrument state.
        /// </summary>
        /// <returns>The FieldControlState.</returns>
        private FieldControlState GetState()
        {
            // Checks run in priority order: disconnected, then error, then ramping or stable. An
            // error is therefore reported even while a ramp is in progress.
            if (!this.Connected)
            {
                return FieldControlState.Off;
            }

            if (this.HasFieldControlError)
            {
                return FieldControlState.Fault;
            }

            if (!this.IsFieldRamping)
            {
                return FieldControlState.OK;
            }

            return FieldControlState.Ramping;
        }

        /// <summary>
        /// Performs do finish operation steps. It will be called in a separate
        /// thread from common threads for all instruments in the experiment
        /// workflow.
        /// </summary>
        /// <param name="cancellationToken">
        /// The cancellation token.
        /// </param>
        private void DoFinishOperations(CancellationToken cancellationToken)
        {
            // it is expected these operations will success.
            // any exception will be handled by experiment workflow.
            // user will be asked to decide retry or proceed with other instruments.
            if (this.Ls625DualSettings.ApplyGoToFieldAtFinish)
            {
                // The finish ramp runs at the present ramp rate. Any exception here goes to the
                // experiment workflow, which asks the user whether to retry.
                this.GoToField(this.Ls625DualSettings.FieldAtFinish);
            }
        }

        /// <summary>
        /// Gets user-friendly plain language description of the do finish operations based
        /// on current settings of the instrument.
        /// </summary>
        /// <returns>
        /// User-friendly plain language description of the do finish operations.
        /// </returns>
        private string GetFinishOperationDescription()
        {
            string result = string.Empty;

            if (this.Ls625DualSettings.ApplyGoToFieldAtFinish)
            {
                result += $"Ramp field to {this.Ls625DualSettings.FieldAtFinish.ConvertTo(this.userPreferences.PreferredFieldUnits)}";
            }

            // When no finish step is enabled, the description states that nothing changes.
            if (string.IsNullOrEmpty(result))
            {
                result = "No change to instrument";
            }

            return result;
        }

        /// <summary>
        /// Initiate ramp, with polling of the ramp status.
        /// </summary>
        private void InitiateRampWithPolling()
        {
            this.rampStatusQueryTimer.Start();
        }

        /// <summary>
        /// Connects both LS625 instances owned by this driver.
        /// </summary>
        private void Connect()
        {
            // Exactly two owned devices are required, in order: index 0 becomes supply A and index
            // 1 becomes supply B.
            if (this.OwnedDevices.Count != 2)
            {
                throw new InvalidOperationException("Expecting exactly two LS625 instances.");
            }

            try
            {
                this.ls625A = (Ls625Driver)this.OwnedDevices[0].Device;
                this.ls625B = (Ls625Driver)this.OwnedDevices[1].Device;
            }
            catch (Exception)
            {
                throw new InvalidOperationException("Expecting exactly two LS625 instances.");
            }

            Ls625DualSettings ls625DualSettings = (Ls625DualSettings)this.Settings;
            this.Name = ls625DualSettings.Name;
            // Child settings are assigned before the children connect, so each one connects with
            // its own configuration.
            this.ls625A.Settings = ls625DualSettings.GetFirstChildSettings();
            this.ls625B.Settings = ls625DualSettings.GetSecondChildSettings();

            this.ls625A.Connected = true;
            this.ls625B.Connected = true;
            // The identity string joins both children's identity responses, so it can only be
            // built after both have connected.
            this.LastIdQueryResponse = this.DriverName
                                     + " A:"
                                     + this.ls625A.LastIdQueryResponse
                                     + " B:"
                                     + this.ls625B.LastIdQueryResponse;

            this.Log("Connected", Category.Info);
            this.Initialize();
            this.OnConnectedComplete();
        }

        /// <summary>
        /// Gets description of errors if any.
        /// </summary>
        /// <returns>Error description.</returns>
        private string GetErrorDescription()
        {
            if (!this.HasFieldControlError)
            {
                return string.Empty;
            }

            string error1 = "Ls625A: " + this.ls625A.FieldControlErrorMessage;
            string error2 = "Ls625B: " + this.ls625B.FieldControlErrorMessage;

            if (!string.IsNullOrEmpty(error1) && !string.IsNullOrEmpty(error2))
            {
                return error1 + ", " + error2;
            }

            if (!string.IsNullOrEmpty(error1))
            {
                return error1;
            }

            return string.IsNullOrEmpty(error2) ? string.Empty : error2;
        }

        /// <summary>
        /// Checks ramp up status and stops polling if applicable.
        /// </summary>
        /// <param name="sender">The timer object that sent this event.</param>
        /// <param name="e">The event data.</param>
        private void RampStatusQueryTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // continue polling until ramp completes
                if (this.CheckRampStatus())
                {
                    this.rampStatusQueryTimer.Stop();
                }
            }
            catch (Exception ex)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex, "LS625Dual update ramp status error");
            }
        }

        /// <summary>
        /// Checks if the ramp up has completed, or if the driver is disconnected.
        /// </summary>
        /// <returns>True if done or disconnected, false if still ramping.</returns>
        private bool CheckRampStatus()
        {
            // monitor pane does not dispose the driver if disconnected.
            // need to stop polling if disconnected.
            if (!this.Connected)
            {
                this.rampStatusQueryTimer.Stop();
                return true;
            }

            if (this.QueryCurrentRampDone())
            {
                // ramp has completed; stop polling
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes a new entry in the log file.
        /// </summary>
        /// <param name="message">
        /// The message to log.
        /// </param>
        /// <param name="category">
        /// The log entry category.
        /// </param>
        private void Log(string message, Category category)
        {
            // Log entries carry the driver name and the instance name, so entries from several
            // controllers can be told apart.
            this.platformLogger.Log(
                this.DriverName + " (" + this.Name + "):  " + message, category, Priority.None);
        }

        /// <summary>
        /// Convert a given Field in Tesla into a current in Amps.
        /// </summary>
        /// <param name="fieldInTesla">The field in Tesla.</param>
        /// <returns>The corresponding current in Amps.</returns>
        private double FieldToCurrent(double fieldInTesla)
        {
            // The combined constant is used, so the result is the total magnet current, not a
            // per-supply current. For example, a rate of 0.01 T/s with a constant of 0.1 T/A gives
            // 0.1 A/s total, which CurrentRampRate then splits into 0.05 A/s per supply.
            return fieldInTesla / this.CachedFieldConstant;
        }
        #endregion

        /// <inheritdoc/>
        MCSPlatformCommon.Models.DeviceMetadataCollection ILs625DualDriver.OwnedDevices
        { 
            get => this.OwnedDevices; 
        }

        /// <inheritdoc/>
        string ILs625DualDriver.InstrumentId
        { 
            get => this.InstrumentId;
        }

        /// <inheritdoc/>
        T ILs625DualDriver.Query<T>(string fmt, object[] args)
        {
            return base.Query<T>(fmt, args);
        }
    }
}
