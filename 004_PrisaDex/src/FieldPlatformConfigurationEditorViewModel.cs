/*
 * Backs an editor screen for closed-loop field control configurations. It lists configurations
 * from the configuration manager and lets the user pick one and edit it through bound properties.
 * It can save, copy, import, export or delete a configuration as a file in the user or shared
 * group. The selected configuration becomes WorkingModel and a copy of it becomes the saved
 * baseline, so IsDirty compares the two, and each edit setter ends by refreshing dirty state and
 * command availability. Field values are kept in gauss on the model and converted to the preferred
 * units on each read, and an attached linearization extension blocks selection changes and most
 * commands while it runs.
 */
using ValidationResult = FluentValidation.Results.ValidationResult;
using FluentValidation.Results;
using PrisaDex.Interfaces;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Views;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Models;
using MCSPlatformCommon.Interfaces;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrisaDex
{
    /// <summary>
    /// ValidateModel, HasErrors, Errors, SetProperty and RaisePropertyChanged come from ModelBase;
    /// INavigationAware makes Prism call OnNavigatedTo each time the region navigates to this view.
    /// </summary>
    public class FieldPlatformConfigurationEditorViewModel : ModelBase, INavigationAware
    {
        private const string SaveChangesDialogCaption = "Save Field Platform Configuration";
        /// <summary>
        /// The placeholder {0} gets the working model's name, or NewSourceFileName when that name
        /// is empty in HandleIsDirtyAsNecessary; the window-closing prompt passes the name as it
        /// is.
        /// </summary>
        private const string SaveChangesMessage = "Save changes to field platform configuration \"{0}\"?";
        /// <summary>
        /// Source path of the placeholder model built by the constructor. It has no directory part,
        /// so HasInvalidSourceFilePath rejects it and that model cannot be saved.
        /// </summary>
        private const string NewSourceFileName = "Untitled";
        private const string LinearizationRunningDialogCaption = "Linearization In Progress";
        private const string LinearizationRunningMessage =
            "Cannot change configurations while a linearization is running.";

        private readonly ILoggerFacade logger;
        private readonly ICommonDialogService commonDialogService;

        private readonly IFieldControlConfigurationManager configurationManager;
        private readonly IFieldControllerConfigurationDialogService configurationDialogService;
        private readonly IUserPreferences userPreferences;

        // Used to track if we have unsaved changes by comparing the working copy to our saved copy.
        private ClosedLoopControlConfiguration savedModel;

        // Used for the validation; rebuilt when the preferred field units change.
        private FieldPlatformConfigurationEditorViewModelValidator validator;

        private MCSPlatformCommon.Drivers.IUtilityTemplate utilityTemplate;

        /// <summary>
        /// Empty teslameter name used only while constructing: it seeds the dialog service and the
        /// placeholder magnet configuration. Later teslameter changes go through the Teslameter
        /// property, not this field.
        /// </summary>
        private string teslameter = string.Empty;
        private object owner;
        private FieldControlConfiguration selectedConfiguration;

        /// <summary>
        /// Content supplied by a linearization extension; the property setters detach it from any
        /// previous WPF parent before storing it.
        /// </summary>
        private object linearizationTabContent;
        private object linearizationRibbonContent;
        private bool hasLinearization;
        private bool linearizationSelected;
        /// <summary>
        /// Set by AddUtilityExtension and cleared by the next ConfigureExtensionUtilityTemplates
        /// call, which uses it to tell an install apart from a removal.
        /// </summary>
        private bool installingLinearization;
        private IFieldLinearizationExtensionViewModel linearizationExtensionViewModel;

        /// <summary>
        /// Order matters here. The validator exists before any validation runs, the commands exist
        /// before setters refresh them, and WorkingModel is assigned before the field, gain and
        /// integral setters dereference it. UpdateSavedModel runs last so the freshly built model
        /// counts as clean.
        /// </summary>
        public FieldPlatformConfigurationEditorViewModel(
            IFieldControllerConfigurationDialogService configurationDialogService,
            IFieldControlConfigurationManager configurationManager,
            ICommonDialogService commonDialogService,
            IUserPreferences userPreferences,
            ILoggerFacade logger)
        {
            validator = new FieldPlatformConfigurationEditorViewModelValidator(userPreferences.PreferredFieldUnits);

            this.configurationDialogService = configurationDialogService;
            this.configurationDialogService.TeslameterName = this.teslameter;
            this.configurationManager = configurationManager;
            this.commonDialogService = commonDialogService;
            this.logger = logger;
            this.userPreferences = userPreferences;

            // The cast throws InvalidCastException if the preferences object does not implement
            // INotifyPropertyChanged. This subscription is what redisplays converted fields and
            // rebuilds the validator when preferences change.
            Utilities.AddWeakPropertyChangedHandler((INotifyPropertyChanged)this.userPreferences,
                this.UserPreferences_PropertyChanged);

            this.CreateNewConfigurationCommand =
                new DelegateCommand(this.CreateNewConfiguration, this.CanCreateNewConfiguration);
            this.CreateNewConfigurationToSharedCommand =
                new DelegateCommand(this.CreateNewConfigurationToShared, this.CanCreateNewConfigurationToShared);
            this.CreateNewConfigurationToUserCommand =
                new DelegateCommand(this.CreateNewConfigurationToUser, this.CanCreateNewConfigurationToUser);
            this.SaveCommand = new DelegateCommand(this.SaveConfiguration, this.CanSaveConfiguration);
            this.CancelModificationsCommand =
                new DelegateCommand(this.CancelModifications, this.CanCancelModifications);
            this.DeleteCommand = new DelegateCommand(this.DeleteConfiguration, this.CanDeleteConfiguration);
            this.CopyCommand = new DelegateCommand(this.CopyConfiguration, this.CanCopyConfiguration);
            this.CopyToSharedCommand =
                new DelegateCommand(this.CopyConfigurationToShared, this.CanCopyConfigurationToShared);
            this.CopyToUserCommand = new DelegateCommand(this.CopyConfigurationToUser, this.CanCopyConfigurationToUser);
            this.ExportCommand = new DelegateCommand(this.ExportConfiguration, this.CanExportConfiguration);
            this.ImportCommand = new DelegateCommand(this.ImportConfiguration, this.CanImportConfiguration);

            // The placeholder model gives the bound properties something to read before any
            // configuration is selected.
            this.WorkingModel = new ClosedLoopControlConfiguration(
                new MagnetConfiguration(this.teslameter, string.Empty, string.Empty, string.Empty, string.Empty,
                    string.Empty))
            {
                SourceFilePath = NewSourceFileName
            };

            // These setters run validation and RefreshDirtyStatus against the placeholder before
            // any saved copy exists; the baseline is only taken afterwards, by UpdateSavedModel.
            this.MaximumFieldSetPoint = FieldUnits.Gauss.CreateField(0);
            this.MaximumRampRateInUnitsPerSecond = FieldUnits.Gauss.CreateField(0);
            this.Gain = 0;
            this.Integral = 0;

            this.UpdateSavedModel();
        }

        /// <summary>
        /// Serves as the owner window for dialogs. When it is a WindowShell, the closing action is
        /// registered so that closing the main window with unsaved edits asks whether to save.
        /// </summary>
        public object Owner
        {
            private get { return this.owner; }
            set
            {
                this.owner = value;
                if (this.owner is WindowShell shell)
                {
                    shell.AddClosingAction(this.MainWindowClosingAction);
                }
            }
        }

        /// <summary>
        /// Together with HasLinearization this decides ShowLinearizationRibbonGroup, so a change of
        /// either also announces that derived property.
        /// </summary>
        public bool LinearizationSelected
        {
            get => this.linearizationSelected;
            set
            {
                if (SetProperty(ref this.linearizationSelected, value))
                {
                    RaisePropertyChanged(nameof(ShowLinearizationRibbonGroup));
                }
            }
        }

        /// <summary>
        /// A non-null template has its header refreshed at once so it shows the current name and
        /// dirty marker; null is stored but triggers no refresh.
        /// </summary>
        public MCSPlatformCommon.Drivers.IUtilityTemplate UtilityTemplate
        {
            get => this.utilityTemplate;
            set
            {
                this.utilityTemplate = value;
                if (this.utilityTemplate == null)
                {
                    return;
                }

                this.RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// RefreshFilteredCollection replaces this with a new collection each time instead of
        /// updating it in place; bindings follow through the explicit change notification.
        /// </summary>
        public ObservableCollection<FieldControlConfiguration> FilteredCollection { get; private set; }

        /// <summary>
        /// Null is ignored, so the current model stays in place. While a linearization runs the
        /// change is refused with a warning and the old selection is kept. Otherwise the choice
        /// becomes the working model through SetModel, which also resets the saved baseline, so a
        /// newly selected configuration starts out clean.
        /// </summary>
        public FieldControlConfiguration SelectedConfiguration
        {
            get { return this.selectedConfiguration; }
            set
            {
                if (value == null)
                {
                    return;
                }

                if (this.IsRunningLinearization())
                {
                    this.commonDialogService.ShowErrorDialog(this.Owner, LinearizationRunningDialogCaption,
                        LinearizationRunningMessage,
                        MessageBoxImage.Warning);
                    return;
                }

                this.selectedConfiguration = value;
                this.RaisePropertyChanged(nameof(this.SelectedConfiguration));
                this.logger.Log("Selecting " + this.selectedConfiguration.Name + " field platform configuration",
                    Category.Debug, Priority.None);
                // SelectedFileName only follows non-null names; a configuration without a name
                // leaves the previous file name in place.
                if (this.selectedConfiguration.Name != null)
                {
                    this.SelectedFileName = this.SelectedConfiguration.Name;
                    this.RaisePropertyChanged(nameof(this.SelectedFileName));
                }

                this.RaisePropertyChanged(nameof(this.SelectedConfigurationIsPreInstalled));

                // SetModel must come before the extension update so the extension receives the
                // newly selected model rather than the previous one.
                this.SetModel(this.selectedConfiguration);

                if (this.linearizationExtensionViewModel != null)
                {
                    // inform the extension view that this configuration was changed.
                    // The result is if this configuration was acceptable to the extension view.
                    bool isSupportedConfiguration =
                        this.linearizationExtensionViewModel.UpdateConfiguration(this.WorkingModel);

                    // if the configuration is not suitable for the extension, grey out the extension's view.
                    this.linearizationExtensionViewModel.IsReadOnly = !isSupportedConfiguration;
                }

                // Buttons and header are refreshed last, after SetModel has reset the baseline.
                this.RefreshButtonsStatus();
                this.RefreshDirtyStatus();
            }
        }

        public ClosedLoopControlConfiguration WorkingModel { get; private set; }

        public MagnetConfiguration MagnetConfiguration => this.WorkingModel.MagnetConfiguration;
        public FieldSettleCriteria FieldSettleCriteria => this.WorkingModel.SettleCriteria;

        public int PreferredVoltageDigits => this.userPreferences.PreferredVoltageDigits;
        public int PreferredFieldDigits => this.userPreferences.PreferredFieldDigits;
        public FieldUnits PreferredFieldUnits => this.userPreferences.PreferredFieldUnits;

        /// <summary>
        /// Configurations in the system group count as pre-installed; CanSaveConfiguration and
        /// CanDeleteConfiguration refuse them.
        /// </summary>
        public bool SelectedConfigurationIsPreInstalled =>
            this.SelectedConfiguration?.RegistrationType == RegistrationTypes.SystemRegistration;

        public string SelectedFileName { get; set; }

        /// <summary>
        /// Uses the model's Equals against the copy taken by UpdateSavedModel. Edits change
        /// WorkingModel in place, so any edit that makes the two differ shows as dirty until the
        /// next SetModel.
        /// </summary>
        public bool IsDirty => !this.WorkingModel.Equals(this.savedModel);

        public string FileName => this.WorkingModel.Name;

        /// <summary>
        /// One-line summary built from the same magnet properties the editor binds to, which is why
        /// RaiseAllPropertyChanged announces it as well.
        /// </summary>
        public string ConfigurationDisplay =>
            $"Meter: {this.Teslameter}, " +
            $"Supply: {this.PowerSupply}, " +
            $"Magnet: {this.Magnet}, " +
            $"PoleCap: {this.PoleCap}, " +
            $"AirGap: {this.AirGap}, " +
            $"Optimization: {this.Optimization}";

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

        /// <summary>
        /// Unlike the other magnet fields, a teslameter change is also pushed to the dialog service
        /// and triggers a blocking rescan of the configuration list.
        /// </summary>
        public string Teslameter
        {
            get { return this.MagnetConfiguration.Teslameter; }
            set
            {
                if (this.MagnetConfiguration.Teslameter == value)
                {
                    return;
                }

                this.MagnetConfiguration.Teslameter = value;
                this.configurationDialogService.TeslameterName = value;
                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
                this.RefreshFilteredCollection(true);
            }
        }

        public object LinearizationTabContent
        {
            get => this.linearizationTabContent;
            set
            {
                // Detaching first matters because a WPF element can have only one logical parent;
                // hosting content that still sits in another container throws.
                DetachContentFromParent(value);
                SetProperty(ref this.linearizationTabContent, value);
            }
        }

        public object LinearizationRibbonContent
        {
            get => this.linearizationRibbonContent;
            set
            {
                DetachContentFromParent(value);
                SetProperty(ref this.linearizationRibbonContent, value);
            }
        }

        public bool HasLinearization
        {
            get => this.hasLinearization;
            set
            {
                if (SetProperty(ref this.hasLinearization, value))
                {
                    RaisePropertyChanged(nameof(ShowLinearizationRibbonGroup));
                }
            }
        }

        /// <summary>
        /// Controls the visibility of the UI bit where a utility handler is located.
        /// </summary>
        public bool ShowLinearizationRibbonGroup => this.HasLinearization && this.LinearizationSelected;

        public string PowerSupply
        {
            get { return this.MagnetConfiguration.PowerSupply; }
            set
            {
                if (this.MagnetConfiguration.PowerSupply == value)
                {
                    return;
                }

                this.MagnetConfiguration.PowerSupply = value;
                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        public string Magnet
        {
            get { return this.MagnetConfiguration.Magnet; }
            set
            {
                if (this.MagnetConfiguration.Magnet == value)
                {
                    return;
                }

                this.MagnetConfiguration.Magnet = value;
                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        public string PoleCap
        {
            get { return this.MagnetConfiguration.PoleCap; }
            set
            {
                if (this.MagnetConfiguration.PoleCap == value)
                {
                    return;
                }

                this.MagnetConfiguration.PoleCap = value;
                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        public string AirGap
        {
            get { return this.MagnetConfiguration.AirGap; }
            set
            {
                if (this.MagnetConfiguration.AirGap == value)
                {
                    return;
                }

                this.MagnetConfiguration.AirGap = value;
                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        public string Optimization
        {
            get { return this.MagnetConfiguration.Optimization; }
            set
            {
                if (this.MagnetConfiguration.Optimization == value)
                {
                    return;
                }

                this.MagnetConfiguration.Optimization = value;
                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// This value is in the user unit representation.
        /// </summary>
        public Field MaximumFieldSetPoint
        {
            // The stored gauss value is converted to the preferred units on every read, so
            // changing the unit preference changes the displayed number without touching the
            // model.
            get { return FieldUnits.Gauss.CreateField(this.WorkingModel.MaxFieldSetpointInGauss).ConvertTo(this.userPreferences.PreferredFieldUnits); }
            set
            {
                // The incoming value may be in any unit; it is normalized to gauss before
                // comparing and storing. An unset stored value skips the equality check, so the
                // first assignment always goes through.
                Field valueInGauss = value.ConvertTo(FieldUnits.Gauss);
                double? valueAsDouble = valueInGauss.Value;
                if (this.WorkingModel.MaxFieldSetpointInGauss.HasValue)
                {
                    if (MathHelper.AreEqual(this.WorkingModel.MaxFieldSetpointInGauss.Value, valueAsDouble))
                    {
                        return;
                    }
                }

                //Store value in Gauss.
                this.WorkingModel.MaxFieldSetpointInGauss = valueAsDouble;
                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// This value is in the user unit representation.
        /// </summary>
        public Field MaximumRampRateInUnitsPerSecond
        {
            // Same gauss-to-preferred-units conversion as MaximumFieldSetPoint, applied to the
            // ramp rate per second.
            get { return FieldUnits.Gauss.CreateField(this.WorkingModel.MaxRampRateInGaussPerSecond).ConvertTo(this.userPreferences.PreferredFieldUnits); }
            set
            {
                // Normalized to gauss like the set point; an unset stored rate lets any value
                // through.
                Field valueInGauss = value.ConvertTo(FieldUnits.Gauss);
                double? valueAsDouble = valueInGauss.Value;
                if (this.WorkingModel.MaxRampRateInGaussPerSecond.HasValue)
                {
                    if (MathHelper.AreEqual(this.WorkingModel.MaxRampRateInGaussPerSecond.Value, valueAsDouble))
                    {
                        return;
                    }
                }

                //Store value in Gauss.
                this.WorkingModel.MaxRampRateInGaussPerSecond = valueAsDouble;
                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// An unset gain reads as 0. The setter stores any value while the model has no gain, even
        /// 0, which turns an unset gain into a set one; unlike the field setters it does not
        /// revalidate.
        /// </summary>
        public double Gain
        {
            get { return this.WorkingModel.Gain.GetValueOrDefault(); }
            set
            {
                if (this.WorkingModel.Gain.HasValue)
                {
                    if (MathHelper.AreEqual(this.WorkingModel.Gain.Value, value))
                    {
                        return;
                    }
                }

                this.WorkingModel.Gain = value;
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// Same pattern as Gain: unset reads as 0, the first assignment always stores, and no
        /// validation runs.
        /// </summary>
        public double Integral
        {
            get { return this.WorkingModel.Integral.GetValueOrDefault(); }
            set
            {
                if (this.WorkingModel.Integral.HasValue)
                {
                    if (MathHelper.AreEqual(this.WorkingModel.Integral.Value, value))
                    {
                        return;
                    }
                }

                this.WorkingModel.Integral = value;
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// These values live on the model's settle criteria; RevertToSavedValues replaces that
        /// object, so the getters read through FieldSettleCriteria on every call instead of keeping
        /// a reference.
        /// </summary>
        public double SettleTimeoutTime
        {
            get { return this.FieldSettleCriteria.SettleTimeoutTime; }
            set
            {
                if (MathHelper.AreEqual(this.FieldSettleCriteria.SettleTimeoutTime, value))
                {
                    return;
                }

                this.FieldSettleCriteria.SettleTimeoutTime = value;
                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        public double MinimumAssertionTime
        {
            get { return this.FieldSettleCriteria.MinimumAssertionTime; }
            set
            {
                if (MathHelper.AreEqual(this.FieldSettleCriteria.MinimumAssertionTime, value))
                {
                    return;
                }

                this.FieldSettleCriteria.MinimumAssertionTime = value;
                this.ValidateModel();
                this.RaiseAllPropertyChanged();
                this.RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// Each label converts a fixed gauss amount into the preferred units and adds a colon; it
        /// heads the settle band row with the same index.
        /// </summary>
        public string Range0DisplayValue =>
            $"{Field.Gauss(350000).ConvertTo(this.userPreferences.PreferredFieldUnits)}:";

        public string Range1DisplayValue =>
            $"{Field.Gauss(35000).ConvertTo(this.userPreferences.PreferredFieldUnits)}:";

        public string Range2DisplayValue =>
            $"{Field.Gauss(3500).ConvertTo(this.userPreferences.PreferredFieldUnits)}:";

        public string Range3DisplayValue =>
            $"{Field.Gauss(350).ConvertTo(this.userPreferences.PreferredFieldUnits)}:";

        /// <summary>
        /// Indexes 0 to 3 pair each band with the RangeNDisplayValue label of the same number.
        /// Validation and notifications run only when SetSettleBand reports a real change.
        /// </summary>
        public Field Range0SettleBand
        {
            get { return GetSettleBand(0); }
            set
            {
                if (SetSettleBand(0, value))
                {
                    this.ValidateModel();
                    this.RaiseAllPropertyChanged();
                    this.RefreshDirtyStatus();
                }
            }
        }

        public Field Range1SettleBand
        {
            get { return GetSettleBand(1); }
            set
            {
                if (SetSettleBand(1, value))
                {
                    this.ValidateModel();
                    this.RaiseAllPropertyChanged();
                    this.RefreshDirtyStatus();
                }
            }
        }

        public Field Range2SettleBand
        {
            get { return GetSettleBand(2); }
            set
            {
                if (SetSettleBand(2, value))
                {
                    this.ValidateModel();
                    this.RaiseAllPropertyChanged();
                    this.RefreshDirtyStatus();
                }
            }
        }

        public Field Range3SettleBand
        {
            get { return GetSettleBand(3); }
            set
            {
                if (SetSettleBand(3, value))
                {
                    this.ValidateModel();
                    this.RaiseAllPropertyChanged();
                    this.RefreshDirtyStatus();
                }
            }
        }

        /// <summary>
        /// Comment edits announce only their own property and the dirty state; they do not
        /// revalidate.
        /// </summary>
        public string Comment
        {
            get { return this.WorkingModel.Comment; }
            set
            {
                if (this.WorkingModel.Comment == value)
                {
                    return;
                }

                this.WorkingModel.Comment = value;
                this.RaisePropertyChanged(nameof(this.Comment));
                this.RefreshDirtyStatus();
            }
        }

        /// <summary>
        /// Set by every Validate call and announced together with HasErrors and Errors.
        /// </summary>
        public ValidationResult LastValidationResult { get; private set; }
        public bool IsRunning => false;

        /// <summary>
        /// Uses the cached list without a rescan. With nothing selected and a non-empty list, the
        /// first entry is selected and the method ends. An empty list instead gets a new user-group
        /// configuration created and saved; a null list does neither.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            this.RefreshFilteredCollection(false);

            if (this.SelectedConfiguration == null)
            {
                if (this.FilteredCollection?.Count > 0)
                {
                    //It's possible the selector handed to us through navigation context isn't available 
                    //to the view model, so we handle that condition and select what we have available, 
                    //instead.
                    this.SelectedConfiguration = this.FilteredCollection.First();
                    return;
                }
            }

            if (this.FilteredCollection?.Count == 0)
            {
                this.CreateNewConfiguration(RegistrationTypes.UserRegistration);
            }
        }

        /// <summary>
        /// Returning true lets Prism reuse this instance for every navigation request to this view
        /// instead of creating a new one.
        /// </summary>
        bool INavigationAware.IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Asks the user whether to save unsaved changes, if there are any, and acts on the answer.
        /// </summary>
        /// <returns>True if the user cancelled, otherwise false.</returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public bool HandleIsDirtyAsNecessary()
        {
            // A clean model needs no prompt. After Yes the method returns false even when
            // SaveConfiguration stops early, for example on an invalid source path or a declined
            // overwrite.
            if (!this.IsDirty)
            {
                return false;
            }

            string displayName = string.IsNullOrEmpty(this.WorkingModel.Name)
                ? NewSourceFileName
                : this.WorkingModel.Name;
            MessageBoxResult response = this.commonDialogService.ShowSaveDontSaveMessageBox(this.Owner,
                string.Format(SaveChangesMessage, displayName),
                SaveChangesDialogCaption);

            switch (response)
            {
                case MessageBoxResult.Cancel:
                    return true;
                case MessageBoxResult.Yes:
                    this.logger.Log("Save changes", Category.Debug, Priority.None);
                    this.SaveConfiguration();
                    break;
                case MessageBoxResult.No:
                    this.logger.Log("Overwrite changes", Category.Debug, Priority.None);
                    // Declining the save rescans and rebuilds the list without writing anything;
                    // the working model is not reverted here.
                    this.RefreshFilteredCollection(true);
                    break;
                // ShowSaveDontSaveMessageBox is expected to answer only Yes, No or Cancel; any
                // other result throws.
                default:
                    throw new ArgumentOutOfRangeException(nameof(response), "Invalid dialog response.");
            }

            return false;
        }

        public bool IsRunningLinearization()
        {
            // With no extension attached, nothing counts as running.
            return this.linearizationExtensionViewModel?.IsRunning ?? false;
        }

        /// <summary>
        /// Second half of installing an extension: once AddUtilityExtension has set the install
        /// flag, the next call hands the template to the extension and shows it. A call without
        /// that flag removes the extension, clearing the selection, both content pieces and the
        /// reference.
        /// </summary>
        public void ConfigureExtensionUtilityTemplates(MCSPlatformCommon.Drivers.IUtilityTemplate template)
        {
            if (this.installingLinearization)
            {
                this.linearizationExtensionViewModel.UtilityTemplate = template;
                this.HasLinearization = true;
                this.installingLinearization = false;
            }
            else
            {
                // remove the utility extension
                this.HasLinearization = false;
                this.LinearizationSelected = false;
                this.linearizationExtensionViewModel = null;
                // Setting the content to null goes through DetachContentFromParent, which ignores
                // null.
                this.LinearizationTabContent = null;
                this.LinearizationRibbonContent = null;
            }
        }

        /// <summary>
        /// Stores the extension's content first, then moves the property change subscription from
        /// any previous extension to the new one, so its changes refresh the commands. An extension
        /// without a teslameter name stops here, before the working model is offered to it and
        /// before buttons refresh.
        /// </summary>
        public void AddUtilityExtension(IFieldLinearizationExtensionViewModel extensionViewModel, object ribbonContent,
            object tabContent)
        {
            this.installingLinearization = true;
            this.LinearizationRibbonContent = ribbonContent;
            this.LinearizationTabContent = tabContent;

            if (this.linearizationExtensionViewModel != null)
            {
                Utilities.RemoveWeakPropertyChangedHandler((INotifyPropertyChanged)this.linearizationExtensionViewModel,
                    this.LinearizationExtensionViewModel_PropertyChanged);
            }

            this.linearizationExtensionViewModel = extensionViewModel;

            if (this.linearizationExtensionViewModel != null)
            {
                Utilities.AddWeakPropertyChangedHandler((INotifyPropertyChanged)this.linearizationExtensionViewModel,
                    this.LinearizationExtensionViewModel_PropertyChanged);
            }

            string name = extensionViewModel?.TeslameterName;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            if (this.WorkingModel != null)
            {
                // inform the extension view that the configuration was changed.
                // the result is if the configuration is acceptable to the extension view.
                bool isSupportedConfiguration = extensionViewModel.UpdateConfiguration(this.WorkingModel);

                // if the configuration is not suitable for the extension, grey out the extension's view.
                extensionViewModel.IsReadOnly = !isSupportedConfiguration;
            }

            // Adopting the extension's name goes through the Teslameter setter, so it also
            // validates, refreshes dirty state and rescans the list.
            if (string.IsNullOrEmpty(this.WorkingModel?.MagnetConfiguration?.Teslameter))
            {
                // The configuration has no teslameter yet, so take the one of the linearization extension.
                this.Teslameter = name;
            }

            this.RefreshButtonsStatus();
        }

        /// <summary>
        /// A null validator yields an empty FluentValidation result, which counts as valid.
        /// HasErrors and Errors are announced after the result is stored so bindings read the new
        /// state.
        /// </summary>
        protected override ValidationResult Validate()
        {
            this.LastValidationResult = this.validator?.Validate(this) ?? new ValidationResult();
            this.RaisePropertyChanged(nameof(this.LastValidationResult));
            this.RaisePropertyChanged(nameof(this.HasErrors));
            this.RaisePropertyChanged(nameof(this.Errors));
            return this.LastValidationResult;
        }

        /// <summary>
        /// Only dirtiness matters here; cancelling is the one command still allowed while a
        /// linearization runs.
        /// </summary>
        protected virtual bool CanCancelModifications()
        {
            return this.IsDirty;
        }

        protected virtual void CancelModifications()
        {
            if (!this.IsDirty)
            {
                return;
            }

            // No is the default button, so pressing Enter keeps the edits.
            if (this.commonDialogService.ShowMessageBox(this.Owner,
                    "This action will discard all changes. Continue?",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) ==
                MessageBoxResult.No)
            {
                return;
            }

            this.RemoveFocusFromGenericEntryControlToAllowUpdatedValues();

            this.RevertToSavedValues();
            this.RaiseAllPropertyChanged();
            this.RefreshDirtyStatus();
        }

        /// <summary>
        /// Dereferences SelectedConfiguration, so it expects a configuration to be selected; the
        /// system group cannot be saved to.
        /// </summary>
        protected virtual bool CanSaveConfiguration()
        {
            return this.IsDirty && this.SelectedConfiguration.RegistrationType != RegistrationTypes.SystemRegistration &&
                   !this.IsRunningLinearization();
        }

        /// <summary>
        /// Writes the working model to the path built from its name and group. When the magnet
        /// configuration differs from the saved one, an existing target needs confirmation and the
        /// old source file is deleted before writing. The list is then rescanned and the saved
        /// configuration reselected; that reselection resets the baseline and clears the dirty
        /// flag, so if the name is not found the editor stays dirty.
        /// </summary>
        protected virtual void SaveConfiguration()
        {
            if (this.HasInvalidSourceFilePath())
            {
                // We got here because there's no SourceFilePath from the load action.
                return;
            }

            string targetPath = this.configurationManager.CreateFilePath(this.WorkingModel.Name,
                this.WorkingModel.RegistrationType);
            if (this.FileWillOverwriteAnExistingFile(targetPath))
            {
                if (this.UserDoesNotWantToOverwriteFile())
                {
                    // Cancel the save.
                    return;
                }
            }

            // Deletion runs only after the overwrite question, so a declined overwrite never
            // removes the old file.
            if (this.FileNameHasChanged())
            {
                this.DeleteTheConfigurationWithTheOldFileName();
            }

            this.logger.Log("Save field platform configuration (" + this.WorkingModel.Name + ")", Category.Debug,
                Priority.None);
            // Name and group are captured before saving so the reselection after the rescan looks
            // for what was written.
            string name = this.WorkingModel.Name;
            RegistrationTypes registrationType = this.WorkingModel.RegistrationType;

            this.configurationManager.SaveToFile(this.WorkingModel.Name, this.WorkingModel.RegistrationType,
                this.WorkingModel);

            this.RefreshFilteredCollection(true);
            this.SelectConfiguration(name, registrationType);
        }

        /// <summary>
        /// Checked only when magnet fields changed; saving other edits over the current file never
        /// prompts.
        /// </summary>
        private bool FileWillOverwriteAnExistingFile(string targetPath)
        {
            return this.ConfigurationHasChangedFieldControlValues() && File.Exists(targetPath);
        }

        private bool UserDoesNotWantToOverwriteFile()
        {
            return this.commonDialogService.ShowMessageBox(this, "Overwrite existing configuration?",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) !=
                   MessageBoxResult.Yes;
        }

        /// <summary>
        /// True whenever the magnet configuration differs from the saved one and the current source
        /// file exists, whether or not the target path is the same.
        /// </summary>
        private bool FileNameHasChanged()
        {
            return this.ConfigurationHasChangedFieldControlValues() && File.Exists(this.WorkingModel.SourceFilePath);
        }

        private void DeleteTheConfigurationWithTheOldFileName()
        {
            File.Delete(this.WorkingModel.SourceFilePath);
        }

        /// <summary>
        /// Goes through the property setters so validation and notifications run. Settle criteria,
        /// gain and integral are set on the model directly, so the later RaiseAllPropertyChanged
        /// covers them.
        /// </summary>
        private void RevertToSavedValues()
        {
            // Each setter returns early for an unchanged value, so only fields that were actually
            // edited revalidate and refresh.
            this.Teslameter = this.savedModel.MagnetConfiguration.Teslameter;
            this.PowerSupply = this.savedModel.MagnetConfiguration.PowerSupply;
            this.Magnet = this.savedModel.MagnetConfiguration.Magnet;
            this.PoleCap = this.savedModel.MagnetConfiguration.PoleCap;
            this.AirGap = this.savedModel.MagnetConfiguration.AirGap;
            this.Optimization = this.savedModel.MagnetConfiguration.Optimization;
            // Saved values are in gauss, so they are wrapped as gauss fields; the setters convert
            // them back to gauss before storing.
            this.MaximumFieldSetPoint = Field.Gauss(this.savedModel.MaxFieldSetpointInGauss);
            this.MaximumRampRateInUnitsPerSecond = Field.Gauss(this.savedModel.MaxRampRateInGaussPerSecond);
            // A copy is assigned so later edits to the working criteria do not also change the
            // saved baseline.
            this.WorkingModel.SettleCriteria = this.savedModel.SettleCriteria.Copy();
            // Assigned on the model, so an unset saved gain or integral stays unset (the setters
            // would store 0 and leave the configuration dirty).
            this.WorkingModel.Gain = this.savedModel.Gain;
            this.WorkingModel.Integral = this.savedModel.Integral;
            this.Comment = this.savedModel.Comment;
            // The extension is handed the saved model as well; nothing happens when none is
            // attached.
            this.linearizationExtensionViewModel?.RevertConfiguration(this.savedModel);
        }

        /// <summary>
        /// Configurations in the system group cannot be deleted, and nothing can be deleted while a
        /// linearization runs.
        /// </summary>
        private bool CanDeleteConfiguration()
        {
            if (this.SelectedConfiguration == null)
            {
                return false;
            }

            return this.SelectedConfiguration != null &&
                   this.SelectedConfiguration.RegistrationType != RegistrationTypes.SystemRegistration &&
                   !this.IsRunningLinearization();
        }

        private void DeleteConfiguration()
        {
            string name = this.SelectedConfiguration.Name;
            RegistrationTypes registrationType = this.SelectedConfiguration.RegistrationType;

            // OK is the default button here, unlike the overwrite prompts whose default is No.
            bool doDelete = this.commonDialogService.ShowMessageBox(this,
                                $"Permanently delete configuration\n\n{name}\n\nin the {registrationType} group?",
                                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK) ==
                            MessageBoxResult.OK;

            if (!doDelete)
            {
                return;
            }

            // Deletes the working model's source file, which is the selected configuration's file
            // because selecting a configuration makes it the working model.
            this.configurationManager.DeleteFile(this.WorkingModel.SourceFilePath, registrationType);
            this.RefreshFilteredCollection(true);

            // The selection setter ignores null, so the first entry is selected once the deleted
            // one is gone from the list.
            if (this.GetConfiguration(name, registrationType) == null)
            {
                if (this.FilteredCollection?.Count > 0)
                {
                    this.SelectedConfiguration = this.FilteredCollection.First();
                }
            }
        }

        /// <summary>
        /// Checks the source file path for null and empty string conditions.
        /// </summary>
        /// <returns>True if the source file path is null or empty, otherwise returns false.</returns>
        private bool HasInvalidSourceFilePath()
        {
            // Example: the placeholder path "Untitled" has no directory, Path.GetDirectoryName
            // returns an empty string, and the path counts as invalid; a full file path with a
            // folder passes.
            return string.IsNullOrEmpty(this.WorkingModel.SourceFilePath) ||
                   string.IsNullOrEmpty(Path.GetDirectoryName(this.WorkingModel.SourceFilePath));
        }

        /// <summary>
        /// Central refresh after any edit: announces IsDirty, re-evaluates every command and
        /// updates the template header when a template is attached.
        /// </summary>
        private void RefreshDirtyStatus()
        {
            this.RaisePropertyChanged(nameof(this.IsDirty));
            this.RefreshButtonsStatus();
            if (this.UtilityTemplate != null)
            {
                this.RefreshUtilityTemplateHeader();
            }
        }

        /// <summary>
        /// The header is the model name, an asterisk when dirty, then a space and the empty mode
        /// text; a dirty model named A shows "A* ".
        /// </summary>
        private void RefreshUtilityTemplateHeader()
        {
            if (this.UtilityTemplate == null)
            {
                return;
            }

            string name = this.WorkingModel.Name;
            string mode = string.Empty;
            string dirty = this.IsDirty ? "*" : string.Empty;
            this.UtilityTemplate.Header = name + dirty + " " + mode;
        }

        /// <summary>
        /// Stores a Copy of the working model as the new baseline and announces the dirty state and
        /// file name that depend on it.
        /// </summary>
        private void UpdateSavedModel()
        {
            this.savedModel = (ClosedLoopControlConfiguration)this.WorkingModel.Copy();
            this.RefreshDirtyStatus();
            this.RaisePropertyChanged(nameof(this.FileName));
        }

        /// <summary>
        /// Compares only the magnet configuration, so gain, integral, settle criteria and comment
        /// edits do not count as changed field control values.
        /// </summary>
        private bool ConfigurationHasChangedFieldControlValues()
        {
            return !this.WorkingModel.MagnetConfiguration.Equals(this.savedModel.MagnetConfiguration);
        }

        /// <summary>
        /// Each of the three create commands needs a clean, error-free working model and no running
        /// linearization.
        /// </summary>
        private bool CanCreateNewConfiguration()
        {
            return !this.IsDirty && !this.WorkingModel.HasErrors && !this.IsRunningLinearization();
        }

        private void CreateNewConfiguration()
        {
        }

        private bool CanCreateNewConfigurationToShared()
        {
            return !this.IsDirty && !this.WorkingModel.HasErrors && !this.IsRunningLinearization();
        }

        private void CreateNewConfigurationToShared()
        {
            this.CreateNewConfiguration(RegistrationTypes.SharedRegistration);
        }

        private bool CanCreateNewConfigurationToUser()
        {
            return !this.IsDirty && !this.WorkingModel.HasErrors && !this.IsRunningLinearization();
        }

        private void CreateNewConfigurationToUser()
        {
            this.CreateNewConfiguration(RegistrationTypes.UserRegistration);
        }

        /// <summary>
        /// Creates a new field platform configuration and saves it to a file in the given group.
        /// If a file with a matching path exists, this method will inform the user and allow
        /// them to decide to overwrite or not.
        /// </summary>
        /// <param name="registrationType">The group the new configuration is saved to.</param>
        private void CreateNewConfiguration(RegistrationTypes registrationType)
        {
            // The extension may supply its own new configuration; otherwise a closed-loop one is
            // built with the current teslameter and empty magnet details.
            FieldControlConfiguration newConfiguration = this.linearizationExtensionViewModel?.CreateConfiguration();
            if(newConfiguration == null)
            {
                // The linearization didn't specify a new configuration.
                newConfiguration = new ClosedLoopControlConfiguration(new MagnetConfiguration(this.Teslameter,
                    string.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
            }

            // The group is set before the path is built, since CreateFilePath depends on it.
            newConfiguration.RegistrationType = registrationType;

            string targetPath = this.configurationManager.CreateFilePath(newConfiguration.Name, registrationType);
            if (File.Exists(targetPath))
            {
                // No is the default, so the existing file is kept unless the user explicitly
                // agrees.
                bool doOverwrite = this.commonDialogService.ShowMessageBox(this,
                                       $"A new configuration,\n\n{newConfiguration.Name},\n\nalready exists in the {registrationType} group.\n\nWould you like to overwrite it?",
                                       MessageBoxButton.YesNo, MessageBoxImage.Question,
                                       MessageBoxResult.No) ==
                                   MessageBoxResult.Yes;

                if (!doOverwrite)
                {
                    return;
                }
            }

            // Saving and then selecting by name and group makes the new configuration the working
            // model with a fresh baseline.
            this.configurationManager.SaveToFile(newConfiguration.Name, newConfiguration.RegistrationType, newConfiguration);

            this.RefreshFilteredCollection(true);
            this.SelectConfiguration(newConfiguration.Name, newConfiguration.RegistrationType);
        }

        /// <summary>
        /// Requires a selection and a clean, error-free model, so the copy matches what is on disk.
        /// </summary>
        private bool CanCopyConfiguration()
        {
            if (this.SelectedConfiguration == null)
            {
                return false;
            }

            return !this.IsDirty && !this.WorkingModel.HasErrors && !this.IsRunningLinearization();
        }

        private void CopyConfiguration()
        {
        }

        /// <summary>
        /// Copying to the shared group is offered only from a non-shared configuration; the
        /// user-group check below mirrors this with the user group as target.
        /// </summary>
        private bool CanCopyConfigurationToShared()
        {
            if (this.SelectedConfiguration == null)
            {
                return false;
            }

            return !this.IsDirty & !this.WorkingModel.HasErrors &
                   !(this.SelectedConfiguration.RegistrationType == RegistrationTypes.SharedRegistration) &&
                   !this.IsRunningLinearization();
        }

        private void CopyConfigurationToShared()
        {
            this.CopyConfiguration(RegistrationTypes.SharedRegistration);
        }

        private bool CanCopyConfigurationToUser()
        {
            if (this.SelectedConfiguration == null)
            {
                return false;
            }

            return !this.IsDirty & !this.WorkingModel.HasErrors &
                   (this.SelectedConfiguration.RegistrationType != RegistrationTypes.UserRegistration) &&
                   !this.IsRunningLinearization();
        }

        private void CopyConfigurationToUser()
        {
            this.CopyConfiguration(RegistrationTypes.UserRegistration);
        }

        /// <summary>
        /// Copies the working model, retargets the group and saves it there after a confirmation
        /// and, for an existing target, an overwrite prompt; the copy then becomes the selection.
        /// The source file stays where it is.
        /// </summary>
        private void CopyConfiguration(RegistrationTypes registrationType)
        {
            ClosedLoopControlConfiguration copiedModel = (ClosedLoopControlConfiguration)this.WorkingModel.Copy();
            copiedModel.RegistrationType = registrationType;

            // OK is the default, so Enter confirms the copy.
            bool doCopy = this.commonDialogService.ShowMessageBox(this,
                              $"Copy configuration\n\n{copiedModel.Name}\n\nto the {copiedModel.RegistrationType} group?",
                              MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK) ==
                          MessageBoxResult.OK;

            if (!doCopy)
            {
                return;
            }

            string targetPath = this.configurationManager.CreateFilePath(copiedModel.Name, copiedModel.RegistrationType);
            if (File.Exists(targetPath))
            {
                bool doOverwrite = this.commonDialogService.ShowMessageBox(this,
                                       $"The configuration\n\n{copiedModel.Name}\n\nalready exists in the {copiedModel.RegistrationType} group.\n\nWould you like to overwrite it?",
                                       MessageBoxButton.YesNo, MessageBoxImage.Question,
                                       MessageBoxResult.No) ==
                                   MessageBoxResult.Yes;

                if (!doOverwrite)
                {
                    return;
                }
            }

            this.logger.Log(
                $"Save field platform configuration ({copiedModel.Name}) with new registration type: {copiedModel.RegistrationType}",
                Category.Debug, Priority.None);

            // Save the model to the file.
            this.configurationManager.SaveToFile(copiedModel.Name, copiedModel.RegistrationType, copiedModel);

            this.RefreshFilteredCollection(true);
            this.SelectConfiguration(copiedModel.Name, copiedModel.RegistrationType);
        }

        /// <summary>
        /// Export and import both need a clean model and no running linearization.
        /// </summary>
        private bool CanExportConfiguration()
        {
            return !this.IsDirty && !this.IsRunningLinearization();
        }

        private void ExportConfiguration()
        {
            this.logger.Log("Export field platform configuration (" + this.WorkingModel.Name + ")", Category.Debug,
                Priority.None);
            this.configurationDialogService.ExportDialog(this.Owner,
                this.WorkingModel);
        }

        private bool CanImportConfiguration()
        {
            return !this.IsDirty && !this.IsRunningLinearization();
        }

        /// <summary>
        /// Unsaved changes are offered for saving first; Cancel there or a cancelled file dialog
        /// ends the import. The imported configuration is copied and always stored in the user
        /// group, with an overwrite prompt if that name already exists there, then selected.
        /// </summary>
        private void ImportConfiguration()
        {
            this.logger.Log("Import field platform configuration", Category.Debug, Priority.None);
            if (this.HandleIsDirtyAsNecessary())
            {
                this.logger.Log("Import cancelled", Category.Debug, Priority.None);
                return;
            }

            if (this.configurationDialogService.ImportDialog(this.Owner,
                out FieldControlConfiguration configuration) == false)
            {
                this.logger.Log("Import cancelled", Category.Debug, Priority.None);
                return;
            }

            this.logger.Log("Importing field platform configuration (" + configuration.Name + ")", Category.Debug,
                Priority.None);
            // A copy is saved rather than the object returned by the dialog.
            FieldControlConfiguration importedModel = configuration.Copy();

            // An imported configuration goes to the User group.
            string targetPath =
                this.configurationManager.CreateFilePath(importedModel.Name, RegistrationTypes.UserRegistration);
            if (File.Exists(targetPath))
            {
                bool doOverwrite = this.commonDialogService.ShowMessageBox(this,
                                       $"A new configuration,\n\n{importedModel.Name},\n\nalready exists in the {RegistrationTypes.UserRegistration} group.\n\nWould you like to overwrite it?",
                                       MessageBoxButton.YesNo, MessageBoxImage.Question,
                                       MessageBoxResult.No) ==
                                   MessageBoxResult.Yes;

                if (!doOverwrite)
                {
                    return;
                }
            }


            this.configurationManager.SaveToFile(importedModel.Name, RegistrationTypes.UserRegistration, importedModel);

            this.RefreshFilteredCollection(true);
            this.SelectConfiguration(importedModel.Name, RegistrationTypes.UserRegistration);
        }

        /// <summary>
        /// The selected configuration itself becomes the working model, so edits change the object
        /// held in the filtered list. The cast throws InvalidCastException for anything that is not
        /// a ClosedLoopControlConfiguration. Validation runs before the baseline is taken.
        /// </summary>
        private void SetModel(FieldControlConfiguration configuration)
        {
            if (configuration == null)
            {
                return;
            }

            this.WorkingModel = (ClosedLoopControlConfiguration)configuration;
            this.ValidateModel();
            this.UpdateSavedModel();
            this.RaiseAllPropertyChanged();
        }

        /// <summary>
        /// Announces every bound property that reads from the model or depends on the field units;
        /// called after edits, reverts, model swaps and unit changes so all converted values
        /// redisplay.
        /// </summary>
        private void RaiseAllPropertyChanged()
        {
            this.RaisePropertyChanged(nameof(this.PowerSupply));
            this.RaisePropertyChanged(nameof(this.Magnet));
            this.RaisePropertyChanged(nameof(this.PoleCap));
            this.RaisePropertyChanged(nameof(this.AirGap));
            this.RaisePropertyChanged(nameof(this.Optimization));
            this.RaisePropertyChanged(nameof(this.MaximumFieldSetPoint));
            this.RaisePropertyChanged(nameof(this.MaximumRampRateInUnitsPerSecond));
            this.RaisePropertyChanged(nameof(this.Gain));
            this.RaisePropertyChanged(nameof(this.Integral));
            this.RaisePropertyChanged(nameof(this.Comment));
            this.RaisePropertyChanged(nameof(this.SettleTimeoutTime));
            this.RaisePropertyChanged(nameof(this.MinimumAssertionTime));
            this.RaisePropertyChanged(nameof(this.Range0SettleBand));
            this.RaisePropertyChanged(nameof(this.Range1SettleBand));
            this.RaisePropertyChanged(nameof(this.Range2SettleBand));
            this.RaisePropertyChanged(nameof(this.Range3SettleBand));
            this.RaisePropertyChanged(nameof(this.Range0DisplayValue));
            this.RaisePropertyChanged(nameof(this.Range1DisplayValue));
            this.RaisePropertyChanged(nameof(this.Range2DisplayValue));
            this.RaisePropertyChanged(nameof(this.Range3DisplayValue));
            this.RaisePropertyChanged(nameof(this.FileName));
            this.RaisePropertyChanged(nameof(this.ConfigurationDisplay));
            this.RaisePropertyChanged(nameof(this.HasErrors));
        }

        /// <summary>
        /// The rescan is waited on synchronously, and an exception from it surfaces wrapped in an
        /// AggregateException. The filter gets only the closed-loop mode, with null for each
        /// remaining argument.
        /// </summary>
        private void RefreshFilteredCollection(bool rescan = true)
        {
            if (rescan)
            {
                this.configurationManager.RescanConfigurations().Wait();
            }

            this.FilteredCollection = this.configurationManager.FilterFieldControlConfigurations(FieldMode.ClosedLoop,
                null, null, null, null, null, null);

            this.ValidateFilteredCollection();

            this.RaisePropertyChanged(nameof(this.FilteredCollection));
        }

        /// <summary>
        /// Validates each listed configuration so per-entry errors can show; HasErrors and Errors
        /// are announced once per entry.
        /// </summary>
        private void ValidateFilteredCollection()
        {
            if (this.FilteredCollection == null)
            {
                return;
            }

            foreach (FieldControlConfiguration configuration in this.FilteredCollection)
            {
                configuration.ValidateModel();

                this.RaisePropertyChanged(nameof(this.Errors));
                this.RaisePropertyChanged(nameof(this.HasErrors));
            }
        }

        /// <summary>
        /// The casts rely on the constructor creating DelegateCommand instances; the
        /// null-conditional calls tolerate commands not yet assigned.
        /// </summary>
        private void RefreshButtonsStatus()
        {
            ((DelegateCommand)this.CreateNewConfigurationCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)this.CreateNewConfigurationToSharedCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)this.CreateNewConfigurationToUserCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)this.SaveCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)this.CancelModificationsCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)this.DeleteCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)this.CopyCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)this.CopyToSharedCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)this.CopyToUserCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)this.ExportCommand)?.RaiseCanExecuteChanged();
            ((DelegateCommand)this.ImportCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// When nothing matches, the current selection is left untouched.
        /// </summary>
        private void SelectConfiguration(string name, RegistrationTypes registrationType)
        {
            FieldControlConfiguration configuration = this.GetConfiguration(name, registrationType);
            if (configuration != null)
            {
                this.SelectedConfiguration = configuration;
            }
        }

        /// <summary>
        /// Matches name and group together, since the same name can exist in more than one group;
        /// an empty name never matches.
        /// </summary>
        private FieldControlConfiguration GetConfiguration(string name, RegistrationTypes registrationType)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            return this.FilteredCollection.FirstOrDefault(c =>
                (c.Name == name) &&
                (c.RegistrationType == registrationType));
        }

        /// <summary>
        /// Reads the band at the given index from the settle criteria in gauss and converts it to
        /// the preferred units.
        /// </summary>
        private Field GetSettleBand(int index)
        {
            return FieldUnits.Gauss
                .CreateField(this.WorkingModel.SettleCriteria.GetFieldSettleBandInGauss(index))
                .ConvertTo(this.userPreferences.PreferredFieldUnits);
        }

        /// <summary>
        /// Pads the band list with 1.0 gauss entries until the index exists, then stores the new
        /// value in gauss, with an unset value stored as NaN. Example: with two bands and index 3
        /// the loop runs for i = 1 and 2, adding two entries so the list reaches four. Returns
        /// false when the value equals the stored one, which skips revalidation in the callers; any
        /// padding added stays.
        /// </summary>
        private bool SetSettleBand(int index, Field value)
        {
            FieldSettleBandsInGauss settleBands = this.WorkingModel.SettleCriteria.FieldSettleBandsInGauss;
            double? valueInGauss = value.ConvertTo(FieldUnits.Gauss).Value;

            for (int i = (settleBands.Count - 1); i < index; ++i)
            {
                settleBands.Add(1.0);
            }

            if (MathHelper.AreEqual(settleBands[index], valueInGauss))
            {
                return false;
            }

            settleBands[index] = (valueInGauss == null) ? double.NaN : valueInGauss.Value;
            // The settle criteria are revalidated here because the band list is changed in place
            // rather than through a property of the model.
            this.WorkingModel.SettleCriteria.ValidateModel();
            this.RaisePropertyChanged(nameof(this.HasErrors));

            return true;
        }

        /// <summary>
        /// Clears focus so the UI can update with the reverted values.  Used by CancelModifications.
        /// </summary>
        private void RemoveFocusFromGenericEntryControlToAllowUpdatedValues()
        {
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Cancel keeps the window open by setting args.Cancel, No closes without saving, and any
        /// other answer saves first. A clean model closes without a prompt.
        /// </summary>
        private void MainWindowClosingAction(System.ComponentModel.CancelEventArgs args)
        {
            if (!this.IsDirty)
            {
                return;
            }

            MessageBoxResult response = this.commonDialogService.ShowSaveDontSaveMessageBox(this.owner,
                string.Format(FieldPlatformConfigurationEditorViewModel.SaveChangesMessage,
                    this.WorkingModel.Name),
                FieldPlatformConfigurationEditorViewModel.SaveChangesDialogCaption);
            if (response == MessageBoxResult.Cancel)
            {
                args.Cancel = true;
            }
            else if (response == MessageBoxResult.No)
            {
            }
            else
            {
                this.SaveConfiguration();
            }
        }

        /// <summary>
        /// Runs for any preference change. The validator is rebuilt because it is constructed with
        /// the field units it checks against.
        /// </summary>
        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.RaiseAllPropertyChanged(); // Convert fields according to preference changes.
            this.validator = new FieldPlatformConfigurationEditorViewModelValidator(this.userPreferences.PreferredFieldUnits);
            this.ValidateModel();
        }

        /// <summary>
        /// The availability of every command except cancel depends on IsRunningLinearization, so
        /// changes on the extension, such as its running state, must re-evaluate them.
        /// </summary>
        private void LinearizationExtensionViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.RefreshDirtyStatus();
            this.RefreshButtonsStatus();
        }

        /// <summary>
        /// Handles four WPF parent kinds. Content that is not a FrameworkElement, has no parent, or
        /// sits in another kind of parent is left as it is.
        /// </summary>
        private static void DetachContentFromParent(object content)
        {
            if (!(content is FrameworkElement element) || element.Parent == null)
            {
                return;
            }

            switch (element.Parent)
            {
                case ContentControl contentControl:
                    if (contentControl.Content == element)
                    {
                        contentControl.Content = null;
                    }

                    break;
                case Decorator decorator:
                    if (decorator.Child == element)
                    {
                        decorator.Child = null;
                    }

                    break;
                case Panel panel:
                    panel.Children.Remove(element);
                    break;
                case ItemsControl itemsControl:
                    itemsControl.Items.Remove(element);
                    break;
            }
        }
    }
}
