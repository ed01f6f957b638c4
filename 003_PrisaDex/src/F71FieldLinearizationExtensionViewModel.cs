using FluentValidation;
using PrisaDex.Interfaces;
using PrisaDex.Linearization;
using PrisaDex.MCSPlatform.Events;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Enums;
using MCSPlatformCommon.Events;
using MCSPlatformCommon.Interfaces;
using Prism.Commands;
using Prism.Events;
using SciChart.Charting.Model.DataSeries;
using SciChart.Data.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PrisaDex
{
    public class F71FieldLinearizationExtensionViewModel : ModelBase, IExecutionTarget, IFieldLinearizationExtensionViewModel
    {
        private const string NewSourceFileName = "Untitled";

        private const double DefaultRampRateInVoltsPerSec = 3;
        private const double DefaultSettleTimeInSeconds = 60.0;

        private readonly ILinearizationDataCollectionEngine linearizationEngine;
        private readonly IGlobalExecutionService globalExecutionService;
        private readonly IEventAggregator eventAggregator;
        private readonly List<LinearizationData> averagedData;

        private readonly ILoggerFacade logger;
        private readonly ICommonDialogService commonDialogService;
        private readonly IUserPreferences userPreferences;
        private F71FieldPlatformLinearizationViewModelValidator validator;

        private IUtilityTemplate utilityTemplate;
        private F71ClosedLoopControlConfiguration selectedConfiguration;
        private bool isReadOnly;

        private double maxVoltage;
        private double rampRateInVoltsPerSec;
        private double settleTimeInSeconds;
        private string status;
        private double progressPercentage;
        private int step;
        private CancellationTokenSource cancellationTokenSource;
        private LinearizationUtilityState state;

        public F71FieldLinearizationExtensionViewModel(ILinearizationDataCollectionEngine linearizationEngine,
                                                       IGlobalExecutionService globalExecutionService,
                                                       ICommonDialogService commonDialogService,
                                                       IEventAggregator eventAggregator,
                                                       IUserPreferences userPreferences,
                                                       ILoggerFacade logger)
        {
            this.validator = new F71FieldPlatformLinearizationViewModelValidator();

            this.linearizationEngine = linearizationEngine;
            this.globalExecutionService = globalExecutionService;
            // Weak handlers keep the global service and the user preferences from holding this
            // view model alive.
            WeakEventManager<IGlobalExecutionService, ExecutionChangedEventArgs>.AddHandler(this.globalExecutionService, "ExecutionChanged", this.GlobalExecutionService_ExecutionChanged);

            this.commonDialogService = commonDialogService;
            this.eventAggregator = eventAggregator;
            this.logger = logger;
            this.userPreferences = userPreferences;

            Utilities.AddWeakPropertyChangedHandler((System.ComponentModel.INotifyPropertyChanged)this.userPreferences, this.UserPreferences_PropertyChanged);

            // Both commands observe State, so Start and Cancel are enabled or disabled
            // automatically as a run begins and ends.
            this.StartLinearizationCommand = new DelegateCommand(async () => await this.DoStartLinearization(), this.CanStartLinearization);
            ((DelegateCommand)this.StartLinearizationCommand).ObservesProperty(() => this.State);

            this.CancelLinearizationCommand = new DelegateCommand(this.DoCancelLinearization, this.CanCancelLinearization);
            ((DelegateCommand)this.CancelLinearizationCommand).ObservesProperty(() => this.State);

            this.selectedConfiguration = new F71ClosedLoopControlConfiguration(new MagnetConfiguration(TeslameterName, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty))
            {
                SourceFilePath = NewSourceFileName,
            };

            // MaxVoltage is set before the ramp rate and settle time, and the time estimate is
            // updated explicitly, because the setters only refresh the estimate when a value
            // changes.
            this.MaxVoltage = 10;
            this.RampRateInVoltsPerSec = DefaultRampRateInVoltsPerSec;
            this.SettleTimeInSeconds = F71FieldLinearizationExtensionViewModel.DefaultSettleTimeInSeconds;
            this.UpdateTimeEstimate();
            this.averagedData = new List<LinearizationData>();

            this.cancellationTokenSource = null;
            this.step = 0;

            // An initial capacity of 21 points is reserved for each series.
            this.AscendingData = new XyDataSeries<double, double>(21);
            // The ascending series keeps SciChart's default sorted-data expectation. The
            // descending series is filled with falling voltages, so it must accept unsorted data.
            this.DescendingData = new XyDataSeries<double, double>(21) { AcceptsUnsortedData = true };

            this.InitializeState();
        }

        public object Owner { get; set; }

        public IUtilityTemplate UtilityTemplate
        {
            get
            {
                return this.utilityTemplate;
            }

            set
            {
                this.utilityTemplate = value;

                if (this.utilityTemplate == null)
                {
                    return;
                }

                this.RefreshStatus();
            }
        }

        public F71ClosedLoopControlConfiguration SelectedConfiguration
        {
            get
            {
                return this.selectedConfiguration;
            }

            private set
            {
                // A null configuration is ignored, so the current one stays selected and the
                // dependent getters keep a target.
                if (value == null)
                {
                    return;
                }

                this.selectedConfiguration = value;
                this.RaisePropertyChanged("SelectedConfiguration");

                if (this.selectedConfiguration == null)
                {
                    return;
                }

                this.ValidateModel();

                this.RaiseAllPropertyChanged();

                // Switching configuration clears the charts, then replots any stored raw data.
                // DisplayRawLinearizationData also resets MaxVoltage to the highest stored
                // voltage.
                this.ClearLinearizationData();
                this.DisplayRawLinearizationData();

                this.RefreshButtonsStatus();
                this.RefreshUtilityTemplateHeader();
            }
        }

        public MagnetConfiguration MagnetConfiguration { get { return this.SelectedConfiguration.MagnetConfiguration; } }
        public FieldSettleCriteria FieldSettleCriteria { get { return this.selectedConfiguration.SettleCriteria; } }

        public int PreferredVoltageDigits => this.userPreferences.PreferredVoltageDigits;
        public int PreferredFieldDigits => this.userPreferences.PreferredFieldDigits;
        public FieldUnits PreferredFieldUnits => this.userPreferences.PreferredFieldUnits;

        public string FileName => this.selectedConfiguration.Name;

        public string ConfigurationDisplay => $"Meter: {this.Teslameter}, " +
                                              $"Supply: {this.PowerSupply}, " +
                                              $"Magnet: {this.Magnet}, " +
                                              $"PoleCap: {this.PoleCap}, " +
                                              $"AirGap: {this.AirGap}, " +
                                              $"Optimization: {this.Optimization}";

        public ICommand StartLinearizationCommand { get; }
        public ICommand CancelLinearizationCommand { get; }

        public string TeslameterName => "F71";

        public string Teslameter => this.TeslameterName;

        public bool IsReadOnly
        {
            get
            {
                return this.isReadOnly;
            }

            set
            {
                if (this.SetProperty(ref this.isReadOnly, value))
                {
                    this.RaisePropertyChanged(nameof(this.IsEditable));
                    this.RefreshButtonsStatus();
                }
            }
        }

        public bool IsEditable => !this.IsReadOnly && !this.IsRunning;

        public string PowerSupply
        {
            get
            {
                return this.MagnetConfiguration.PowerSupply;
            }

            set
            {
                if (this.MagnetConfiguration.PowerSupply == value)
                {
                    return;
                }

                this.MagnetConfiguration.PowerSupply = value;

                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshStatus();
            }
        }

        public string Magnet
        {
            get
            {
                return this.MagnetConfiguration.Magnet;
            }

            set
            {
                if (this.MagnetConfiguration.Magnet == value)
                {
                    return;
                }

                this.MagnetConfiguration.Magnet = value;

                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshStatus();
            }
        }

        public string PoleCap
        {
            get
            {
                return this.MagnetConfiguration.PoleCap;
            }

            set
            {
                if (this.MagnetConfiguration.PoleCap == value)
                {
                    return;
                }

                this.MagnetConfiguration.PoleCap = value;

                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshStatus();
            }
        }

        public string AirGap
        {
            get
            {
                return this.MagnetConfiguration.AirGap;
            }

            set
            {
                if (this.MagnetConfiguration.AirGap == value)
                {
                    return;
                }

                this.MagnetConfiguration.AirGap = value;

                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshStatus();
            }
        }

        public string Optimization
        {
            get
            {
                return this.MagnetConfiguration.Optimization;
            }

            set
            {
                if (this.MagnetConfiguration.Optimization == value)
                {
                    return;
                }

                this.MagnetConfiguration.Optimization = value;

                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshStatus();
            }
        }

        public double MaxVoltage
        {
            get
            {
                return this.maxVoltage;
            }

            set
            {
                if (this.SetProperty(ref this.maxVoltage, value))
                {
                    this.ValidateModel();
                    // The chart X range is symmetric around zero, so both voltage polarities fit.
                    // For example, 10 V gives a range from -10 to 10.
                    this.XVisibleRange = new DoubleRange(-this.maxVoltage, this.maxVoltage);
                    ((DelegateCommand)this.StartLinearizationCommand).RaiseCanExecuteChanged();
                    this.RaisePropertyChanged("XVisibleRange");
                }
            }
        }

        public double RampRateInVoltsPerSec
        {
            // A value stored in the configuration takes precedence over the local field. The
            // setter writes both, so they stay in step after an edit.
            get => this.SelectedConfiguration.RampRateInVoltsPerSecond ?? this.rampRateInVoltsPerSec;
            set
            {
                if (this.SetProperty(ref this.rampRateInVoltsPerSec, value))
                {
                    selectedConfiguration.RampRateInVoltsPerSecond = value;
                    this.ValidateModel();
                    ((DelegateCommand)this.StartLinearizationCommand).RaiseCanExecuteChanged();
                    this.UpdateTimeEstimate();
                    this.RefreshStatus();
                }
            }
        }

        public double SettleTimeInSeconds
        {
            get => this.SelectedConfiguration.SettleTimeInSeconds ?? this.settleTimeInSeconds;

            set
            {
                if (SetProperty(ref this.settleTimeInSeconds, value))
                {
                    selectedConfiguration.SettleTimeInSeconds = value;
                    this.ValidateModel();
                    ((DelegateCommand)this.StartLinearizationCommand).RaiseCanExecuteChanged();
                    this.UpdateTimeEstimate();
                    this.RefreshStatus();
                }
            }
        }

        public LinearizationUtilityState State
        {
            get
            {
                return this.state;
            }

            private set
            {
                // The dependent flags, the header and the published execution state are refreshed
                // on every assignment, even when the value is unchanged.
                this.SetProperty(ref this.state, value);
                RaisePropertyChanged(nameof(IsRunning));
                RaisePropertyChanged(nameof(IsEditable));
                RaisePropertyChanged(nameof(ShowStatus));
                this.RefreshUtilityTemplateHeader();
                this.SetExecutionState();
            }
        }

        public IOpenLoopFieldController FieldController { get; set; }

        public bool IsRunning => this.State == LinearizationUtilityState.Running;

        public bool ShowStatus => this.State != LinearizationUtilityState.Idle;

        public string TimeEstimate { get; private set; }

        public string Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.SetProperty(ref this.status, value);
            }
        }

        public double ProgressPercentage
        {
            get
            {
                return this.progressPercentage;
            }
            set
            {
                this.SetProperty(ref this.progressPercentage, value);
            }
        }

        public int Step
        {
            get
            {
                return this.step;
            }

            set
            {
                if (this.SetProperty(ref this.step, value))
                {
                    this.UpdateLinearizationChart();
                }
            }
        }

        public IDataSeries<double, double> AscendingData { get; }
        public IDataSeries<double, double> DescendingData { get; }

        public IRange XVisibleRange { get; private set; }

        public LinearizationDataPoint[] Linearization
        {
            get
            {
                return this.selectedConfiguration.Linearization;
            }

            set
            {
                this.selectedConfiguration.Linearization = value;
            }
        }

        public ExecutionTargetType TargetType => ExecutionTargetType.Utility;

        public FluentValidation.Results.ValidationResult LastValidationResult { get; private set; }

        public void SetExecutionState()
        {
            // Only the Running state is reported as utility execution. Complete, Canceled and
            // Error all report NotRunning.
            ExecState execStateValue = this.state == LinearizationUtilityState.Running ? ExecState.Utility : ExecState.NotRunning;

            eventAggregator.GetEvent<ExecutionStateChangedEvent>().Publish(new LocalPayload<ExecStateChangedEventArgs>(Owner, new ExecStateChangedEventArgs(execStateValue)));
        }

        public void StopExecution()
        {
            this.logger.Log("Field linearization utility stopping.", Category.Info, Priority.None);
            // Stopping goes through the cancel command, so it has no effect unless a run is in
            // progress.
            this.CancelLinearizationCommand.Execute(null);
            this.logger.Log("Field linearization utility stopped.", Category.Info, Priority.None);
        }

        public FieldControlConfiguration CreateConfiguration()
        {
            return new F71ClosedLoopControlConfiguration(new MagnetConfiguration(this.TeslameterName, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
        }

        public bool UpdateConfiguration(FieldControlConfiguration configuration)
        {
            if (configuration is F71ClosedLoopControlConfiguration newConfiguration)
            {
                this.SelectedConfiguration = newConfiguration;
                this.RaiseAllPropertyChanged();
                return true;
            }

            return false;
        }

        public bool RevertConfiguration(FieldControlConfiguration savedConfiguration)
        {
            if (savedConfiguration is not F71ClosedLoopControlConfiguration @config)
            {
                return false;
            }

            if (this.selectedConfiguration == null)
            {
                return false;
            }

            this.selectedConfiguration.RampRateInVoltsPerSecond = @config.RampRateInVoltsPerSecond;
            this.selectedConfiguration.SettleTimeInSeconds = @config.SettleTimeInSeconds;
            // The arrays are cloned, so later edits through this view model do not change the
            // saved configuration passed in. A null source array stays null.
            this.selectedConfiguration.Linearization = (LinearizationDataPoint[])@config.Linearization?.Clone();
            this.selectedConfiguration.RawLinearization = (LinearizationData[])@config.RawLinearization?.Clone();

            // The backing fields fall back to the defaults when the saved values are null, because
            // the getters only use these fields when the configuration has no value of its own.
            this.rampRateInVoltsPerSec = @config.RampRateInVoltsPerSecond ?? F71FieldLinearizationExtensionViewModel.DefaultRampRateInVoltsPerSec;
            this.settleTimeInSeconds = @config.SettleTimeInSeconds ?? F71FieldLinearizationExtensionViewModel.DefaultSettleTimeInSeconds;

            this.ValidateModel();
            this.RaiseAllPropertyChanged();
            this.ClearLinearizationData();
            this.DisplayRawLinearizationData();
            this.RefreshButtonsStatus();

            return true;
        }

        protected override FluentValidation.Results.ValidationResult Validate()
        {
            // Without a validator, an empty result is used, which counts as valid.
            this.LastValidationResult = this.validator?.Validate(this) ?? new FluentValidation.Results.ValidationResult();

            this.RaisePropertyChanged(nameof(this.LastValidationResult));
            this.RaisePropertyChanged(nameof(this.HasErrors));
            this.RaisePropertyChanged(nameof(this.Errors));

            return this.LastValidationResult;
        }

        private void InitializeState()
        {
            this.state = LinearizationUtilityState.Idle;
        }

        private void RefreshStatus()
        {
            this.RefreshButtonsStatus();

            if (this.UtilityTemplate != null)
            {
                this.RefreshUtilityTemplateHeader();
            }
        }

        private void RefreshUtilityTemplateHeader()
        {
            if (this.UtilityTemplate == null)
            {
                return;
            }

            string configName = this.selectedConfiguration.Name;
            // The running marker is appended to the header only while a run is active.
            string utilityStatus = this.IsRunning ? $"[Linearization is running...]" : string.Empty;

            this.UtilityTemplate.Header = configName + " " + utilityStatus;
        }

        private bool CanStartLinearization()
        {
            if (this.SelectedConfiguration == null)
            {
                return false;
            }

            // Start is blocked for built-in registrations, for validation errors on either the
            // view model or the configuration, while any execution is active, and in read-only
            // mode.
            return !(this.State == LinearizationUtilityState.Running
                || this.SelectedConfiguration.RegistrationType == RegistrationTypes.SystemRegistration
                || this.HasErrors == true
                || this.selectedConfiguration == null
                || (this.selectedConfiguration?.HasErrors ?? true)
                || this.globalExecutionService.IsExecuting(null)
                || this.IsReadOnly);
        }

        private async Task DoStartLinearization()
        {
            // Starting is refused if the global service does not grant execution, so this utility
            // never runs alongside another measurement.
            if (!this.globalExecutionService.NotifyStartExecution(this.Owner, this))
            {
                this.logger.Log("Invalid attempt to start field linearization utility execution.", Category.Warn, Priority.None);
                this.commonDialogService.ShowErrorDialog(this.Owner, "Error in F71 Teslameter Driver.", "Unable to start utility.  Make sure no other measurements are currently running.", MessageBoxImage.Warning, "", null);
                return;
            }

            // The backing field is written rather than Step, so no chart refresh runs for a step
            // that has no collected point.
            this.step = 0;

            // Setting Running publishes the utility execution state and disables Start through the
            // observed State property, before any hardware is touched.
            this.State = LinearizationUtilityState.Running;

            this.cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = this.cancellationTokenSource.Token;
            var linearizationProgress = new Progress<LinearizationProgress>(this.ProgressCallback);

            // Chart series and averages from an earlier run or from stored raw data are cleared,
            // so this run starts from empty series.
            this.ClearLinearizationData();

            this.logger.Log($"Starting linearization data collection. MaxV={this.MaxVoltage}V, rate={this.RampRateInVoltsPerSec}V/s, settle={this.SettleTimeInSeconds}s", Category.Info, Priority.None);

            Exception err = null;
            try
            {
                await this.linearizationEngine.CollectData(this.FieldController, this.MaxVoltage, this.RampRateInVoltsPerSec, this.SettleTimeInSeconds, linearizationProgress, cancellationToken);

                // A run that was cancelled without the engine throwing is still treated as
                // cancelled, so partial data never overwrites the stored raw data or
                // linearization.
                if (!this.cancellationTokenSource.IsCancellationRequested)
                {
                    // Save the raw data to selected configuration
                    this.selectedConfiguration.RawLinearization = [.. this.linearizationEngine.CollectedData];

                    // Process and save the data
                    this.AverageLinearizationData();
                    this.CalculateLinearizationCurvature();

                    this.State = LinearizationUtilityState.Complete;
                    this.Status = "Linearization calculated and the field configuration has been updated.";
                }
                else
                {
                    this.State = LinearizationUtilityState.Canceled;
                }
            }
            catch (TaskCanceledException)
            {
                this.State = LinearizationUtilityState.Canceled;
                // The progress callback is called directly, with a step of this.step, so the
                // status text shows the cancellation.
                this.ProgressCallback(new LinearizationProgress(0, "Operation canceled", this.step));
                this.logger.Log("Linearization task canceled", Category.Info, Priority.None);
            }
            catch (Exception e)
            {
                err = e;
                this.State = LinearizationUtilityState.Error;
            }

            // This runs on every path except an exception that the catch blocks do not handle, so
            // the global service is released after completion, cancellation and error alike.
            this.globalExecutionService.NotifyFinishingExecution(this.Owner, this);

            // The source is cleared only after the run ends. Until then a cancel request made
            // through the command can still reach the token of this run.
            this.cancellationTokenSource.SafeDispose();
            this.cancellationTokenSource = null;

            if (err != null)
            {
                this.logger.Log("Linearization task failed with exception:  " + err?.ToString(), Category.Exception, Priority.None);
                this.commonDialogService.ShowErrorDialog(this.Owner, $"Error in F71 Teslameter Driver", "Linearization utility failed with error:\r\n" + err.Message, MessageBoxImage.Warning, "", null);
            }
        }

        private bool CanCancelLinearization()
        {
            return this.State == LinearizationUtilityState.Running;
        }

        private void DoCancelLinearization()
        {
            // The cancel command can only run while the state is Running, and the source is set
            // from the start of a run until its end.
            this.cancellationTokenSource.SafeCancel();
        }

        private void RaiseAllPropertyChanged()
        {
            this.RaisePropertyChanged(nameof(this.PowerSupply));
            this.RaisePropertyChanged(nameof(this.Magnet));
            this.RaisePropertyChanged(nameof(this.PoleCap));
            this.RaisePropertyChanged(nameof(this.AirGap));
            this.RaisePropertyChanged(nameof(this.Optimization));
            this.RaisePropertyChanged(nameof(this.RampRateInVoltsPerSec));
            this.RaisePropertyChanged(nameof(this.SettleTimeInSeconds));
            this.RaisePropertyChanged(nameof(this.FileName));
            this.RaisePropertyChanged(nameof(this.ConfigurationDisplay));
            this.RaisePropertyChanged(nameof(this.HasErrors));
        }

        private void RefreshButtonsStatus()
        {
            ((DelegateCommand)this.StartLinearizationCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)this.CancelLinearizationCommand).RaiseCanExecuteChanged();
        }

        private void ProgressCallback(LinearizationProgress linearizationProgress)
        {
            this.Status = linearizationProgress.Status;
            this.ProgressPercentage = linearizationProgress.PercentComplete;
            this.Step = linearizationProgress.Step;
        }

        private void ClearLinearizationData()
        {
            this.AscendingData.Clear(false);
            this.DescendingData.Clear(false);
            this.averagedData.Clear();
        }

        private void UpdateTimeEstimate()
        {
            // When validation fails, a placeholder is shown instead, because a zero or negative
            // ramp rate would make the division below meaningless.
            if (this.HasErrors == true)
            {
                this.TimeEstimate = "--";
                this.RaisePropertyChanged("TimeEstimate");
                return;
            }

            // The estimate assumes 20 settle periods per pass and two passes, plus a 20 V sweep at
            // the ramp rate and a final 10 V ramp down. With the defaults of 60 s settle and 3 V/s
            // this gives 2 * 1200 + 6.67 + 3.33 = 2410 s, shown as 0:40:10.
            double passLengthSeconds = 2 * (20 * this.SettleTimeInSeconds) + 20 / this.RampRateInVoltsPerSec;
            double rampDownSeconds = 10 / this.RampRateInVoltsPerSec;
            double totalSeconds = passLengthSeconds + rampDownSeconds;

            TimeSpan t = TimeSpan.FromSeconds(totalSeconds);

            // The "h" format shows only the hours part of the TimeSpan, so a run of a day or more
            // would lose its day count. The settle limit under 1000 s keeps the estimate well
            // below that.
            this.TimeEstimate = t.ToString(@"h\:mm\:ss");
            this.RaisePropertyChanged("TimeEstimate");
        }

        private void UpdateLinearizationChart()
        {
            int currentStep = this.Step;
            // Step is taken as a 1-based count of collected points, so step N charts
            // CollectedData[N - 1]. Setting Step to 0 would index -1, which is why the start of a
            // run sets the backing field directly and raises no chart update.
            var point = this.linearizationEngine.CollectedData[currentStep - 1];
            // Points from the first pass go to the ascending series and all others to the
            // descending one. Only the descending series accepts unsorted X values, because its
            // voltages come back down.
            var destinationSeries = point.IsFirstPass ? this.AscendingData : this.DescendingData;
            destinationSeries.Append(point.Voltage, point.Field);
        }

        private void DisplayRawLinearizationData()
        {
            var data = this.selectedConfiguration.RawLinearization;

            if (data == null)
            {
                return;
            }

            // MaxVoltage follows the stored data. With an empty array, Max would throw, so stored
            // raw data is expected to hold at least one point.
            this.MaxVoltage = data.Max(p => p.Voltage);

            for (int i = 1; i <= data.Length; i++)
            {
                var point = data[i - 1];
                var destinationSeries = point.IsFirstPass ? this.AscendingData : this.DescendingData;

                destinationSeries.Append(point.Voltage, point.Field);
            }
        }

        private void AverageLinearizationData()
        {
            // Readings that share a PointIndex, one from each pass, are averaged into one point
            // per index. For example, 2.0 V at 150 Oe going up and 2.0 V at 154 Oe coming down
            // become 2.0 V at 152 Oe. The output order follows the first appearance of each index
            // in the collected data.
            var dataGroupBy = this.linearizationEngine.CollectedData.GroupBy(m => m.PointIndex);

            foreach (var data in dataGroupBy)
            {
                var avgField = data.Average(ld => ld.Field);
                var avgVoltage = data.Average(ld => ld.Voltage);

                // Averaged points are flagged as not first-pass and given 0 for the second
                // argument, because they no longer belong to a single pass.
                this.averagedData.Add(new LinearizationData(data.Key, 0, avgVoltage, avgField, false));
            }
        }

        private void CalculateLinearizationCurvature()
        {
            var voltages = this.averagedData.Select(ld => ld.Voltage).ToList();
            var fields = this.averagedData.Select(ld => ld.Field).ToList();

            List<double> curvatures = CubicSplineInterpolationCalculator.CalculateCurvature(voltages, fields).ToList();

            LinearizationDataPoint[] linearization = new LinearizationDataPoint[voltages.Count];

            string summary = "Calculated linearization (fields, voltages, curvatures):  \n";

            for (int i = 0; i < voltages.Count; i++)
            {
                LinearizationDataPoint point = new LinearizationDataPoint(fields[i], voltages[i], curvatures[i]);
                linearization[i] = point;

                summary += $"{point.FieldInOersted}, {point.VoltageInVolts}, {point.Curvature}\n";
            }

            this.selectedConfiguration.Linearization = linearization;
            this.RefreshStatus();

            this.logger.Log(summary, Category.Debug, Priority.None);
        }

        private void GlobalExecutionService_ExecutionChanged(object sender, ExecutionChangedEventArgs e)
        {
            // State is raised again so that commands observing it reevaluate whenever global
            // execution starts or stops elsewhere.
            this.RaisePropertyChanged("State");
            this.RefreshButtonsStatus();
        }

        private void UserPreferences_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.RaiseAllPropertyChanged();
        }
    }

    public class F71FieldPlatformLinearizationViewModelValidator : FluentValidator<F71FieldLinearizationExtensionViewModel>
    {
        public F71FieldPlatformLinearizationViewModelValidator()
        {
            // The upper limit of 10 V matches the default maximum voltage set in the constructor.
            this.RuleFor(m => m.MaxVoltage).Must(v => v > 0 && v <= 10).WithMessage("Voltage must be more than 0V and <= 10.0V");
            this.RuleFor(m => m.RampRateInVoltsPerSec).GreaterThan(0).WithMessage("Voltage ramp rate must be greater than 0");
            // The settle time must lie strictly between 0 s and 1000 s.
            this.RuleFor(m => m.SettleTimeInSeconds).Must(s => s > 0 && s < 1000).WithMessage("Settle time must be greater than 0s and less than 1000s");
        }
    }
}
