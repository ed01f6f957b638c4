using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
    [Scriptable]
    public class Ls64XDriver : DriverBase, IMagnetPowerSupply, ILs64XDriver
    {
        /// <summary>
        /// Index 0 is a zero placeholder, so bitFlags[n] equals 1 &lt;&lt; (n - 1) for n from 1 to
        /// 8; for example, bitFlags[3] is 4.
        /// </summary>
        private readonly int[] bitFlags = new int[]
        {
            0, 1, 2, 4, 8, 16, 32, 64, 128
        };

        public const String CurrentAmplitudeDataChannelName = "CurrentAmplitude";
        public const String CurrentRampRateDataChannelName = "CurrentRampRate";
        public const String CurrentRampRateLimitDataChannelName = "CurrentRampRateLimit";
        private const Int32 DataChannelRefreshInterval = 2000;
        const Int32 RampPollInterval = 500;

        private readonly ILoggerFacade platformLogger;
        private readonly ITimer rampStatusQueryTimer;
        private readonly ManualResetEventSlim refreshResetEvent;
        private readonly ILs64XFactory supplyFactory;

        private CancellationTokenSource cancellationTokenSource;
        private Boolean initialized;
        private IMonitorPaneTemplate monitorPaneTemplate;

        private IMagnetPowerSupply supply;

        public Ls64XDriver(ILs64XFactory supplyFactory, ITimer timer, IDataFeedEngine dataFeedEngine,
            ILoggerFacade platformLogger)
        {
            this.supplyFactory = supplyFactory;

            DriverName = "Ls64x";
            Description = "PrisaDex 643/8 MPS controller";
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            DataFeedEngine = dataFeedEngine;

            refreshResetEvent = new ManualResetEventSlim(true);

            rampStatusQueryTimer = timer;
            rampStatusQueryTimer.Interval = TimeSpan.FromMilliseconds(RampPollInterval);
            rampStatusQueryTimer.Tick += RampStatusQueryTimer_Tick;

            this.platformLogger = platformLogger;

            // The disconnect callback waits on the refresh event, so disconnection does not finish
            // while a data-channel refresh is still running.
            RegisterDisconnectCallback(DisconnectCallback, 750);
            cancellationTokenSource = null;
        }

        public override Boolean Connected
        {
            // Only true once the supply exists and Initialize has finished. Setup steps use
            // ThrowIfNotConnecting, which checks only the supply, so they can run before this
            // becomes true.
            get => supply != null && initialized;
            set
            {
                if (Connected == value)
                {
                    return;
                }

                // Refresh timer ticks are stopped before the supply is swapped, so no tick reads a
                // supply that is half set up or already released.
                StopDataChannelUpdates();

                if (value)
                {
                    Ls64XSettings ls64xSettings = Ls64XSettings;
                    Boolean useSimulator = Settings.CurrentInterface == "Simulator";
                    supply = supplyFactory.Create(useSimulator, ls64xSettings);
                    if (supply != null)
                    {
                        InitializeCommunicationLogger(ls64xSettings.CurrentInterfaceSettings);
                    }

                    try
                    {
                        // Initialize runs before initialized is set. It only calls members guarded by
                        // ThrowIfNotConnecting, because ThrowIfNotConnected would fail here.
                        Initialize();
                        initialized = true;
                        // ApplySettings runs after initialized is true, because setting
                        // ProgrammingMode requires the full Connected state.
                        ApplySettings();
                    }
                    catch
                    {
                        Disconnect();
                        throw;
                    }
                    OnConnectedComplete();
                    StartDataChannelUpdates();
                    Log(nameof(Connected), Category.Debug);
                }
                else
                {
                    ExecuteDisconnectCallbacks();
                    Disconnect();
                    SetDataChannelsInactive();
                }

                RaisePropertyChanged(nameof(Connected));
            }
        }

        public Ls64XSettings Ls64XSettings => (Ls64XSettings)Settings;

        public DataChannel CurrentAmplitudeDataChannel { get; private set; }

        [Scriptable]
        public String InstrumentId
        {
            get
            {
                String idQuery = Settings.IdQuery;
                if (String.IsNullOrWhiteSpace(idQuery))
                {
                    return String.Empty;
                }

                return Query(idQuery);
            }
        }

        #region IMagnetPowerSupply Members 

        /// <summary>
        /// Gets the current limit in Amps.
        /// </summary>
        [Scriptable]
        public Double CurrentLimit
        {
            get
            {
                ThrowIfNotConnected();
                return supply.CurrentLimit;
            }
        }

        /// <summary>
        /// Gets the ac peak voltage.
        /// </summary>
        /// <value>The ac peak voltage.</value>
        public Double MaxAcPeakVoltage => ((Ls64XSettings)Settings).Model == Ls64XModel.Ls648 ? 5 : 10;

        /// <summary>
        /// Gets or sets the programming mode of the Ls64x.
        /// </summary>
        [Scriptable]
        public ProgrammingMode ProgrammingMode
        {
            get
            {
                ThrowIfNotConnected();
                return supply.ProgrammingMode;
            }
            set
            {
                ThrowIfNotConnected();
                const Int32 retryLimit = 10;
                Int32 tryCount = 1;

                // Makes up to 10 attempts, each checking the read-back mode first and then waiting
                // one poll interval, so it can block for about 5 seconds before it throws.
                while (tryCount++ <= retryLimit)
                {
                    if (supply.ProgrammingMode == value)
                    {
                        return;
                    }

                    supply.ProgrammingMode = value;
                    Task.Delay(RampPollInterval).Wait();
                }

                throw new OperationFailedException($"Unable to set Ls64x programming mode to {value}");
            }
        }

        /// <summary>
        /// Gets or sets the current ramp rate in Amps per second.
        /// </summary>
        [Scriptable]
        public Double CurrentRampRate
        {
            get
            {
                ThrowIfNotConnected();
                return supply.CurrentRampRate;
            }
            set
            {
                // Uses the connecting check so Initialize and ApplySettings can set this before
                // the driver reports Connected.
                ThrowIfNotConnecting();
                supply.CurrentRampRate = value;
                CurrentRampRateDataChannel?.UpdateCurrentValue(value);
            }
        }

        /// <summary>
        /// Gets the current ramp rate data channel.
        /// </summary>
        public DataChannel CurrentRampRateDataChannel { get; private set; }

        /// <summary>
        /// Gets the current ramp rate limit data channel.
        /// </summary>
        public DataChannel CurrentRampRateLimitDataChannel { get; private set; }

        public override String DriverName { get; }

        /// <summary>
        /// Gets whether or not errors exist on the instrument.  Use QueryErrorCodes to retrieve the errors.
        /// </summary>
        [Scriptable]
        public Boolean HasInstrumentErrors
        {
            get
            {
                Int32[] errors = QueryErrorCodes();
                // Index 0 holds the hardware error bits and index 1 the operational error bits;
                // either being nonzero counts as an error.
                return errors[0] != 0 || errors[1] != 0;
            }
        }

        /// <summary>
        /// The error message associated with a hardware error or operational error.  If both a 
        /// hardware error and operational error exist (not likely), only the hardware error will 
        /// be returned.
        /// </summary>
        [Scriptable]
        public string InstrumentErrorMessage
        {
            get
            {
                // The instrument is queried twice: once here and once below. Errors could change
                // between the two queries.
                if (!HasInstrumentErrors)
                {
                    return string.Empty;
                }

                Int32[] errors = QueryErrorCodes();
                Ls64XReal.HardwareError hardwareErrors = (Ls64XReal.HardwareError)errors[0];
                if (hardwareErrors != Ls64XReal.HardwareError.NoError)
                {
                    return GetHardwareErrorDescription(hardwareErrors);
                }

                Ls64XReal.OperationalError operationalErrors = (Ls64XReal.OperationalError)errors[1];
                return GetOperationalErrorDescription(operationalErrors);
            }
        }

        /// <summary>
        /// Gets a flag indicting whether or not the ramp generator is ramping the current.
        /// </summary>
        [Scriptable]
        public Boolean IsCurrentRamping { get; private set; }

        /// <summary>
        /// Gets the output current actually being applied.  Depending upon the setting and resolution of
        /// the instrument, the output current may differ from the commanded output current.
        /// </summary>
        [Scriptable]
        public Double OutputCurrent
        {
            get
            {
                ThrowIfNotConnected();
                return supply.OutputCurrent;
            }
        }

        /// <summary>
        /// Gets or sets whether or not ramp segments are enabled.
        /// </summary>
        [Scriptable]
        public Boolean RampSegmentsEnabled
        {
            get
            {
                ThrowIfNotConnected();
                return supply.RampSegmentsEnabled;
            }
            set
            {
                ThrowIfNotConnecting();
                supply.RampSegmentsEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets the desired output current.
        /// </summary>
        [Scriptable]
        public Double SetCurrent
        {
            get
            {
                ThrowIfNotConnected();
                return supply.SetCurrent;
            }
            set
            {
                ThrowIfNotConnected();

                Log($"Current setpoint set to {value}", Category.Debug);

                supply.SetCurrent = value;
                RaisePropertyChanged(nameof(SetCurrent));

                // The ramp is started after the setpoint is written, and the output is turned on
                // last.
                InitiateRampWithPolling();
            }
        }

        #endregion

        protected IDataFeedEngine DataFeedEngine { get; }

        public event EventHandler DisconnectionComplete;

        public override InstrumentFinishOperation GetFinishOperation()
        {
            return new InstrumentFinishOperation(GetFinishOperationDescription(), DoFinishOperations)
            {
                InstrumentName = Name,
                IsEnabled = true
            };
        }

        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            InstantiateDataChannels();

            String key = templateService.AddTemplate(this);
            monitorPaneTemplate = templateService.GetTemplate(key);
            Ls64XDriverMonitor viewModel = new Ls64XDriverMonitor(new Ls64XDriverMonitorViewModel(this, monitorPaneTemplate));
            monitorPaneTemplate.Header = $"{Description} (\"{Name}\")";
            monitorPaneTemplate.EmbeddedView = viewModel;
            monitorPaneTemplate.ValueVisible = true;
            monitorPaneTemplate.StatusVisible = true;
            monitorPaneTemplate.ConnectionSwitchEnabled = true;
            monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(DataChannelRefreshInterval);
            monitorPaneTemplate.RefreshTimer.Tick += DataChannelTimer_Tick;
        }
        
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        public override void CancelLongRunningProcesses()
        {
            cancellationTokenSource?.Cancel();
        }

        public void ClearError()
        {
            ThrowIfNotConnected();
            supply.ClearError();
        }

        /// <summary>
        /// Turns the ramping generator output on or off.
        /// </summary>
        /// <param name="onOff">if true the ramping generator output is turned on; otherwise turned off</param>
        [Scriptable]
        public void ConfigureOutput(Boolean onOff)
        {
            ThrowIfNotConnected();
            supply.ConfigureOutput(onOff);
        }

        /// <summary>
        /// Configures the specified ramp segment (1-5) with its target current and ramp rate.
        /// </summary>
        /// <param name="segment">The ordinal identifier for the segment</param>
        /// <param name="current">The target current for this ramp segment</param>
        /// <param name="rampRate">The rate to use on the segment</param>
        [Scriptable]
        public void ConfigureRampSegment(Int32 segment, Double current, Double rampRate)
        {
            ThrowIfNotConnecting();
            supply.ConfigureRampSegment(segment, current, rampRate);
        }

        public override void Disconnect()
        {
            try
            {
                IMagnetPowerSupply tempSupply = supply;
                supply = null;

                tempSupply?.Disconnect();

                Log("Disconnected", Category.Debug);
            }
            finally
            {
                initialized = false;
            }
        }

        public override DeviceSettings GetDefaultSettings() => new Ls64XSettings();


        /// <summary>
        /// Gets the limits of the supply: current and current ramp rate.
        /// </summary>
        /// <returns>
        /// Returns a double[] independently representing the current and rate limits, respectively.
        /// </returns>
        public Double[] GetOutputLimits()
        {
            ThrowIfNotConnected();
            return supply.GetOutputLimits();
        }

        public override void Initialize()
        {
            MagnetPowerSupplySettings mpsSettings = ((Ls64XSettings)Settings).GetModelSettings();

            LastIdQueryResponse = supply.LastIdQueryResponse;
            SetOutputLimits(mpsSettings.OutputCurrentLimitInAmps, mpsSettings.OutputCurrentRampRateLimitInAmpsPerSecond);
            CurrentRampRate = mpsSettings.OutputCurrentRampRateInAmpsPerSecond;
            // Always configures exactly five segments, so both settings arrays need at least five
            // entries.
            for (Int32 ii = 0; ii < 5; ++ii)
            {
                ConfigureRampSegment(ii + 1, mpsSettings.RampSegmentCurrentsInAmps[ii],
                    mpsSettings.RampSegmentRatesInAmpsPerSecond[ii]);
            }

            RampSegmentsEnabled = mpsSettings.EnableRampSegments;
        }

        /// <summary>
        /// Writes the specified query and returns the result; the method will block until
        /// a response has been given or the query times out.
        /// </summary>
        /// <param name="query">The query to submit</param>
        [Scriptable]
        public String Query(String query)
        {
            ThrowIfNotConnected();
            return supply.Query(query);
        }

        /// <summary>
        /// Writes the specified query and returns the result; the method will block until
        /// a response has been given or the query times out.
        /// </summary>
        /// <param name="query">The query to submit</param>
        /// <param name="timeoutInMilliseconds">The timeout for the query in milliseconds.</param>
        [Scriptable]
        public String Query(String query, Int32 timeoutInMilliseconds)
        {
            ThrowIfNotConnected();
            return supply.Query(query, timeoutInMilliseconds);
        }

        public Boolean QueryCurrentRampDone()
        {
            ThrowIfNotConnected();
            return supply.QueryCurrentRampDone();
        }

        public Int32[] QueryErrorCodes()
        {
            ThrowIfNotConnected();
            return supply.QueryErrorCodes();
        }

        /// <summary>
        /// Starts the ramp to the specified current, blocking until
        /// the ramping is complete.
        /// </summary>
        [Scriptable]
        public void RampToCurrent(Double current)
        {
            try
            {
                // A non-null token source makes InitiateRampWithPolling skip the timer, so this
                // loop does the polling itself instead of the timer.
                cancellationTokenSource = new CancellationTokenSource();
                SetCurrent = current;

                while (IsCurrentRamping)
                {
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();

                    // Cancellation surfaces as an OperationCanceledException, and the finally
                    // block still disposes and clears the token source and leaves a ramp still
                    // running to the timer.
                    Task.Delay(RampPollInterval, cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
                    CheckRampStatus();
                }
            }
            finally
            {
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
                if (IsCurrentRamping)
                {
                    rampStatusQueryTimer.Start();
                }
            }
        }

        /// <summary>
        /// Reads the output of the device for a value or error.  This method will block until a response has been made.
        /// </summary>
        [Scriptable]
        public String Read()
        {
            ThrowIfNotConnected();
            return supply.Read();
        }

        public void SetOutputLimits(Double currentLimit, Double currentRampRateLimit)
        {
            ThrowIfNotConnecting();
            supply.SetOutputLimits(currentLimit, currentRampRateLimit);
        }

        /// <summary>
        /// Starts the ramp to the specified current, and this method
        /// will not blocked to wait for the ramping to complete.
        /// </summary>
        [Scriptable]
        public void StartRampToCurrent(Double current)
        {
            SetCurrent = current;
        }

        /// <summary>
        /// Writes the specified command to the device.
        /// </summary>
        [Scriptable]
        public void Write(String command)
        {
            ThrowIfNotConnected();
            supply.Write(command);
        }

        protected virtual void ApplySettings()
        {
            Ls64XSettings ls64xSettings = (Ls64XSettings)Settings;
            if (ls64xSettings.ApplyOutputLimits)
            {
                SetOutputLimits(ls64xSettings.OutputCurrentLimitInAmps,
                    ls64xSettings.OutputCurrentRampRateLimitInAmpsPerSecond);
            }

            if (ls64xSettings.ApplyOutputCurrentRampRateInAmpsPerSecond)
            {
                CurrentRampRate = ls64xSettings.OutputCurrentRampRateInAmpsPerSecond;
            }

            if (ls64xSettings.ApplyProgrammingMode)
            {
                ProgrammingMode = ls64xSettings.ProgrammingMode;
            }

            if (ls64xSettings.ApplyEnableRampSegments)
            {
                RampSegmentsEnabled = ls64xSettings.EnableRampSegments;
                if (RampSegmentsEnabled)
                {
                    // Loops over the currents array's length and indexes the rates array with it,
                    // so the rates array must be at least as long.
                    for (Int32 index = 0; index < ls64xSettings.RampSegmentCurrentsInAmps.Length; ++index)
                    {
                        Double current = ls64xSettings.RampSegmentCurrentsInAmps[index];
                        Double saveAmount = ls64xSettings.RampSegmentRatesInAmpsPerSecond[index];
                        ConfigureRampSegment(index + 1, current, saveAmount);
                    }
                }
            }
        }

        protected void InstantiateDataChannels()
        {
            CurrentAmplitudeDataChannel = new DataChannel(Name, CurrentAmplitudeDataChannelName, "Current amplitude", 
                DataType.Double, DataChannelRefreshInterval);
            DataChannels.Add(CurrentAmplitudeDataChannel.ChannelName, CurrentAmplitudeDataChannel);

            CurrentRampRateDataChannel = new DataChannel(Name, CurrentRampRateDataChannelName, "Current Ramp Rate", DataType.Double, DataChannelRefreshInterval);
            DataChannels.Add(CurrentRampRateDataChannel.ChannelName, CurrentRampRateDataChannel);

            CurrentRampRateLimitDataChannel = new DataChannel(Name, CurrentRampRateLimitDataChannelName, "Current RampRateLimit", DataType.Double, DataChannelRefreshInterval);
            DataChannels.Add(CurrentRampRateLimitDataChannel.ChannelName, CurrentRampRateLimitDataChannel);

            DataFeedEngine.AddRange(DataChannels.Values);
        }

        protected virtual void OnDisconnectionComplete()
        {
            DisconnectionComplete?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RefreshDataChannelValues()
        {
            if (!Connected)
            {
                return;
            }

            if (DataChannels == null)
            {
                return;
            }

            CurrentAmplitudeDataChannel.UpdateCurrentValue(OutputCurrent);
            CurrentRampRateDataChannel.UpdateCurrentValue(CurrentRampRate);
            Double[] limits = GetOutputLimits();
            // Index 1 of the output limits is the ramp-rate limit; index 0 is the current limit.
            CurrentRampRateLimitDataChannel.UpdateCurrentValue(limits[1]);
        }

        protected override void InitializeCommunicationLogger(InterfaceSettings currentInterfaceSettings)
        {
            base.InitializeCommunicationLogger(currentInterfaceSettings);

            Ls64XReal ls64XReal = supply as Ls64XReal;
            if (ls64XReal?.Communicator != null)
            {
                ls64XReal.Communicator.CommunicationLogger = CommunicationLogger;
            }
        }

        protected virtual void DoFinishOperations(CancellationToken cancellationToken)
        {
            if (Ls64XSettings.ApplyProgrammingModeAtFinish)
            {
                ProgrammingMode = Ls64XSettings.ProgrammingModeAtFinish;
            }

            if (Ls64XSettings.ApplyCurrentAtFinish)
            {
                // Cancelling the finish operation cancels the blocking ramp through
                // CancelLongRunningProcesses.
                cancellationToken.Register(CancelLongRunningProcesses);
                RampToCurrent(Ls64XSettings.CurrentAtFinish);
            }
        }

        protected virtual String GetFinishOperationDescription()
        {
            String message = String.Empty;

            if (Ls64XSettings.ApplyProgrammingModeAtFinish)
            {
                message += $"Change to {Ls64XSettings.ProgrammingModeAtFinish} programming mode";
            }

            if (Ls64XSettings.ApplyCurrentAtFinish)
            {
                if (!String.IsNullOrEmpty(message))
                {
                    message += ", ";
                }
                message += $"Go to {Ls64XSettings.CurrentAtFinish} A";
            }

            if (String.IsNullOrEmpty(message))
            {
                message = "No change to instrument";
            }

            return message;
        }

        private String BuildAggregateErrorDescription(List<String> descriptions)
        {
            StringBuilder builder = new StringBuilder();

            foreach (String description in descriptions)
            {
                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }
                builder.Append(description);
            }

            // The TrimEnd only matters when a description itself ends with a comma or space. The
            // separators are only ever placed between entries.
            return builder.ToString().TrimEnd(',', ' ');
        }

        private Boolean CheckRampStatus()
        {
            if (!Connected)
            {
                IsCurrentRamping = false;
                RaisePropertyChanged(nameof(IsCurrentRamping));
                // Returns true when disconnected, so the poll timer stops instead of querying a
                // missing supply.
                return true;
            }

            if (!supply.QueryCurrentRampDone())
            {
                return false;
            }

            Log($"Ramp to current setpoint, {SetCurrent} A, complete", Category.Debug);
            IsCurrentRamping = false;
            RaisePropertyChanged(nameof(IsCurrentRamping));
            return true;
        }

        private void DataChannelTimer_Tick(Object sender, EventArgs e)
        {
            // Skips the tick if the previous refresh has not finished, so refreshes never overlap.
            if (!refreshResetEvent.IsSet)
            {
                return;
            }

            refreshResetEvent.Reset();
            try
            {
                if (!Connected)
                {
                    return;
                }

                RefreshDataChannelValues();
                RefreshPropertyValues();
            }
            catch (Exception exception)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "Ls64X error updating data channels");
            }
            finally
            {
                refreshResetEvent.Set();
            }
        }

        private void DisconnectCallback()
        {
            // Waits at most one refresh interval (2000 ms) for a refresh in progress, then reports
            // completion anyway.
            refreshResetEvent.Wait(DataChannelRefreshInterval);
            OnDisconnectionComplete();
        }

        private String GetHardwareErrorDescription(Ls64XReal.HardwareError errors)
        {
            if (errors == Ls64XReal.HardwareError.NoError)
            {
                return "No error";
            }

            List<String> descriptions = new List<String>();
            // Checks bitFlags[1] through bitFlags[8], which is bits 1 to 128.
            for (Int32 ii = 1; ii < bitFlags.Length; ++ii)
            {
                if ((errors & (Ls64XReal.HardwareError)bitFlags[ii]) == (Ls64XReal.HardwareError)bitFlags[ii])
                {
                    descriptions.Add(((Ls64XReal.HardwareError)bitFlags[ii]).GetDescription());
                }
            }

            return BuildAggregateErrorDescription(descriptions);
        }

        private String GetOperationalErrorDescription(Ls64XReal.OperationalError errors)
        {
            if (errors == Ls64XReal.OperationalError.NoError)
            {
                return "No error";
            }

            List<String> descriptions = new List<String>();
            for (Int32 ii = 1; ii < bitFlags.Length; ++ii)
            {
                if ((errors & (Ls64XReal.OperationalError)bitFlags[ii]) == (Ls64XReal.OperationalError)bitFlags[ii])
                {
                    descriptions.Add(((Ls64XReal.OperationalError)bitFlags[ii]).GetDescription());
                }
            }

            return BuildAggregateErrorDescription(descriptions);
        }

        private void InitiateRampWithPolling()
        {
            IsCurrentRamping = true;
            RaisePropertyChanged(nameof(IsCurrentRamping));

            // A blocking RampToCurrent polls on its own, so the timer only runs for non-blocking
            // ramps.
            if (cancellationTokenSource == null)
            {
                rampStatusQueryTimer.Start();
            }

            ConfigureOutput(true);
        }

        private void Log(String message, Category category)
        {
            platformLogger.Log($"{DriverName} ({Name}):  {message}", category, Priority.None);
        }

        private void RampStatusQueryTimer_Tick(Object sender, EventArgs e)
        {
            try
            {
                Boolean timerComplete = CheckRampStatus();
                if (timerComplete)
                {
                    rampStatusQueryTimer.Stop();
                }
            }
            catch (Exception exception)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "LS64x update ramp status error");
            }
        }

        private void RefreshPropertyValues()
        {
            if (!Connected)
            {
                return;
            }

            RaisePropertyChanged(nameof(OutputCurrent));
            RaisePropertyChanged(nameof(SetCurrent));
            RaisePropertyChanged(nameof(CurrentLimit));
            // Raises a change notification using the data channel's name, "CurrentRampRate", which
            // matches the CurrentRampRate property name.
            RaisePropertyChanged(CurrentRampRateDataChannelName);
        }

        private void StartDataChannelUpdates()
        {
            monitorPaneTemplate?.RefreshTimer.Start();
        }

        private void StopDataChannelUpdates()
        {
            monitorPaneTemplate?.RefreshTimer.Stop();
        }

        /// <summary>
        /// Checks only that the supply exists, so it passes during connection setup, before
        /// initialized is set.
        /// </summary>
        private void ThrowIfNotConnecting()
        {
            if (supply == null)
            {
                throw new InvalidOperationException(
                    $"The device {Name} ({DriverName}) must be connected before this operation can be performed");
            }
        }
    }
}
