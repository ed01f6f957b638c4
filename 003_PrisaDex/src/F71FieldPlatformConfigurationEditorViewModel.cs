/*
 * View model for editing F71 closed-loop field control configurations and for running a
 * linearization data collection that fills them in. The selected list entry itself becomes
 * WorkingModel, and a copy of it is kept in savedModel. Edits through the bound properties change
 * WorkingModel and then refresh property notifications, command states and the dirty check against
 * that copy. The save, copy-to, create-to and import paths all write through the configuration
 * manager, rescan the list and reselect the written entry by name and registration type, which
 * takes a fresh copy. A linearization run claims the global execution service, streams progress
 * into the two chart series, and on success averages the samples per point index and stores spline
 * curvatures on WorkingModel.
 */
using FluentValidation.Results;
using PrisaDex.Interfaces;
using PrisaDex.Linearization;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Events;
using PrisaDex.MCSPlatform.Views;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Events;
using MCSPlatformCommon.Interfaces;
using SciChart.Charting.Model.DataSeries;
using Prism.Commands;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Enums;
using SciChart.Data.Model;

namespace PrisaDex
{
    /// <summary>
    /// Acts as the execution target handed to the global execution service while a linearization
    /// runs; StopExecution lets the host cancel that run through the cancel command.
    /// </summary>
    public class F71FieldPlatformConfigurationEditorViewModel : ModelBase, IExecutionTarget
    {
        private const string SaveChangesDialogCaption = "Save Field Platform Configuration";
        /// <summary>
        /// The {0} placeholder takes the configuration name, or NewSourceFileName when
        /// HandleIsDirtyAsNecessary finds the name empty.
        /// </summary>
        private const string SaveChangesMessage = "Save changes to field platform configuration \"{0}\"?";
        /// <summary>
        /// Given as SourceFilePath to the model built in the constructor. "Untitled" has no
        /// directory part, so HasInvalidSourceFilePath is true for that model and SaveConfiguration
        /// returns without writing anything.
        /// </summary>
        private const string NewSourceFileName = "Untitled";
        /// <summary>
        /// Passed to the dialog service, put into every new MagnetConfiguration built here, and
        /// used as the meter filter when the configuration list is rescanned.
        /// </summary>
        private const string TeslameterName = "F71";

        private readonly ILinearizationDataCollectionEngine linearizationEngine;
        private readonly IGlobalExecutionService globalExecutionService;
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Holds one averaged sample per point index after a successful run; ClearLinearizationData
        /// empties it before each run and whenever a model is shown.
        /// </summary>
        private readonly List<LinearizationData> averagedData;
        private readonly ILoggerFacade logger;
        private readonly ICommonDialogService commonDialogService;
        private readonly IFieldControlConfigurationManager configurationManager;
        private readonly IFieldControllerConfigurationDialogService configurationDialogService;
        private readonly F71FieldPlatformConfigurationEditorViewModelValidator validator;
        private readonly IUserPreferences userPreferences;
        /// <summary>
        /// Snapshot copy of WorkingModel taken by UpdateSavedModel. IsDirty compares against it,
        /// RevertToSavedValues restores from it, and save decisions compare magnet settings with
        /// it.
        /// </summary>
        private F71ClosedLoopControlConfiguration savedModel;

        private IUtilityTemplate utilityTemplate;
        private object owner;
        /// <summary>
        /// Backing field for SelectedConfiguration; it is never set back to null once a
        /// configuration has been selected.
        /// </summary>
        private FieldControlConfiguration selectedConfiguration;

        /// <summary>
        /// Kept only on the view model, not in WorkingModel; it is reset to the largest raw voltage
        /// whenever raw linearization data is displayed.
        /// </summary>
        private double maxVoltage;
        /// <summary>
        /// Fallback for RampRateInVoltsPerSec while WorkingModel has no stored rate;
        /// settleTimeInSeconds below plays the same part for the settle time.
        /// </summary>
        private double rampRateInVoltsPerSec;
        private double settleTimeInSeconds;
        private string status;
        private double progressPercentage;
        /// <summary>
        /// One-based count of the last sample appended to the chart; zero means nothing has been
        /// charted in this run.
        /// </summary>
        private int step;
        /// <summary>
        /// Non-null only while DoStartLinearization is running; it is disposed and cleared when
        /// that method finishes.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private bool linearizationSelected;
        /// <summary>
        /// Shared display units for both field properties: setting either one switches the units
        /// the other reads back in.
        /// </summary>
        private FieldUnits preferredFieldUnits;
        /// <summary>
        /// Written directly by InitializeState; every other change goes through the State setter
        /// and its side effects.
        /// </summary>
        private LinearizationUtilityState state;

        public F71FieldPlatformConfigurationEditorViewModel(
            IFieldControllerConfigurationDialogService configurationDialogService,
            IFieldControlConfigurationManager configurationManager,
            ILinearizationDataCollectionEngine linearizationEngine,
            IGlobalExecutionService globalExecutionService,
            ICommonDialogService commonDialogService,
            IEventAggregator eventAggregator,
            IUserPreferences userPreferences,
            ILoggerFacade logger)
        {
            // Created first; Validate still falls back to an empty result whenever validator is
            // null.
            validator = new F71FieldPlatformConfigurationEditorViewModelValidator();

            this.configurationDialogService = configurationDialogService;
            this.configurationDialogService.TeslameterName = TeslameterName;
            this.configurationManager = configurationManager;
            this.linearizationEngine = linearizationEngine;
            this.globalExecutionService = globalExecutionService;
            // The weak handler keeps the global execution service from holding this view model
            // alive through its ExecutionChanged event.
            WeakEventManager<IGlobalExecutionService, ExecutionChangedEventArgs>.AddHandler(
                this.globalExecutionService, "ExecutionChanged", GlobalExecutionService_ExecutionChanged);
            this.commonDialogService = commonDialogService;
            this.eventAggregator = eventAggregator;
            this.logger = logger;
            this.userPreferences = userPreferences;

            // Also weak, so the shared user preferences object does not keep this view model
            // alive.
            Utilities.AddWeakPropertyChangedHandler(this.userPreferences, UserPreferences_PropertyChanged);

            // All commands are built before any property below is set, because those setters call
            // RaiseCanExecuteChanged on them; while a command is still null the null-conditional
            // casts would quietly skip it.
            CreateNewConfigurationCommand = new DelegateCommand(CreateNewConfiguration, CanCreateNewConfiguration);
            CreateNewConfigurationToSharedCommand =
                new DelegateCommand(CreateNewConfigurationToShared, CanCreateNewConfigurationToShared);
            CreateNewConfigurationToUserCommand =
                new DelegateCommand(CreateNewConfigurationToUser, CanCreateNewConfigurationToUser);
            SaveCommand = new DelegateCommand(SaveConfiguration, CanSaveConfiguration);
            CancelModificationsCommand =
                new DelegateCommand(CancelModifications, CanCancelModifications);
            DeleteCommand = new DelegateCommand(DeleteConfiguration, CanDeleteConfiguration);
            CopyCommand = new DelegateCommand(CopyConfiguration, CanCopyConfiguration);
            CopyToSharedCommand = new DelegateCommand(CopyConfigurationToShared, CanCopyConfigurationToShared);
            CopyToUserCommand = new DelegateCommand(CopyConfigurationToUser, CanCopyConfigurationToUser);
            ExportCommand = new DelegateCommand(ExportConfiguration, CanExportConfiguration);
            ImportCommand = new DelegateCommand(ImportConfiguration, CanImportConfiguration);
            // ObservesProperty requeries CanExecute whenever State raises PropertyChanged, which
            // includes the notifications raised from GlobalExecutionService_ExecutionChanged.
            StartLinearizationCommand =
                new DelegateCommand(async () => await DoStartLinearization(), CanStartLinearization)
                    .ObservesProperty(() => State);
            CancelLinearizationCommand = new DelegateCommand(DoCancelLinearization, CanCancelLinearization)
                .ObservesProperty(() => State);

            // WorkingModel must exist before the setters below run, since each of them reads from
            // and writes to it.
            WorkingModel = new F71ClosedLoopControlConfiguration(new MagnetConfiguration(TeslameterName,
                string.Empty, string.Empty, string.Empty, string.Empty, string.Empty))
            { SourceFilePath = NewSourceFileName };
            // Besides storing zero, this sets preferredFieldUnits to Gauss, so both field
            // properties start out displayed in Gauss.
            MaximumFieldSetPoint = FieldUnits.Gauss.CreateField(0);
            MaximumRampRateInUnitsPerSecond = FieldUnits.Gauss.CreateField(0);
            
            // If the new model has no gain stored, the setter writes 0, so the getter's default
            // becomes a real value.
            Gain = 0;
            Integral = 0;
            // Through the setter this also sets XVisibleRange: 10.0 gives a chart range of -10 to
            // 10 volts.
            MaxVoltage = 10.0;
            RampRateInVoltsPerSec = 3.0;
            SettleTimeInSeconds = 60.0;
            // With the defaults just set, t = 2 * (20 * 60) + 20 / 3 + 10 / 3 = 2400 + 6.667 +
            // 3.333 = 2410 seconds, shown as "0:40:10".
            UpdateTimeEstimate();

            // The averaged list and the chart series are created before any configuration is
            // selected, because SetModel clears and refills them.
            averagedData = new List<LinearizationData>();
            cancellationTokenSource = null;
            step = 0;
            // Only the descending series accepts points appended out of X order; the ascending
            // series keeps the default sorted-data setting.
            AscendingData = new XyDataSeries<double, double>(21);
            DescendingData = new XyDataSeries<double, double>(21)
            {
                AcceptsUnsortedData = true
            };
            // Sets the idle state without going through the State setter, so no execution-state
            // event is published during construction.
            InitializeState();
            AllowPreInstalledConfigs = true;
            // Taking the snapshot after all defaults are in place makes the freshly built model
            // start out clean.
            UpdateSavedModel();
            RefreshFilteredCollection();
            // Nothing has been selected yet at this point, so the first listed configuration is
            // chosen when there is one; selecting it replaces the default model, and the
            // constructor stops there.
            if (SelectedConfiguration == null)
            {
                if (FilteredCollection?.Count > 0)
                {
                    SelectedConfiguration = FilteredCollection.First();
                    return;
                }
            }

            // With no configurations listed, a blank one is created in the User group, saved and
            // then selected.
            if (FilteredCollection?.Count == 0)
            {
                CreateNewConfiguration(RegistrationTypes.UserRegistration);
            }
        }

        /// <summary>
        /// Used as the owner of every dialog this class shows, and as the source in published
        /// execution-state events.
        /// </summary>
        public object Owner
        {
            private get { return owner; }
            set
            {
                owner = value;
                // Each assignment of a WindowShell adds MainWindowClosingAction again, so unsaved
                // changes are offered for saving when that window closes.
                if (owner is WindowShell window)
                {
                    window.AddClosingAction(MainWindowClosingAction);
                }
            }
        }

        /// <summary>
        /// Stored and notified here; nothing else in this class reads it.
        /// </summary>
        public bool LinearizationSelected
        {
            get => linearizationSelected;
            set => SetProperty(ref linearizationSelected, value);
        }

        /// <summary>
        /// Setting a template immediately writes the dirty marker and run marker into its header.
        /// </summary>
        public IUtilityTemplate UtilityTemplate
        {
            get { return utilityTemplate; }
            set
            {
                utilityTemplate = value;

                if (utilityTemplate == null)
                {
                    return;
                }

                RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// Replaced with a new collection on every rescan rather than updated in place.
        /// </summary>
        public ObservableCollection<FieldControlConfiguration> FilteredCollection { get; private set; }

        /// <summary>
        /// Selecting a configuration loads it as WorkingModel, takes a new saved copy, and
        /// refreshes the commands and header.
        /// </summary>
        public FieldControlConfiguration SelectedConfiguration
        {
            get => selectedConfiguration;
            set
            {
                // A null selection, such as a list control clearing its selection during a rescan,
                // is ignored, so the current model stays loaded.
                if (value == null)
                {
                    return;
                }

                selectedConfiguration = value;
                RaisePropertyChanged(nameof(SelectedConfiguration));
                logger.Log("Selecting " + selectedConfiguration.Name + " field platform configuration",
                    Category.Info, Priority.None);
                // The file name is only updated when the configuration has a name; otherwise the
                // previous name stays displayed.
                if (selectedConfiguration.Name != null)
                {
                    SelectedFileName = SelectedConfiguration.Name;
                    RaisePropertyChanged(nameof(SelectedFileName));
                }

                RaisePropertyChanged(nameof(SelectedConfigurationIsPreInstalled));
                // SetModel runs before the button and dirty refreshes so that they judge the newly
                // loaded model.
                SetModel(selectedConfiguration);
                RefreshButtonsStatus();
                RefreshDirtyStatus();
            }
        }

        #region Properties bound to view pertaining to configurations

        /// <summary>
        /// After a selection this is the same object as the selected list entry, so edits change
        /// that entry in the list directly.
        /// </summary>
        public F71ClosedLoopControlConfiguration WorkingModel { get; private set; }
        public MagnetConfiguration MagnetConfiguration => WorkingModel.MagnetConfiguration;
        public FieldSettleCriteria FieldSettleCriteria => WorkingModel.SettleCriteria;
        public int PreferredVoltageDigits => userPreferences.PreferredVoltageDigits;
        public int PreferredFieldDigits => userPreferences.PreferredFieldDigits;

        /// <summary>
        /// Configurations in the System group count as pre-installed; save, delete and
        /// linearization are blocked for them.
        /// </summary>
        public bool SelectedConfigurationIsPreInstalled =>
            SelectedConfiguration?.RegistrationType == RegistrationTypes.SystemRegistration;

        public string SelectedFileName { get; set; }
        public bool AllowPreInstalledConfigs { get; }

        #endregion

        #region Properties bound to configuration display UI

        /// <summary>
        /// True whenever WorkingModel's equality check against the saved snapshot fails; every
        /// refresh of the header and commands reads this.
        /// </summary>
        public bool IsDirty => !WorkingModel.Equals(savedModel);

        public string FileName => WorkingModel.Name;

        /// <summary>
        /// For example, with supply "A", magnet "B" and the rest empty it reads "Meter: F71,
        /// Supply: A, Magnet: B, PoleCap: , AirGap: , Optimization: ".
        /// </summary>
        public string ConfigurationDisplay
        {
            get
            {
                return "Meter: " + Teslameter + ", " +
                       "Supply: " + PowerSupply + ", " +
                       "Magnet: " + Magnet + ", " +
                       "PoleCap: " + PoleCap + ", " +
                       "AirGap: " + AirGap + ", " +
                       "Optimization: " + Optimization;
            }
        }

        public ICommand CreateNewConfigurationCommand { get; }
        public ICommand CreateNewConfigurationToSharedCommand { get; }
        public ICommand CreateNewConfigurationToUserCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CancelModificationsCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand CopyToSharedCommand { get; }
        public ICommand CopyToUserCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand StartLinearizationCommand { get; }
        public ICommand CancelLinearizationCommand { get; }
        /// <summary>
        /// Fixed to the F71 name; the meter cannot be edited from this view model.
        /// </summary>
        public string Teslameter => TeslameterName;

        /// <summary>
        /// The five magnet text properties share one pattern: ignore an unchanged value, write to
        /// the magnet configuration, revalidate, then raise every bound property and refresh the
        /// dirty state.
        /// </summary>
        public string PowerSupply
        {
            get { return MagnetConfiguration.PowerSupply; }
            set
            {
                if (MagnetConfiguration.PowerSupply == value)
                {
                    return;
                }

                MagnetConfiguration.PowerSupply = value;
                ValidateModel();
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }

        public string Magnet
        {
            get { return MagnetConfiguration.Magnet; }
            set
            {
                if (MagnetConfiguration.Magnet == value)
                {
                    return;
                }

                MagnetConfiguration.Magnet = value;
                ValidateModel();
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }

        public string PoleCap
        {
            get { return MagnetConfiguration.PoleCap; }
            set
            {
                if (MagnetConfiguration.PoleCap == value)
                {
                    return;
                }

                MagnetConfiguration.PoleCap = value;
                ValidateModel();
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }

        public string AirGap
        {
            get { return MagnetConfiguration.AirGap; }
            set
            {
                if (MagnetConfiguration.AirGap == value)
                {
                    return;
                }

                MagnetConfiguration.AirGap = value;
                ValidateModel();
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }

        public string Optimization
        {
            get { return MagnetConfiguration.Optimization; }
            set
            {
                if (MagnetConfiguration.Optimization == value)
                {
                    return;
                }

                MagnetConfiguration.Optimization = value;
                ValidateModel();
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// The model always stores Gauss; the getter converts the stored value into whichever units
        /// were last used to set a field value.
        /// </summary>
        public Field MaximumFieldSetPoint
        {
            get
            {
                return FieldUnits.Gauss.CreateField(WorkingModel.MaxFieldSetpointInGauss)
                    .ConvertTo(preferredFieldUnits);
            }
            set
            {
                // The units are recorded before the equality check, so entering the same value in
                // other units still changes the display units.
                preferredFieldUnits = value.Units;
                var unitsInGauss = value.ConvertTo(FieldUnits.Gauss).Value;
                // The comparison is done in Gauss through MathHelper.AreEqual; an unset stored
                // value always counts as a change.
                if (WorkingModel.MaxFieldSetpointInGauss.HasValue &&
                    MathHelper.AreEqual(WorkingModel.MaxFieldSetpointInGauss.Value, unitsInGauss))
                {
                    return;
                }

                WorkingModel.MaxFieldSetpointInGauss = unitsInGauss;
                ValidateModel();
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// The rate is converted with the same field unit conversion as the set point, so a rate
        /// entered per second in other units is stored per second in Gauss.
        /// </summary>
        public Field MaximumRampRateInUnitsPerSecond
        {
            get
            {
                return FieldUnits.Gauss.CreateField(WorkingModel.MaxRampRateInGaussPerSecond)
                    .ConvertTo(preferredFieldUnits);
            }
            set
            {
                preferredFieldUnits = value.Units;
                var unitsInGaussPerSecond = value.ConvertTo(FieldUnits.Gauss).Value;
                if (WorkingModel.MaxRampRateInGaussPerSecond.HasValue &&
                    MathHelper.AreEqual(WorkingModel.MaxRampRateInGaussPerSecond.Value, unitsInGaussPerSecond))
                {
                    return;
                }
                
                WorkingModel.MaxRampRateInGaussPerSecond = unitsInGaussPerSecond;
                ValidateModel();
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// An unset gain reads as 0; Integral below reads the same way.
        /// </summary>
        public double Gain
        {
            get { return WorkingModel.Gain.GetValueOrDefault(); }
            set
            {
                // Setting 0 on an unset gain is still treated as a change, stores 0 and can mark
                // the configuration dirty.
                if (WorkingModel.Gain.HasValue && MathHelper.AreEqual(WorkingModel.Gain.Value, value))
                {
                    return;
                }

                WorkingModel.Gain = value;
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }
        public double Integral
        {
            get { return WorkingModel.Integral.GetValueOrDefault(); }
            set
            {
                if (WorkingModel.Integral.HasValue && MathHelper.AreEqual(WorkingModel.Integral.Value, value))
                {
                    return;
                }

                WorkingModel.Integral = value;
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// The two timing properties write straight into WorkingModel.SettleCriteria, which
        /// RevertToSavedValues replaces with a copy of the saved criteria.
        /// </summary>
        public double SettleTimeoutTime
        {
            get { return FieldSettleCriteria.SettleTimeoutTime; }
            set
            {
                if (MathHelper.AreEqual(FieldSettleCriteria.SettleTimeoutTime, value))
                {
                    return;
                }

                FieldSettleCriteria.SettleTimeoutTime = value;
                ValidateModel();
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }

        public double MinimumAssertionTime
        {
            get { return FieldSettleCriteria.MinimumAssertionTime; }
            set
            {
                if (MathHelper.AreEqual(FieldSettleCriteria.MinimumAssertionTime, value))
                {
                    return;
                }

                FieldSettleCriteria.MinimumAssertionTime = value;
                ValidateModel();
                RaiseAllPropertyChanged();
                RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// Each of the four range properties maps to one index of the settle band list;
        /// SetSettleBand reports whether anything changed, and only then are validation and
        /// notifications run.
        /// </summary>
        public double Range0SettleBandInGauss
        {
            get { return GetSettleBand(0); }
            set
            {
                if (SetSettleBand(0, value))
                {
                    ValidateModel();
                    RaiseAllPropertyChanged();
                    RefreshDirtyStatus();
                }
            }
        }

        public double Range1SettleBandInGauss
        {
            get { return GetSettleBand(1); }
            set
            {
                if (SetSettleBand(1, value))
                {
                    ValidateModel();
                    RaiseAllPropertyChanged();
                    RefreshDirtyStatus();
                }
            }
        }

        public double Range2SettleBandInGauss
        {
            get { return GetSettleBand(2); }
            set
            {
                if (SetSettleBand(2, value))
                {
                    ValidateModel();
                    RaiseAllPropertyChanged();
                    RefreshDirtyStatus();
                }
            }
        }

        public double Range3SettleBandInGauss
        {
            get { return GetSettleBand(3); }
            set
            {
                if (SetSettleBand(3, value))
                {
                    ValidateModel();
                    RaiseAllPropertyChanged();
                    RefreshDirtyStatus();
                }
            }
        }

        /// <summary>
        /// Only Comment is notified here, since no other bound property depends on it.
        /// </summary>
        public string Comment
        {
            get { return WorkingModel.Comment; }
            set
            {
                if (WorkingModel.Comment != value)
                {
                    WorkingModel.Comment = value;
                    RaisePropertyChanged("Comment");
                    RefreshDirtyStatus();
                }
            }
        }

        #endregion

        #region Binding Properties for Linearizing

        /// <summary>
        /// Changes are validated and the Start command requeried, because the voltage is passed to
        /// the collection engine when a run starts.
        /// </summary>
        public double MaxVoltage
        {
            get => maxVoltage;
            set
            {
                if (SetProperty(ref maxVoltage, value))
                {
                    ValidateModel();
                    // The chart's X range is symmetric about zero: a MaxVoltage of 7.5 shows -7.5
                    // to 7.5.
                    XVisibleRange = new DoubleRange(-maxVoltage, maxVoltage);
                    (StartLinearizationCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                    RaisePropertyChanged(nameof(XVisibleRange));
                }
            }
        }

        /// <summary>
        /// Reads the model's stored rate when there is one, and the field otherwise.
        /// </summary>
        public double RampRateInVoltsPerSec
        {
            get => WorkingModel.RampRateInVoltsPerSecond ?? rampRateInVoltsPerSec;
            set
            {
                // The field first takes the value shown, so SetProperty compares against the
                // model's stored rate when there is one.
                rampRateInVoltsPerSec = RampRateInVoltsPerSec;
                // For example, with 2.5 stored in the model and 3.0 in the field, setting 3.0
                // first loads 2.5 into the field, so SetProperty sees a change and writes 3.0 into
                // the model.
                if (SetProperty(ref rampRateInVoltsPerSec, value))
                {
                    WorkingModel.RampRateInVoltsPerSecond = value;
                    ValidateModel();
                    (StartLinearizationCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                    // The time estimate depends on the ramp rate and settle time, so it is
                    // recomputed after each of them changes.
                    UpdateTimeEstimate();
                    RefreshDirtyStatus();
                }
            }
        }

        public double SettleTimeInSeconds
        {
            get => WorkingModel.SettleTimeInSeconds ?? settleTimeInSeconds;
            set
            {
                // As with the ramp rate, the value shown is what the new value is compared with.
                settleTimeInSeconds = SettleTimeInSeconds;
                if (SetProperty(ref settleTimeInSeconds, value))
                {
                    WorkingModel.SettleTimeInSeconds = value;
                    ValidateModel();
                    (StartLinearizationCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                    UpdateTimeEstimate();
                    RefreshDirtyStatus();
                }
            }
        }

        #endregion
        #region Linearization Execution Binding Properties

        /// <summary>
        /// The setter's side effects run on every assignment, even when the value is unchanged,
        /// because the result of SetProperty is not checked.
        /// </summary>
        public LinearizationUtilityState State
        {
            get => state;
            private set
            {
                SetProperty(ref state, value);
                RaisePropertyChanged(nameof(IsRunning));
                RaisePropertyChanged(nameof(ShowStatus));

                // The header shows the running marker, so it is rebuilt on every state change.
                RefreshUtilityTemplateHeader();

                // Publishes Executing or Stopped through the event aggregator so other parts of
                // the application can follow the run.
                SetExecutionState();
            }
        }

        /// <summary>
        /// Set from outside and passed unchanged to the collection engine when a run starts.
        /// </summary>
        public IOpenLoopFieldController FieldController { get; set; }

        public bool IsRunning => State == LinearizationUtilityState.Running;

        /// <summary>
        /// The status area stays visible after a run ends (Complete, Canceled or Error) and is
        /// hidden only while Idle.
        /// </summary>
        public bool ShowStatus => State != LinearizationUtilityState.Idle;

        /// <summary>
        /// Set only by UpdateTimeEstimate, which raises its change notification itself.
        /// </summary>
        public string TimeEstimate { get; private set; }

        public string Status
        {
            get => status;
            set => SetProperty(ref status, value);
        }

        public double ProgressPercentage
        {
            get => progressPercentage;
            set => SetProperty(ref progressPercentage, value);
        }

        /// <summary>
        /// Each change appends the matching collected sample to the chart, so writing Step advances
        /// the plot by one sample.
        /// </summary>
        public int Step
        {
            get => step;
            set
            {
                if (SetProperty(ref step, value))
                {
                    UpdateLinearizationChart();
                }
            }
        }

        public IDataSeries<double, double> AscendingData { get; }

        public IDataSeries<double, double> DescendingData { get; }

        public IRange XVisibleRange { get; private set; }

        /// <summary>
        /// Read-only view of the list filled by AverageLinearizationData.
        /// </summary>
        public IReadOnlyCollection<LinearizationData> AveragedData => averagedData;

        /// <summary>
        /// This and Linearization pass straight through to WorkingModel without raising
        /// notifications or refreshing the dirty state.
        /// </summary>
        public LinearizationData[] RawLinearization
        {
            get => WorkingModel.RawLinearization;
            set => WorkingModel.RawLinearization = value;
        }

        public LinearizationDataPoint[] Linearization
        {
            get => WorkingModel.Linearization;
            set => WorkingModel.Linearization = value;
        }

        #endregion
        #region IExecutionTarget Implementation

        public ExecutionTargetType TargetType => ExecutionTargetType.UtilityTemplate;

        #endregion
        public ValidationResult LastValidationResult { get; private set; }

        /// <summary>
        /// The published state is derived only from whether State is Running, with the owner window
        /// as payload source.
        /// </summary>
        public void SetExecutionState()
        {
            var execState = state == LinearizationUtilityState.Running ? ExecState.Executing : ExecState.Stopped;
            eventAggregator.GetEvent<ExecutionStateChangedEvent>()
                .Publish(new LocalPayload<ExecStateChangedEventArgs>(owner, new ExecStateChangedEventArgs(execState)));
        }

        /// <summary>
        /// Cancellation goes through the cancel command, so it follows the same path as the Cancel
        /// button.
        /// </summary>
        public void StopExecution()
        {
            logger.Log("Field linearization utility stopping.", Category.Info, Priority.None);
            CancelLinearizationCommand.Execute(null);
            logger.Log("Field linearization utility stopped.", Category.Info, Priority.None);
        }

        /// <summary>
        /// Returns true only when the user chose Cancel, meaning the caller should abort; false
        /// means it may continue, after a save, a discard, or when nothing was dirty.
        /// </summary>
        public bool HandleIsDirtyAsNecessary()
        {
            if (!IsDirty)
            {
                return false;
            }

            // An empty name is shown as "Untitled" in the prompt.
            var modelName = string.IsNullOrEmpty(WorkingModel.Name) ? NewSourceFileName : WorkingModel.Name;
            switch (commonDialogService.ShowSaveDontSaveMessageBox(Owner,
                string.Format(SaveChangesMessage, modelName), SaveChangesDialogCaption))
            {
                case MessageBoxResult.Cancel:
                    return true;
                case MessageBoxResult.Yes:
                    logger.Log("Save changes",
                        Category.Info, Priority.None);
                    SaveConfiguration();
                    break;
                // Choosing not to save rescans the configuration list; WorkingModel is left as it
                // is until another configuration is selected.
                case MessageBoxResult.No:
                    logger.Log("Overwrite changes",
                        Category.Info, Priority.None);
                    RefreshFilteredCollection();
                    break;
                // The save/don't-save box is expected to return only Yes, No or Cancel; any other
                // answer throws.
                default:
                    throw new ArgumentOutOfRangeException("response", "Invalid dialog response.");
            }

            return false;
        }

        /// <summary>
        /// Returns true, after showing an error dialog, when a run is in progress, so callers can
        /// refuse to switch configurations.
        /// </summary>
        public bool HandleIsRunningAsNecessary()
        {
            if (!IsRunning)
            {
                return false;
            }
            // Cannot change configurations while a utility is running.
            const string caption = "Error in F71 Teslameter Driver.";
            const string message = "Cannot change configurations while a linearization is running.";
            commonDialogService.ShowErrorDialog(Owner, caption, message, MessageBoxImage.Exclamation, string.Empty);

            return true;
        }

        /// <summary>
        /// Each call stores the result and notifies the error-related properties, so bound error
        /// displays follow the latest validation.
        /// </summary>
        protected override ValidationResult Validate()
        {
            // With a null validator an empty ValidationResult, which reports no errors, is used.
            LastValidationResult = validator?.Validate(this) ?? new ValidationResult();
            RaisePropertyChanged(nameof(LastValidationResult));
            RaisePropertyChanged(nameof(HasErrors));
            RaisePropertyChanged(nameof(Errors));
            return LastValidationResult;
        }

        #region Commands

        protected virtual bool CanCancelModifications()
        {
            return IsDirty;
        }

        /// <summary>
        /// Returns early when nothing changed or the user declines; otherwise it restores every
        /// value from the saved copy and redraws the raw data.
        /// </summary>
        protected virtual void CancelModifications()
        {
            if (!IsDirty)
            {
                return;
            }

            // The prompt defaults to No, so dismissing it keeps the edits.
            if (commonDialogService.ShowMessageBox(Owner, "This action will discard all changes. Continue?",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
            {
                return;
            }

            // Keyboard focus is cleared before the reverted values are pushed to the view.
            RemoveFocusFromGenericEntryControlToAllowUpdatedValues();
            
            // Each value is restored through its property setter, so validation and dirty refresh
            // run per value.
            RevertToSavedValues();
            RaiseAllPropertyChanged();
            ClearLinearizationData();
            DisplayRawLinearizationData();
            RefreshDirtyStatus();
        }

        /// <summary>
        /// Save is offered only for changed, non-System configurations while no run is in progress.
        /// </summary>
        protected virtual bool CanSaveConfiguration()
        {
            return IsDirty &&
                   SelectedConfiguration.RegistrationType != RegistrationTypes.SystemRegistration &&
                   State != LinearizationUtilityState.Running;
        }

        /// <summary>
        /// Order matters: confirm any overwrite, then delete the old file, then write, rescan and
        /// reselect, so declining the prompt leaves every file untouched.
        /// </summary>
        protected virtual void SaveConfiguration()
        {
            // A model whose source path is empty or has no directory part, like the initial
            // "Untitled" one, is not saved and no message is shown.
            if (HasInvalidSourceFilePath())
            {
                return;
            }

            // The target file path is built from the current name and registration type, which may
            // differ from SourceFilePath after edits.
            var targetPath = configurationManager.CreateFilePath(WorkingModel.Name, WorkingModel.RegistrationType);
            // The overwrite prompt only appears when the magnet settings differ from the saved
            // copy and a file already exists at the target path.
            if (FileWillOverwriteAnExistingFile(targetPath) && UserDoesNotWantToOverwriteFile())
            {
                return;
            }

            // When the magnet settings changed and the old source file still exists, that file is
            // deleted so the configuration is not left under two names.
            if (FileNameHasChanged())
            {
                DeleteTheConfigurationWithTheOldFileName();
            }

            logger.Log("Save F71 field platform configuration (" + WorkingModel.Name + ")",
                Category.Info, Priority.None);
            // Name and type are captured to find the entry again in the rescanned list.
            var currentName = WorkingModel.Name;
            var currentType = WorkingModel.RegistrationType;
            configurationManager.SaveToFile(WorkingModel.Name, WorkingModel.RegistrationType, WorkingModel);
            // Reselecting after the rescan loads the stored entry as WorkingModel and takes a new
            // saved copy, which clears the dirty state.
            RefreshFilteredCollection();
            SelectConfiguration(currentName, currentType);
        }

        /// <summary>
        /// Unchanged magnet settings never count as an overwrite, even when the target file exists.
        /// </summary>
        private bool FileWillOverwriteAnExistingFile(string targetPath)
        {
            return ConfigurationHasChangedFieldControlValues() && File.Exists(targetPath);
        }

        private bool UserDoesNotWantToOverwriteFile()
        {
            return commonDialogService.ShowMessageBox(this, "Overwrite existing configuration?",
                       MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) !=
                   MessageBoxResult.Yes;
        }

        /// <summary>
        /// Uses the same magnet comparison as the overwrite check, together with the existence of
        /// the current source file.
        /// </summary>
        private bool FileNameHasChanged()
        {
            return ConfigurationHasChangedFieldControlValues() && File.Exists(WorkingModel.SourceFilePath);
        }

        private void DeleteTheConfigurationWithTheOldFileName()
        {
            File.Delete(WorkingModel.SourceFilePath);
        }

        /// <summary>
        /// Setters are used for the text and field values so each one revalidates and notifies;
        /// settle criteria, gain and integral are assigned on the model directly.
        /// </summary>
        private void RevertToSavedValues()
        {
            PowerSupply = savedModel.MagnetConfiguration.PowerSupply;
            Magnet = savedModel.MagnetConfiguration.Magnet;
            PoleCap = savedModel.MagnetConfiguration.PoleCap;
            AirGap = savedModel.MagnetConfiguration.AirGap;
            Optimization = savedModel.MagnetConfiguration.Optimization;
            // When the saved copy has no ramp rate or settle time, the currently shown value is
            // written back instead.
            RampRateInVoltsPerSec = savedModel.RampRateInVoltsPerSecond ?? RampRateInVoltsPerSec;
            SettleTimeInSeconds = savedModel.SettleTimeInSeconds ?? SettleTimeInSeconds;
            // Both field values are restored in Gauss, which also switches the display units to
            // Gauss.
            MaximumFieldSetPoint = Field.Gauss(savedModel.MaxFieldSetpointInGauss);
            MaximumRampRateInUnitsPerSecond = Field.Gauss(savedModel.MaxRampRateInGaussPerSecond);

            // A copy is assigned so that later edits to the settle criteria cannot change the
            // saved snapshot.
            WorkingModel.SettleCriteria = savedModel.SettleCriteria.Copy();
            // Assigned on the model, so an unset saved gain or integral stays unset (the setters
            // would store 0 and leave the configuration dirty).
            WorkingModel.Gain = savedModel.Gain;
            WorkingModel.Integral = savedModel.Integral;
            // These assignments bypass the notification and dirty refresh; the caller raises all
            // properties and refreshes the dirty state afterwards.
            RawLinearization = savedModel.RawLinearization;
            Linearization = savedModel.Linearization;
            Comment = savedModel.Comment;
            // The chart is cleared and redrawn from the restored raw data, and the progress bar is
            // reset to zero.
            ClearLinearizationData();
            DisplayRawLinearizationData();
            ProgressPercentage = 0.0;
        }

        /// <summary>
        /// Deleting is blocked with no selection, for System configurations, and while a run is in
        /// progress.
        /// </summary>
        private bool CanDeleteConfiguration()
        {
            if (SelectedConfiguration == null)
            {
                return false;
            }

            return SelectedConfiguration != null &&
                   SelectedConfiguration.RegistrationType != RegistrationTypes.SystemRegistration &&
                   State != LinearizationUtilityState.Running;
        }

        /// <summary>
        /// Name and type are read before the confirmation, and the file removed is WorkingModel's
        /// source path within that type's group.
        /// </summary>
        private void DeleteConfiguration()
        {
            var name = SelectedConfiguration.Name;
            var type = SelectedConfiguration.RegistrationType;
            if (commonDialogService.ShowMessageBox(this,
                    $"Permanently delete configuration\n\n{name}\n\nin the {type} group?",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK) != MessageBoxResult.OK)
            {
                return;
            }

            // The rescan drops the deleted entry from the list.
            configurationManager.DeleteFile(WorkingModel.SourceFilePath, type);
            RefreshFilteredCollection();
            // After the rescan the first remaining entry is picked. An empty list keeps the
            // current model.
            if (FilteredCollection?.Count > 0)
            {
                SelectedConfiguration = FilteredCollection.First();
            }
        }

        /// <summary>
        /// For example "Untitled" fails, because Path.GetDirectoryName returns an empty string for
        /// a bare file name.
        /// </summary>
        private bool HasInvalidSourceFilePath()
        {
            return string.IsNullOrEmpty(WorkingModel.SourceFilePath) ||
                   string.IsNullOrEmpty(Path.GetDirectoryName(WorkingModel.SourceFilePath));
        }

        #region Linearization Execution Methods

        /// <summary>
        /// Only used by the constructor; it avoids the State setter's notifications and event
        /// publishing.
        /// </summary>
        private void InitializeState()
        {
            state = LinearizationUtilityState.Idle;
        }

        #endregion

        #region Initialize and save data

        /// <summary>
        /// Every edit ends here: it notifies IsDirty, requeries all commands, and updates the
        /// header when a template is attached.
        /// </summary>
        private void RefreshDirtyStatus()
        {
            RaisePropertyChanged(nameof(IsDirty));
            RefreshButtonsStatus();

            if (UtilityTemplate != null)
            {
                RefreshUtilityTemplateHeader();
            }
        }

        /// <summary>
        /// For example, a configuration named "A" that is dirty during a run shows "A*
        /// [Linearization is running...]"; when clean and idle it shows "A " with a trailing space.
        /// </summary>
        private void RefreshUtilityTemplateHeader()
        {
            if (UtilityTemplate == null)
            {
                return;
            }

            var fileName = WorkingModel.Name;
            var isCollecting = IsRunning ? "[Linearization is running...]" : string.Empty;
            var dirty = IsDirty ? "*" : string.Empty;
            UtilityTemplate.Header = fileName + dirty + " " + isCollecting;
        }

        /// <summary>
        /// The copy is cast back to the F71 type; the file name is notified because a new model may
        /// carry a different name.
        /// </summary>
        private void UpdateSavedModel()
        {
            savedModel = (F71ClosedLoopControlConfiguration)WorkingModel.Copy();
            RefreshDirtyStatus();
            RaisePropertyChanged(nameof(FileName));
        }

        /// <summary>
        /// Only the magnet settings are compared here; changes to gains, settle values or
        /// linearization data do not count.
        /// </summary>
        private bool ConfigurationHasChangedFieldControlValues()
        {
            return !WorkingModel.MagnetConfiguration.Equals(savedModel.MagnetConfiguration);
        }

        #endregion

        #region New

        /// <summary>
        /// Creation is blocked while the current model is dirty or has errors, so unsaved edits are
        /// not dropped by switching models.
        /// </summary>
        private bool CanCreateNewConfiguration()
        {
            return !IsDirty && !WorkingModel.HasErrors && State != LinearizationUtilityState.Running;
        }

        private void CreateNewConfiguration()
        {
        }

        /// <summary>
        /// Unlike the plain create command, the Shared and User variants do not check whether a run
        /// is in progress.
        /// </summary>
        private bool CanCreateNewConfigurationToShared()
        {
            return !IsDirty && !WorkingModel.HasErrors;
        }

        private void CreateNewConfigurationToShared()
        {
            CreateNewConfiguration(RegistrationTypes.SharedRegistration);
        }

        private bool CanCreateNewConfigurationToUser()
        {
            return !IsDirty && !WorkingModel.HasErrors;
        }

        private void CreateNewConfigurationToUser()
        {
            CreateNewConfiguration(RegistrationTypes.UserRegistration);
        }

        /// <summary>
        /// Builds a configuration with blank magnet fields in the given group, confirms any
        /// overwrite of an existing file, then saves, rescans and selects it.
        /// </summary>
        private void CreateNewConfiguration(RegistrationTypes registrationType)
        {
            // Only the meter name is filled in; the other five magnet fields are empty strings.
            var newModel = new F71ClosedLoopControlConfiguration(
                new MagnetConfiguration(TeslameterName, "", "", "", "", ""))
            { RegistrationType = registrationType };

            // The prompt defaults to No, so closing it without a choice leaves the existing file
            // and selection unchanged.
            if (File.Exists(configurationManager.CreateFilePath(newModel.Name, registrationType)) &&
                commonDialogService.ShowMessageBox(this,
                    $"A new configuration,\n\n{newModel.Name},\n\nalready exists in the {registrationType} group.\n\nWould you like to overwrite it?",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            configurationManager.SaveToFile(newModel.Name, newModel.RegistrationType, newModel);
            RefreshFilteredCollection();
            SelectConfiguration(newModel.Name, newModel.RegistrationType);
        }

        #endregion

        #region Copy

        /// <summary>
        /// Copying requires a clean, valid model and no run, so the copy matches what is on disk.
        /// </summary>
        private bool CanCopyConfiguration()
        {
            if (SelectedConfiguration == null)
            {
                return false;
            }

            return !IsDirty && !WorkingModel.HasErrors && State != LinearizationUtilityState.Running;
        }

        private void CopyConfiguration()
        {
        }

        /// <summary>
        /// A configuration cannot be copied to the Shared group from Shared; the User variant below
        /// excludes User the same way.
        /// </summary>
        private bool CanCopyConfigurationToShared()
        {
            if (SelectedConfiguration == null)
            {
                return false;
            }

            return !IsDirty && !WorkingModel.HasErrors && State != LinearizationUtilityState.Running &&
                   SelectedConfiguration.RegistrationType != RegistrationTypes.SharedRegistration;
        }

        private void CopyConfigurationToShared()
        {
            CopyConfiguration(RegistrationTypes.SharedRegistration);
        }

        private bool CanCopyConfigurationToUser()
        {
            if (SelectedConfiguration == null)
            {
                return false;
            }

            return !IsDirty && !WorkingModel.HasErrors && State != LinearizationUtilityState.Running &&
                   SelectedConfiguration.RegistrationType != RegistrationTypes.UserRegistration;
        }

        private void CopyConfigurationToUser()
        {
            CopyConfiguration(RegistrationTypes.UserRegistration);
        }

        /// <summary>
        /// The copy keeps the current name and changes only the registration type, then is saved,
        /// listed and selected.
        /// </summary>
        private void CopyConfiguration(RegistrationTypes registrationType)
        {
            // The new instance is built from WorkingModel, so WorkingModel and its list entry are
            // not modified by the type change.
            var copyModel = new F71ClosedLoopControlConfiguration(WorkingModel)
            { RegistrationType = registrationType };

            if (commonDialogService.ShowMessageBox(this,
                    $"Copy configuration\n\n{copyModel.Name}\n\nto the {copyModel.RegistrationType} group?",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK) != MessageBoxResult.OK)
            {
                return;
            }

            // This second prompt only appears when the target file already exists, and it defaults
            // to No.
            if (File.Exists(configurationManager.CreateFilePath(copyModel.Name, copyModel.RegistrationType)) &&
                commonDialogService.ShowMessageBox(this,
                    $"The configuration\n\n{copyModel.Name}\n\nalready exists in the {copyModel.RegistrationType} group.\n\nWould you like to overwrite it?",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            logger.Log($@"Save F71 field platform configuration ({copyModel.Name}) with new registration type: {copyModel.RegistrationType}",
                Category.Info, Priority.None);
            configurationManager.SaveToFile(copyModel.Name, copyModel.RegistrationType, copyModel);
            RefreshFilteredCollection();
            SelectConfiguration(copyModel.Name, copyModel.RegistrationType);
        }

        #endregion

        #region Export/Import

        /// <summary>
        /// Export and import both require no run in progress and no unsaved edits.
        /// </summary>
        private bool CanExportConfiguration()
        {
            return State != LinearizationUtilityState.Running && !IsDirty;
        }

        private void ExportConfiguration()
        {
            logger.Log("Export F71 field platform configuration (" + WorkingModel.Name + ")", Category.Info, Priority.None);
            configurationDialogService.ExportDialog(Owner, WorkingModel);
        }

        private bool CanImportConfiguration()
        {
            return State != LinearizationUtilityState.Running && !IsDirty;
        }

        /// <summary>
        /// Imported configurations always land in the User group under their own name, after any
        /// unsaved edits are dealt with.
        /// </summary>
        private void ImportConfiguration()
        {
            logger.Log("Import F71 field platform configuration", Category.Info, Priority.None);
            // A Cancel in the save prompt stops the import before the file dialog opens.
            if (HandleIsDirtyAsNecessary())
            {
                logger.Log("Import cancelled", Category.Info, Priority.None);
                return;
            }

            // A false result from the import dialog means it was closed without choosing a
            // configuration.
            if (!configurationDialogService.ImportDialog(Owner, out var model))
            {
                logger.Log("Import cancelled", Category.Info, Priority.None);
                return;
            }

            logger.Log("Importing field platform configuration (" + model.Name + ")", Category.Info, Priority.None);
            // The imported model is cast to the F71 type and copied into a new instance before
            // saving.
            var configuration = new F71ClosedLoopControlConfiguration((F71ClosedLoopControlConfiguration)model);
            // An imported configuration goes to the User group.
            if (File.Exists(configurationManager.CreateFilePath(configuration.Name,
                    RegistrationTypes.UserRegistration)) &&
                commonDialogService.ShowMessageBox(this,
                    $"A new configuration,\n\n{configuration.Name},\n\nalready exists in the {RegistrationTypes.UserRegistration} group.\n\nWould you like to overwrite it?",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) !=
                MessageBoxResult.Yes)
            {
                return;
            }

            // Saving, rescanning and selecting by User type makes the imported configuration the
            // current model.
            configurationManager.SaveToFile(configuration.Name, RegistrationTypes.UserRegistration, configuration);
            RefreshFilteredCollection();
            SelectConfiguration(configuration.Name, RegistrationTypes.UserRegistration);
        }

        #endregion

        #endregion
        #region Linearization Execution Commands

        /// <summary>
        /// A run needs a selected, non-System, error-free configuration, and no execution may be
        /// active anywhere in the application.
        /// </summary>
        private bool CanStartLinearization()
        {
            if (SelectedConfiguration == null)
            {
                return false;
            }

            // Both State and the global service are checked: State covers this view model's own
            // run, the service covers other utilities.
            return State != LinearizationUtilityState.Running &&
                   SelectedConfiguration.RegistrationType != RegistrationTypes.SystemRegistration &&
                   !HasErrors &&
                   WorkingModel != null &&
                   !globalExecutionService.IsExecuting();
        }

        /// <summary>
        /// Runs the data collection and sets State to Complete, Canceled or Error; the global
        /// execution lock is released in each of those cases.
        /// </summary>
        private async Task DoStartLinearization()
        {
            // The start is refused when the global service will not accept this target, for
            // example while another measurement holds it.
            if (!globalExecutionService.NotifyStartExecution(Owner, this))
            {
                logger.Log("Invalid attempt to start field linearization utility execution.", Category.Warn,
                    Priority.None);
                // Another utility might be starting an execution at the same time.
                const string caption = "Error in F71 Teslameter Driver.";
                const string message =
                    "Unable to start utility.  Make sure no other measurements are currently running.";
                commonDialogService.ShowErrorDialog(Owner, caption, message, MessageBoxImage.Warning, string.Empty);
                return;
            }

            // Resetting the field directly skips the Step setter, which would otherwise try to
            // chart a sample for the new value.
            step = 0;
            // Setting Running publishes the Executing state, updates the header and, through
            // ObservesProperty, disables Start and enables Cancel.
            State = LinearizationUtilityState.Running;

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;

            // Progress<T> posts reports to the synchronization context captured here, so
            // ProgressCallback runs on the thread that started the run.
            var progress = new Progress<LinearizationProgress>(ProgressCallback);
            // Clearing first keeps earlier runs out of the chart and out of the averaging.
            ClearLinearizationData();

            logger.Log($@"Starting linearization data collection. MaxV={MaxVoltage}V, rate={RampRateInVoltsPerSec}V/s, settle={SettleTimeInSeconds}s",
                Category.Info, Priority.None);

            Exception exception = null;
            try
            {
                await linearizationEngine.CollectData(FieldController, MaxVoltage, RampRateInVoltsPerSec,
                    SettleTimeInSeconds, progress, token);
                // An engine that returns normally after cancellation is also treated as canceled,
                // and its data is not stored.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    State = LinearizationUtilityState.Canceled;
                }
                else
                {
                    // Raw samples are stored first; averaging and the curvature calculation then
                    // build Linearization from the engine's collected data.
                    WorkingModel.RawLinearization = linearizationEngine.CollectedData.ToArray();
                    AverageLinearizationData();
                    CalculateLinearizationCurvature();
                    State = LinearizationUtilityState.Complete;
                    Status =
                        "Linearization calculated and the field configuration has been updated.";
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                // Any failure other than cancellation is kept and reported after the lock is
                // released.
                exception = e;
                State = LinearizationUtilityState.Error;
            }
            catch (OperationCanceledException)
            {
                // A thrown cancellation only changes state and status; no error dialog is shown.
                State = LinearizationUtilityState.Canceled;
                ProgressCallback(new LinearizationProgress(0, "Operation canceled", step));
                logger.Log("Linearization task canceled", Category.Info, Priority.None);
            }

            // This runs on completion, on cancel and on any failure, so the global execution lock
            // is always released.
            globalExecutionService.NotifyFinishingExecution(Owner, this);

            // The source is disposed and cleared so nothing refers to it after the run.
            cancellationTokenSource.Dispose();
            cancellationTokenSource = null;

            // The error dialog is shown only after the global lock has been released and the token
            // source cleared, so a modal dialog does not hold the lock.
            if (exception != null)
            {
                logger.Log("Linearization task failed with exception:  " + exception, Category.Exception,
                    Priority.None);
                const string caption = "Error in F71 Teslameter Driver";
                var message = "Linearization utility failed with error:\r\n" + exception.Message;
                commonDialogService.ShowErrorDialog(Owner, caption, message,
                    MessageBoxImage.Exclamation, string.Empty);
            }
        }

        /// <summary>
        /// Cancel is available only while State is Running.
        /// </summary>
        private bool CanCancelLinearization()
        {
            return State == LinearizationUtilityState.Running;
        }

        /// <summary>
        /// Only signals cancellation; DoStartLinearization notices it and finishes the state change
        /// and cleanup.
        /// </summary>
        private void DoCancelLinearization()
        {
            cancellationTokenSource.Cancel();
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Loads a configuration: make it WorkingModel, validate, take the saved copy, notify all
        /// properties, then redraw its raw data.
        /// </summary>
        private void SetModel(FieldControlConfiguration configuration)
        {
            if (configuration == null)
            {
                return;
            }

            // A reference cast, not a copy: WorkingModel and the list entry become the same
            // object, and a non-F71 configuration throws InvalidCastException here.
            WorkingModel = (F71ClosedLoopControlConfiguration)configuration;
            // Validating before the saved copy is taken means the copy carries the same validation
            // state as WorkingModel.
            ValidateModel();
            UpdateSavedModel();
            RaiseAllPropertyChanged();
            // Clearing before drawing matters because DisplayRawLinearizationData only appends to
            // the series.
            ClearLinearizationData();
            DisplayRawLinearizationData();
        }

        /// <summary>
        /// Raises every bound configuration property, including HasErrors, because one edit can
        /// change validation and display text across several fields.
        /// </summary>
        private void RaiseAllPropertyChanged()
        {
            RaisePropertyChanged(nameof(PowerSupply));
            RaisePropertyChanged(nameof(Magnet));
            RaisePropertyChanged(nameof(PoleCap));
            RaisePropertyChanged(nameof(AirGap));
            RaisePropertyChanged(nameof(Optimization));
            RaisePropertyChanged(nameof(RampRateInVoltsPerSec));
            RaisePropertyChanged(nameof(SettleTimeInSeconds));
            RaisePropertyChanged(nameof(MaximumFieldSetPoint));
            RaisePropertyChanged(nameof(MaximumRampRateInUnitsPerSecond));
            RaisePropertyChanged(nameof(Gain));
            RaisePropertyChanged(nameof(Integral));
            RaisePropertyChanged(nameof(Comment));
            RaisePropertyChanged(nameof(SettleTimeoutTime));
            RaisePropertyChanged(nameof(MinimumAssertionTime));
            RaisePropertyChanged(nameof(Range0SettleBandInGauss));
            RaisePropertyChanged(nameof(Range1SettleBandInGauss));
            RaisePropertyChanged(nameof(Range2SettleBandInGauss));
            RaisePropertyChanged(nameof(Range3SettleBandInGauss));
            RaisePropertyChanged(nameof(FileName));
            RaisePropertyChanged(nameof(ConfigurationDisplay));
            RaisePropertyChanged(nameof(HasErrors));
        }

        /// <summary>
        /// Rebuilds the list from the configuration manager and validates every entry so list
        /// displays show their error state.
        /// </summary>
        private void RefreshFilteredCollection()
        {
            // Wait blocks the calling thread until the rescan finishes, so the filter below sees
            // the updated set.
            configurationManager.RescanConfigurations().Wait();
            // Only closed-loop configurations for this meter are listed. The null arguments leave the
            // other filters open.
            FilteredCollection =
                configurationManager.FilterFieldControlConfigurations(FieldMode.ClosedLoop, TeslameterName,
                    null, null, null, null,
                    null);
            ValidateFilteredCollection();
            RaisePropertyChanged(nameof(FilteredCollection));
        }

        /// <summary>
        /// Each entry is validated on its own; the view model's error properties are notified once
        /// per entry.
        /// </summary>
        private void ValidateFilteredCollection()
        {
            if (FilteredCollection == null)
            {
                return;
            }

            foreach (var item in FilteredCollection)
            {
                item.ValidateModel();
                RaisePropertyChanged(nameof(Errors));
                RaisePropertyChanged(nameof(HasErrors));
            }
        }
        
        /// <summary>
        /// Requeries every command, since most of their CanExecute checks read IsDirty, State or
        /// the current selection.
        /// </summary>
        private void RefreshButtonsStatus()
        {
            (CreateNewConfigurationCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (CreateNewConfigurationToSharedCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (CreateNewConfigurationToUserCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (SaveCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (CancelModificationsCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (DeleteCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (CopyCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (CopyToSharedCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (CopyToUserCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (ExportCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (ImportCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (StartLinearizationCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            (CancelLinearizationCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A configuration not found in the list leaves the current selection and WorkingModel
        /// unchanged.
        /// </summary>
        private void SelectConfiguration(string name, RegistrationTypes registrationType)
        {
            var selection = GetConfiguration(name, registrationType);
            if (selection != null)
            {
                SelectedConfiguration = selection;
            }
        }

        /// <summary>
        /// An empty name returns null at once; otherwise the first entry matching both name and
        /// registration type is returned.
        /// </summary>
        private FieldControlConfiguration GetConfiguration(string name, RegistrationTypes registrationType)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            return FilteredCollection.FirstOrDefault(c => c.Name == name && c.RegistrationType == registrationType);
        }

        /// <summary>
        /// Reads through the settle criteria, so how a missing index reads is decided there.
        /// </summary>
        private double GetSettleBand(int index)
        {
            return WorkingModel.SettleCriteria.GetFieldSettleBandInGauss(index);
        }

        /// <summary>
        /// Pads the band list with 1.0 until the index exists. For example, with two bands and
        /// index 3 the loop runs for i = 1 and i = 2, adding two entries to make four.
        /// </summary>
        private bool SetSettleBand(int index, double value)
        {
            var list = WorkingModel.SettleCriteria.FieldSettleBandsInGauss;
            for (var i = list.Count - 1; i < index; i++)
            {
                list.Add(1.0);
            }

            // An unchanged value returns false, so the caller skips validation and notifications;
            // any padding added above is kept.
            if (MathHelper.AreEqual(list[index], value))
            {
                return false;
            }

            // The settle criteria are revalidated and HasErrors notified before the caller runs
            // the full model validation.
            list[index] = value;
            WorkingModel.SettleCriteria.ValidateModel();
            RaisePropertyChanged(nameof(HasErrors));
            return true;
        }

        private void RemoveFocusFromGenericEntryControlToAllowUpdatedValues()
        {
            Keyboard.ClearFocus();
        }

        #endregion

        #region Linearization Execution Helpers

        /// <summary>
        /// Setting Step last appends the matching sample to the chart, after the status text and
        /// percentage are updated.
        /// </summary>
        private void ProgressCallback(LinearizationProgress linearizationProgress)
        {
            Status = linearizationProgress.Status;
            ProgressPercentage = linearizationProgress.PercentComplete;
            Step = linearizationProgress.Step;
        }

        /// <summary>
        /// Clears the plotted series and the averaged results but not the engine's collected data
        /// or the model's raw data.
        /// </summary>
        private void ClearLinearizationData()
        {
            AscendingData.Clear();
            DescendingData.Clear();
            averagedData.Clear();
        }

        /// <summary>
        /// With validation errors the estimate shows "--", so a bad rate or settle time is not put
        /// into the formula.
        /// </summary>
        private void UpdateTimeEstimate()
        {
            if (HasErrors)
            {
                TimeEstimate = "--";
                RaisePropertyChanged(nameof(TimeEstimate));
                return;
            }

            var settleTime = SettleTimeInSeconds;
            var rampRate = RampRateInVoltsPerSec;
            // For a 120 second settle time and a 2 V/s rate: 2 * (20 * 120) + 20 / 2 + 10 / 2 =
            // 4800 + 10 + 5 = 4815 seconds, shown as "1:20:15".
            var t = 2.0 * (20.0 * settleTime) + 20.0 / rampRate + 10.0 / rampRate;
            var timeSpan = TimeSpan.FromSeconds(t);
            TimeEstimate = timeSpan.ToString(@"h\:mm\:ss");
            RaisePropertyChanged(nameof(TimeEstimate));
        }

        /// <summary>
        /// Step is one-based, so step 1 charts CollectedData[0]; first-pass samples go to the
        /// ascending series and the rest to the descending one.
        /// </summary>
        private void UpdateLinearizationChart()
        {
            var index = Step;
            var data = linearizationEngine.CollectedData[index - 1];
            (data.IsFirstPass ? AscendingData : DescendingData).Append(data.Voltage, data.Field);
        }

        /// <summary>
        /// Redraws a stored model's raw samples into the two series; a model with no raw data
        /// leaves the chart empty.
        /// </summary>
        private void DisplayRawLinearizationData()
        {
            var linearization = WorkingModel.RawLinearization;
            if (linearization == null)
            {
                return;
            }

            // The chart range follows the stored data: raw voltages of -9.8, 0 and 9.9 give
            // MaxVoltage 9.9 and a range of -9.9 to 9.9.
            MaxVoltage = linearization.Max(p => p.Voltage);
            // The loop counts from 1 so it indexes the array the same way UpdateLinearizationChart
            // does, one sample behind the counter.
            for (var i = 1; i <= linearization.Length; i++)
            {
                var data = linearization[i - 1];
                (data.IsFirstPass ? AscendingData : DescendingData).Append(data.Voltage, data.Field);
            }
        }

        /// <summary>
        /// Averages the voltage and field of all samples sharing a point index into one entry;
        /// groups follow the order in which each index first appears.
        /// </summary>
        private void AverageLinearizationData()
        {
            var groupByIndex = linearizationEngine.CollectedData.GroupBy(m => m.PointIndex);
            foreach (var index in groupByIndex)
            {
                var fieldAverage = index.Average(ld => ld.Field);
                var voltageAverage = index.Average(ld => ld.Voltage);
                // For example, two samples at point index 3 with voltages 1.0 and 1.2 and fields
                // 100 and 110 become one entry with voltage 1.1 and field 105.
                averagedData.Add(new LinearizationData(index.Key, 0, voltageAverage, fieldAverage, false));
            }
        }

        /// <summary>
        /// Turns the averaged points into linearization points carrying field, voltage and
        /// curvature, stores them on WorkingModel and logs them.
        /// </summary>
        private void CalculateLinearizationCurvature()
        {
            var v = averagedData.Select(ld => ld.Voltage).ToList();
            var b = averagedData.Select(ld => ld.Field).ToList();
            // Voltages and fields go to the spline calculator as parallel lists; the loop below
            // reads one curvature for each averaged point.
            var k = CubicSplineInterpolationCalculator.CalculateCurvature(v, b).ToList();

            // The log string gains one comma-separated line per point, in the same order as the
            // averaged data.
            var linearization = new LinearizationDataPoint[v.Count];
            var logString =
                "Calculated linearization (fields, voltages, curvatures):  \n";
            for (var i = 0; i < v.Count; i++)
            {
                var point = new LinearizationDataPoint(b[i], v[i], k[i]);
                linearization[i] = point;
                logString += $"{point.FieldInOersted}, {point.VoltageInVolts}, {point.Curvature}\n";
            }

            // The new linearization makes the model differ from the saved copy, so the dirty state
            // and header are refreshed.
            WorkingModel.Linearization = linearization;
            RefreshDirtyStatus();
            logger.Log(logString, Category.Debug, Priority.None);
        }

        #endregion

        /// <summary>
        /// Runs while the owning window closes: Cancel stops the close, No closes without saving,
        /// and any other answer saves first.
        /// </summary>
        private void MainWindowClosingAction(CancelEventArgs args)
        {
            if (!IsDirty)
            {
                return;
            }

            var response = commonDialogService.ShowSaveDontSaveMessageBox(owner,
                string.Format(SaveChangesMessage, WorkingModel.Name), SaveChangesDialogCaption);
            // Only Cancel and No are handled here; every other answer falls through to the save
            // below.
            switch (response)
            {
                case MessageBoxResult.Cancel:
                    args.Cancel = true;
                    return;
                case MessageBoxResult.No:
                    return;
            }

            // The window keeps closing after this call; SaveConfiguration can return without
            // writing, for example for an untitled model.
            SaveConfiguration();
        }

        #region State Change Event Handlers

        /// <summary>
        /// Raising State makes the ObservesProperty commands requery, and the full refresh updates
        /// the rest when another utility starts or stops.
        /// </summary>
        private void GlobalExecutionService_ExecutionChanged(object sender, ExecutionChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(State));
            RefreshButtonsStatus();
        }

        /// <summary>
        /// Only the properties displayed with the changed digit count are notified; other
        /// preference changes are ignored.
        /// </summary>
        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(userPreferences.PreferredVoltageDigits)))
            {
                RaisePropertyChanged(nameof(PreferredVoltageDigits));
                RaisePropertyChanged(nameof(MaxVoltage));
                RaisePropertyChanged(nameof(RampRateInVoltsPerSec));
            }

            if (e.PropertyName.Equals(nameof(userPreferences.PreferredFieldDigits)))
            {
                RaisePropertyChanged(nameof(PreferredFieldDigits));
                RaisePropertyChanged(nameof(Range0SettleBandInGauss));
                RaisePropertyChanged(nameof(Range1SettleBandInGauss));
                RaisePropertyChanged(nameof(Range2SettleBandInGauss));
                RaisePropertyChanged(nameof(Range3SettleBandInGauss));
            }
        }

        #endregion
    }
}
