using System;
using System.Diagnostics;
using System.Windows;
using System.Reflection;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.Utilities.ViewModels;
using PrisaDex.Utilities.Views;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Services.Dialogs;

namespace PrisaDex
{
    /// <summary>
    /// Open-loop field control: the field is never measured, only computed from the supply current
    /// through the selected calibration table.
    /// </summary>
    [Scriptable]
    public class OpenLoopFieldControllerDriver : FieldPlatformDriverBase
    {
        public const string HelpTarget = "OpenLoopFieldControllerDriverModule";

        private const string FieldDataChannelName = "Field";
        private const string FieldControlStateDataChannelName = "Field Control State";
        private const string FieldSetpointDataChannelName = "Field Setpoint";
        private const string CurrentChannelName = "Current";
        private const int MonitorRefreshInterval = 333;
        private const string UtilityHelpContext = "OpenLoopFieldCalibrationUtility.html";

        private readonly IOpenLoopMagnetPowerSupplyFactory supplyFactory;
        private readonly Func<OpenLoopFieldControllerSettings> settingsFactory;
        private readonly ILoggerFacade platformLogger;
        private readonly IDataFeedEngine dataFeedEngine;
        private readonly IDispatcherService dispatcher;
        private readonly IGlobalExecutionService globalExecutionService;
        private readonly IFieldControlConfigurationManager configurationManager;
        private readonly IDialogService dialogService;
        private readonly ICommonDialogService commonDialogService;
        private IMagnetPowerSupplyDriver supply;
        private OpenLoopControlConfiguration openLoopControlConfiguration;
        private IMonitorPaneTemplate monitorPaneTemplate;
        private OpenLoopFieldCalibrationUtilityViewModel openLoopFieldCalibrationUtilityViewModel;
        private UtilityTemplateParameters calibrationUtilityTemplateParameters;
        private bool inRefresh;
        private bool connected;

        public OpenLoopFieldControllerDriver(
            ICommunicator communicator,
            IOpenLoopMagnetPowerSupplyFactory supplyFactory,
            Func<OpenLoopFieldControllerSettings> settingsFactory,
            IDataFeedEngine dataFeedEngine,
            ILoggerFacade platformLogger,
            IDispatcherService dispatcher,
            IGlobalExecutionService globalExecutionService,
            IFieldControlConfigurationManager configurationManager,
            IDialogService dialogService,
            ICommonDialogService commonDialogService)
            : base(communicator, "Open-loop field controller")
        {
            this.supplyFactory = supplyFactory;
            this.settingsFactory = settingsFactory;
            this.platformLogger = platformLogger;
            this.dataFeedEngine = dataFeedEngine;
            this.dispatcher = dispatcher;
            this.globalExecutionService = globalExecutionService;
            this.configurationManager = configurationManager;
            this.dialogService = dialogService;
            this.commonDialogService = commonDialogService;
            DriverName = "OLFieldController";
            Description = "Open-loop field controller";
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();
        }

        public bool CanDoField => openLoopControlConfiguration != null;

        public override string DriverName { get; }

        public override bool Connected
        {
            get => connected;
            set
            {
                // Setting the same state twice does nothing, so the disconnect callback can fire
                // repeatedly without side effects.
                if (Connected == value)
                {
                    return;
                }

                if (value)
                {
                    Log("Connected", Category.Operational);
                    OpenLoopFieldControllerSettings settings = (OpenLoopFieldControllerSettings)Settings;
                    // The configuration may be null, which leaves CanDoField false and makes every
                    // field operation throw.
                    openLoopControlConfiguration = (OpenLoopControlConfiguration)settings.GetSelectedFieldControlConfiguration();
                    supply = supplyFactory.Create(settings.MagnetPowerSupplyReference, () =>
                    {
                        // Runs when the supply drops; it reenters this setter with false, which
                        // ends in Disconnect.
                        Connected = false; // This could get called in UI or comm thread
                        Log("Magnet power supply was disconnected. Disconnecting OLFieldController.", Category.Operational);
                    });
                    if (supply != null)
                    {
                        Log("Attaching magnet power supply.", Category.Operational);
                    }
                    // The flag is set before Initialize so the first timer tick already sees a
                    // connected driver.
                    connected = true;
                    Initialize();
                    OnConnectedComplete();
                    SetUtilityEnabledState(true);
                }
                else
                {
                    SetUtilityEnabledState(false);
                    Log("Disconnected", Category.Operational);
                    Disconnect();
                }
                RaisePropertyChanged();

                void SetUtilityEnabledState(bool enabled)
                {
                    if (calibrationUtilityTemplateParameters != null)
                    {
                        // Template parameters are UI-bound, and this setter can run on the
                        // communication thread, so the change is marshalled to the dispatcher.
                        dispatcher.Invoke(() =>
                        {
                            calibrationUtilityTemplateParameters.NavigationEnabled = enabled;
                        });
                    }
                }
            }
        }

        public DataChannel FieldDataChannel { get; private set; }
        public DataChannel FieldControlStateDataChannel { get; private set; }
        public DataChannel FieldSetPointDataChannel { get; private set; }
        public DataChannel CurrentDataChanel { get; private set; }

        [Scriptable]
        public override FieldControlState FieldControlState => GetState();

        [Scriptable]
        public override Field FieldSetPoint
        {
            get
            {
                // The setpoint is the field the table gives for the supply's set current, not a
                // stored field value.
                ThrowIfNotConnected();
                return CurrentToField(supply.SetCurrent);
            }
            set => StartGoToField(value);
        }

        [Scriptable]
        public override Field Field
        {
            get
            {
                ThrowIfNotConnected();
                return CurrentToField(supply.OutputCurrent);
            }
        }

        [Scriptable]
        public override Field MaximumFieldSetpoint
        {
            get
            {
                ThrowIfNotConnected();
                // With no configuration the limit is infinite, though reaching here requires a
                // connection, and field operations still refuse without one.
                return Field.Gauss(CanDoField ? openLoopControlConfiguration.CalibrationTable.MaxField : double.PositiveInfinity);
            }
        }

        [Scriptable]
        public override bool FieldIsVariable => true;

        [Scriptable]
        public override double MaxFieldControlCurrentInAmps
        {
            get
            {
                ThrowIfNotConnected();
                return openLoopControlConfiguration.CalibrationTable.MaxCurrent;
            }
        }

        [Scriptable]
        public override double FieldControlCurrentInAmps
        {
            get
            {
                ThrowIfNotConnected();
                return supply.OutputCurrent;
            }
        }

        [Scriptable]
        public override bool FieldControlCurrentInAmpsSupported => true;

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
                ThrowIfNotConnected();
                supply.CurrentRampRate = value;
            }
        }

        [Scriptable]
        public override bool HasFieldControlError
        {
            get
            {
                ThrowIfNotConnected();
                return supply.HasInstrumentErrors;
            }
        }

        [Scriptable]
        public override string FieldControlErrorMessage
        {
            get
            {
                ThrowIfNotConnected();
                return supply.InstrumentErrorMessage;
            }
        }

        [Scriptable]
        public override bool IsFieldRamping
        {
            get
            {
                ThrowIfNotConnected();
                return supply.IsCurrentRamping;
            }
        }

        /// <summary>
        /// Created on first use so the calibration utility shares a single view model across its
        /// main view and ribbon tab.
        /// </summary>
        private OpenLoopFieldCalibrationUtilityViewModel OpenLoopFieldCalibrationUtilityViewModel
        {
            get
            {
                if (openLoopFieldCalibrationUtilityViewModel != null)
                {
                    return openLoopFieldCalibrationUtilityViewModel;
                }
                else
                {
                    openLoopFieldCalibrationUtilityViewModel = new OpenLoopFieldCalibrationUtilityViewModel(
                        globalExecutionService, configurationManager, dialogService, commonDialogService);
                    return openLoopFieldCalibrationUtilityViewModel;
                }
            }
        }

        public override void Disconnect()
        {
            // Raising inRefresh stops a pending tick from reading the supply while it is being
            // cleared.
            inRefresh = true;
            // monitorPaneTemplate is assigned only by AddToMonitorPane.
            monitorPaneTemplate?.RefreshTimer.Stop();
            connected = false;
            Log("Disconnected", Category.Operational);
            supply = null;
            inRefresh = false;
        }

        public override void CancelLongRunningProcesses()
        {
            supply?.CancelLongRunningProcesses();
        }

        public override DeviceSettings GetDefaultSettings() => settingsFactory.Invoke();

        public override void AddToMonitorPane(IMonitorPaneTemplate template)
        {
            monitorPaneTemplate = template;
            InstantiateDataChannels();
            OpenLoopFieldControllerMonitor viewModel = new OpenLoopFieldControllerMonitor
                (new OpenLoopFieldControllerMonitorViewModel(this, template));
            monitorPaneTemplate.Header = $"Open Loop Field (\"{Name}\")";
            monitorPaneTemplate.EmbeddedView = viewModel;
            monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(MonitorRefreshInterval);
            monitorPaneTemplate.RefreshTimer.Tick += MonitorRefreshTimer_Tick;
            monitorPaneTemplate.ConnectionSwitchEnabled = true;
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
            AddOpenLoopFieldCalibrationUtility(templateService);
        }

        [Scriptable]
        public override void GoToField(Field setPoint)
        {
            ThrowIfNotConnected();
            ThrowIfOpenLoopConfigurationInvalid();
            // Conversion to gauss can yield no value; the request is then silently dropped.
            Field setpointInGauss = setPoint.ConvertTo(FieldUnits.Gauss);
            if (setpointInGauss.Value == null)
            {
                return;
            }
            // When there is no maximum the setpoint is its own limit, so no clamping occurs.
            double? limitInGauss = MaximumFieldSetpoint.Value ?? setpointInGauss.Value;
            double? setpointGauss = setpointInGauss.Value;
            // Only the magnitude is compared, and a clamped request keeps its sign; for example
            // -600 G with a 500 G limit becomes -500 G.
            double? actualSetpointGauss =
                Math.Abs(setpointGauss ?? 0) > limitInGauss
                    ? Math.Sign(setpointGauss ?? 0) * limitInGauss
                    : setpointGauss;
            double current = openLoopControlConfiguration.CalibrationTable.GetInterpolatedCurrentValue(actualSetpointGauss ?? 0);
            Log($"Field setpoint set to {actualSetpointGauss}", Category.Operational);
            supply?.RampToCurrent(current);
        }

        [Scriptable]
        public override void GoToField(Field setPoint, double rampRate)
        {
            ThrowIfNotConnected();
            ThrowIfOpenLoopConfigurationInvalid();
            // The rate is treated as a field quantity per second in the setpoint's units, then
            // converted to gauss.
            Field rampRateInGaussPerSecond = new Field(rampRate, setPoint.Units);
            Field setpointInGauss = setPoint.ConvertTo(FieldUnits.Gauss);
            double? rampRateGpS = rampRateInGaussPerSecond.ConvertTo(FieldUnits.Gauss).Value;
            Debug.Assert(rampRateGpS != null, "Sanity check");
            // The ramp rate in G/s is turned into A/s by the table's full-scale current per field.
            double currentRampRate = rampRateGpS.Value * openLoopControlConfiguration.CalibrationTable.MaxCurrent / openLoopControlConfiguration.CalibrationTable.MaxField;
            if (setpointInGauss.Value == null)
            {
                return;
            }
            double? limitInGauss = MaximumFieldSetpoint.Value ?? setpointInGauss.Value;
            double? setpointGauss = setpointInGauss.Value;
            double? actualSetpointGauss =
                Math.Abs(setpointGauss ?? 0) > limitInGauss
                    ? Math.Sign(setpointGauss ?? 0) * limitInGauss
                    : setpointGauss;
            double current = openLoopControlConfiguration.CalibrationTable.GetInterpolatedCurrentValue(actualSetpointGauss ?? 0);
            Log($"Field set point set to {actualSetpointGauss}", Category.Operational);
            // The rate is applied before the ramp starts so the new ramp uses it.
            supply.CurrentRampRate = currentRampRate;
            supply?.RampToCurrent(current);
        }

        public override void Initialize()
        {
            monitorPaneTemplate?.RefreshTimer.Start();
        }

        [Scriptable]
        public override void StartGoToField(Field setPoint)
        {
            ThrowIfNotConnected();
            ThrowIfOpenLoopConfigurationInvalid();
            Field setpointInGauss = setPoint.ConvertTo(FieldUnits.Gauss);
            if (setpointInGauss.Value == null)
            {
                return;
            }
            double? limitInGauss = MaximumFieldSetpoint.Value ?? setpointInGauss.Value;
            double? setpointGauss = setpointInGauss.Value;
            double? actualSetpointGauss =
                Math.Abs(setpointGauss ?? 0) > limitInGauss
                    ? Math.Sign(setpointGauss ?? 0) * limitInGauss
                    : setpointGauss;
            double current = openLoopControlConfiguration.CalibrationTable.GetInterpolatedCurrentValue(actualSetpointGauss ?? 0);
            Log($"Field setpoint set to {actualSetpointGauss}", Category.Operational);
            supply?.StartRampToCurrent(current);
        }

        [Scriptable]
        public override void StartGoToField(Field setPoint, double rampRate)
        {
            ThrowIfNotConnected();
            ThrowIfOpenLoopConfigurationInvalid();
            Field setpointInGauss = setPoint.ConvertTo(FieldUnits.Gauss);
            if (setpointInGauss.Value == null)
            {
                return;
            }
            Field rampRateInGaussPerSecond = new Field(rampRate, setPoint.Units);
            double? rampRateGpS = rampRateInGaussPerSecond.ConvertTo(FieldUnits.Gauss).Value;
            Debug.Assert(rampRateGpS != null, "Sanity check");
            double currentRampRate = rampRateGpS.Value * openLoopControlConfiguration.CalibrationTable.MaxCurrent / openLoopControlConfiguration.CalibrationTable.MaxField;
            double? limitInGauss = MaximumFieldSetpoint.Value ?? setpointInGauss.Value;
            double? setpointGauss = setpointInGauss.Value;
            double? actualSetpointGauss =
                Math.Abs(setpointGauss ?? 0) > limitInGauss
                    ? Math.Sign(setpointGauss ?? 0) * limitInGauss
                    : setpointGauss;
            double current = openLoopControlConfiguration.CalibrationTable.GetInterpolatedCurrentValue(actualSetpointGauss ?? 0);
            Log($"Field set point set to {actualSetpointGauss}", Category.Operational);
            supply.CurrentRampRate = currentRampRate;
            supply?.StartRampToCurrent(current);
        }

        /// <summary>
        /// States are checked in priority order: disconnected, then instrument error, then ramping
        /// versus idle.
        /// </summary>
        private FieldControlState GetState()
        {
            if (!Connected)
            {
                return FieldControlState.Off;
            }
            if (HasFieldControlError)
            {
                return FieldControlState.Fault;
            }
            if (!IsFieldRamping)
            {
                return FieldControlState.OK;
            }
            return FieldControlState.Ramping;
        }

        private void Log(string message, Category category)
        {
            platformLogger.Log($"{DriverName} ({Name}):  {message}", category);
        }

        /// <summary>
        /// Every channel is added to DataChannels by name, so calling this twice on the same driver
        /// would add duplicate keys.
        /// </summary>
        private void InstantiateDataChannels()
        {
            FieldDataChannel = new DataChannel(
                Name, FieldDataChannelName, "Field magnitude",
                DataType.Field, 500.0);
            DataChannels.Add(FieldDataChannel.ChannelName, FieldDataChannel);
            FieldControlStateDataChannel = new DataChannel(
                Name, FieldControlStateDataChannelName, "Field control state",
                DataType.String, 500.0);
            DataChannels.Add(FieldControlStateDataChannel.ChannelName, FieldControlStateDataChannel);
            FieldSetPointDataChannel = new DataChannel(
                Name, FieldSetpointDataChannelName, "Field setpoint",
                DataType.Field, 500.0);
            DataChannels.Add(FieldSetPointDataChannel.ChannelName, FieldSetPointDataChannel);
            CurrentDataChanel = new DataChannel(
                Name, CurrentChannelName, "Current in Amps",
                DataType.Double, 500.0);
            DataChannels.Add(CurrentDataChanel.ChannelName, CurrentDataChanel);
            dataFeedEngine.AddRange(DataChannels.Values);
        }

        private void MonitorRefreshTimer_Tick(object sender, EventArgs e)
        {
            // Skips a tick while one is still running or while Disconnect is clearing the supply.
            if (inRefresh || !Connected)
            {
                return;
            }
            inRefresh = true;
            double currentAmps = FieldControlCurrentInAmps;
            // Read before the CanDoField check so current and state stay live even without a
            // calibration table.
            FieldControlState controlState = FieldControlState;
            CurrentDataChanel.UpdateCurrentValue(currentAmps);
            FieldControlStateDataChannel.UpdateCurrentValue(controlState);
            if (CanDoField)
            {
                Field fieldSetpoint = FieldSetPoint;
                FieldSetPointDataChannel.UpdateCurrentValue(fieldSetpoint);
                // The measured field is derived from the output current read above, keeping field
                // and current values from the same sample.
                FieldDataChannel.UpdateCurrentValue(CurrentToField(currentAmps));
            }
            inRefresh = false;
        }

        private Field CurrentToField(double currentInAmps)
        {
            ThrowIfOpenLoopConfigurationInvalid();
            return Field.Gauss(openLoopControlConfiguration.CalibrationTable.GetInterpolatedFieldValue(currentInAmps));
        }

        private void AddOpenLoopFieldCalibrationUtility(IUtilityTemplateService utilityTemplateService)
        {
            // Only one calibration utility is installed per application, even with several
            // drivers.
            if (utilityTemplateService.IsUtilityInstalled("Open Loop Field Calibration"))
            {
                return;
            }
            const string imagePath = "OpenLoopFieldCalibration.png";
            System.Windows.Controls.Image image = ImageResourceLoader.LoadCallingAssemblyImage(imagePath);
            calibrationUtilityTemplateParameters = new UtilityTemplateParameters(
                 () => new OpenLoopFieldCalibrationUtilityView(OpenLoopFieldCalibrationUtilityViewModel),
                 () => new OpenLoopFieldCalibrationUtilityRibbonTabView(OpenLoopFieldCalibrationUtilityViewModel))
            {
                Device = this,
                Header = "Open Loop Field Calibration",
                HelpTarget = HelpTarget,
                HelpContext = UtilityHelpContext,
                NavigationEnabled = Connected,
                NavigationCompleteCallback = OpenLoopFieldCalibrationUtilityNavigationComplete,
                Icon = image
            };
            utilityTemplateService.AddUtility(calibrationUtilityTemplateParameters);
        }

        private void ThrowIfOpenLoopConfigurationInvalid()
        {
            if (!CanDoField)
            {
                throw new InvalidOperationException("Field operations are not possible without a valid open-loop field configuration. Go to the system configuration and ensure there is a single open-loop configuration selected.");
            }
        }

        private void OpenLoopFieldCalibrationUtilityNavigationComplete(IUtilityTemplate obj)
        {
            OpenLoopFieldCalibrationUtilityViewModel.UtilityTemplate = obj;
        }
    }
}
