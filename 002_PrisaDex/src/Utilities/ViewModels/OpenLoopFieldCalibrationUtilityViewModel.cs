using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Utilities.Views;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace PrisaDex.Utilities.ViewModels
{
    /// <summary>
    /// Lists open-loop configurations filtered by five hardware choices and shows the limits,
    /// comment and calibration table of the selected one.
    /// </summary>
    public class OpenLoopFieldCalibrationUtilityViewModel : BindableBase
    {
        public const string SelectedConfigurationDialogParameterKey = nameof(SelectedConfigurationDialogParameterKey);
        public const string AddOrEditDialogParameterKey = nameof(AddOrEditDialogParameterKey);
        /// <summary>
        /// The teslameter argument passed to the filter is the name of the open-loop mode, not a
        /// device name.
        /// </summary>
        public const string Teslameter = nameof(FieldMode.OpenLoop);

        /// <summary>
        /// Picking this placeholder in a filter combo box is stored as null, which clears that
        /// filter.
        /// </summary>
        private const string NotSelected = "<Not Selected>";

        private readonly IGlobalExecutionService globalExecutionService;
        private readonly IFieldControlConfigurationManager configurationManager;
        private readonly IDialogService dialogService;
        private readonly ICommonDialogService commonDialogService;

        private string selectedPowerSupply;
        private string selectedMagnet;
        private string selectedPoleCap;
        private string selectedAirGap;
        private string selectedOptimization;
        private FieldControlConfiguration selectedConfiguration;

        public OpenLoopFieldCalibrationUtilityViewModel(
            IGlobalExecutionService globalExecutionService,
            IFieldControlConfigurationManager configurationManager,
            IDialogService dialogService,
            ICommonDialogService commonDialogService)
        {
            this.globalExecutionService = globalExecutionService;
            this.configurationManager = configurationManager;
            this.dialogService = dialogService;
            this.commonDialogService = commonDialogService;

            EditCommand = new DelegateCommand(OpenEditDialog);
            AddConfigurationCommand = new DelegateCommand(OpenAddDialog);
            DeleteConfigurationCommand = new DelegateCommand(DeleteConfiguration);

            Initialize();
        }

        public object Owner { get; set; }
        public ICommand EditCommand { get; }
        public ICommand AddConfigurationCommand { get; }
        public ICommand DeleteConfigurationCommand { get; }

        public List<KeyValuePair<string, Enum>> AvailableFieldModes { get; private set; }

        public string SelectedPowerSupply
        {
            get => selectedPowerSupply;
            set
            {
                // The compare uses the raw value, so choosing the placeholder when the filter is
                // already null still stores null and refreshes the list.
                if (selectedPowerSupply == value) return;
                selectedPowerSupply = value == NotSelected ? null : value;

                RaisePropertyChanged(nameof(SelectedPowerSupply));
                UpdateConfigurationList();
            }
        }

        public string SelectedMagnet
        {
            get => selectedMagnet;
            set
            {
                if (selectedMagnet == value) return;
                selectedMagnet = value == NotSelected ? null : value;

                RaisePropertyChanged(nameof(SelectedMagnet));
                UpdateConfigurationList();
            }
        }

        public string SelectedPoleCap
        {
            get => selectedPoleCap;
            set
            {
                if (selectedPoleCap == value) return;
                selectedPoleCap = value == NotSelected ? null : value;

                RaisePropertyChanged(nameof(SelectedPoleCap));
                UpdateConfigurationList();
            }
        }

        public string SelectedAirGap
        {
            get => selectedAirGap;
            set
            {
                if (selectedAirGap == value) return;
                selectedAirGap = value == NotSelected ? null : value;

                RaisePropertyChanged(nameof(SelectedAirGap));
                UpdateConfigurationList();
            }
        }

        public string SelectedOptimization
        {
            get => selectedOptimization;
            set
            {
                if (selectedOptimization == value) return;
                selectedOptimization = value == NotSelected ? null : value;

                RaisePropertyChanged(nameof(SelectedOptimization));
                UpdateConfigurationList();
            }
        }

        public bool IsMeasurementExecuting => globalExecutionService.IsExecuting(null);

        public IUtilityTemplate UtilityTemplate { get; set; }

        public ObservableCollection<FieldControlConfiguration> FilteredConfigurations { get; private set; }


        public FieldControlConfiguration SelectedConfiguration
        {
            get => selectedConfiguration;
            set
            {
                // The dependent detail fields are raised only when the selection really changes.
                if(!SetProperty(ref selectedConfiguration, value)) return;

                RaisePropertyChanged(nameof(MaxFieldSetpointInGauss));
                RaisePropertyChanged(nameof(MaxRampRateInGaussPerSecond));
                RaisePropertyChanged(nameof(Comment));
                RaisePropertyChanged(nameof(CalibrationTable));
            }
        }

        public double? MaxFieldSetpointInGauss
        {
            get { return SelectedConfiguration?.MaxFieldSetpointInGauss; }
            set
            {
                // Setting this with no configuration selected throws, so the bound editor must be
                // disabled when the list is empty.
                SelectedConfiguration.MaxFieldSetpointInGauss = value;
                SaveSelectedConfiguration();
                RaisePropertyChanged(nameof(MaxFieldSetpointInGauss));
            }
        }

        public double? MaxRampRateInGaussPerSecond
        {
            get { return SelectedConfiguration?.MaxRampRateInGaussPerSecond; }
            set
            {
                SelectedConfiguration.MaxRampRateInGaussPerSecond = value;
                SaveSelectedConfiguration();
                RaisePropertyChanged(nameof(MaxRampRateInGaussPerSecond));
            }
        }

        public string Comment
        {
            get { return SelectedConfiguration?.Comment; }
            set
            {
                SelectedConfiguration.Comment = value;
                SaveSelectedConfiguration();
                RaisePropertyChanged(nameof(Comment));
            }
        }

        /// <summary>
        /// The cast throws if the selection is not an open-loop configuration; with no selection
        /// the table is null.
        /// </summary>
        public CurrentFieldTable CalibrationTable => ((OpenLoopControlConfiguration)SelectedConfiguration)?.CalibrationTable;


        private void OpenEditDialog()
        {
            // The editor receives the current selection and true for edit mode.
            dialogService.ShowDialog(nameof(OpenLoopFieldConfigurationEditorDialogView),
                new DialogParameters
                    {
                        { SelectedConfigurationDialogParameterKey, SelectedConfiguration },
                        { AddOrEditDialogParameterKey, true}
                    },
                HandleDialogResult);
        }

        private void OpenAddDialog()
        {
            // Add mode also sends the current selection, with false as the mode flag.
            dialogService.ShowDialog(nameof(OpenLoopFieldConfigurationEditorDialogView),
                new DialogParameters
                    {
                        { SelectedConfigurationDialogParameterKey, SelectedConfiguration },
                        { AddOrEditDialogParameterKey, false}
                    },
                HandleDialogResult);
        }

        private void DeleteConfiguration()
        {
            // Delete with nothing selected does nothing, so the Delete key on an empty list is
            // ignored.
            if (SelectedConfiguration == null) return;

            var response = commonDialogService.ShowMessageBox(Owner, $"Are you sure you want to delete{Environment.NewLine}\"{SelectedConfiguration.Name}\"?",
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);

            // The box defaults to No, so only an explicit Yes deletes.
            if (response == MessageBoxResult.No) return;

            // The configuration is removed from the manager and its file is deleted before the
            // list is rebuilt, so it no longer shows up.
            configurationManager.RemoveConfiguration(SelectedConfiguration);
            configurationManager.DeleteFile(System.IO.Path.GetFileName(SelectedConfiguration.SourceFilePath), SelectedConfiguration.RegistrationType);

            UpdateConfigurationList();
        }

        /// <summary>Writes an edit of the selected configuration back to its file.</summary>
        private void SaveSelectedConfiguration() =>
            configurationManager.SaveToFile(System.IO.Path.GetFileName(SelectedConfiguration.SourceFilePath), SelectedConfiguration.RegistrationType, SelectedConfiguration);

        private void HandleDialogResult(IDialogResult dialogResult)
        {
            if (dialogResult.Result == ButtonResult.OK)
            {
                // The dialog returns the saved configuration under the same key that was used to
                // send the selection in.
                var newOpenLoopConfiguration = dialogResult.Parameters.GetValue<OpenLoopControlConfiguration>(SelectedConfigurationDialogParameterKey);
                // Rebuilding the list selects its first item, so the saved configuration is
                // selected again afterwards.
                UpdateConfigurationList();
                SelectedConfiguration = newOpenLoopConfiguration;
            }
        }

        /// <summary>
        /// The filter setters refresh the list, so FilteredConfigurations must exist before any
        /// setter stores a value that differs from the field.
        /// </summary>
        private void Initialize()
        {
            AvailableFieldModes = new List<KeyValuePair<string, Enum>>
            {
                new KeyValuePair<string, Enum>(FieldMode.ClosedLoop.GetDescription(), FieldMode.ClosedLoop),
                new KeyValuePair<string, Enum>(FieldMode.OpenLoop.GetDescription(), FieldMode.OpenLoop)
            };
            RaisePropertyChanged(nameof(AvailableFieldModes));

            // These do nothing while the fields are still null, so no refresh runs before the
            // collection is created.
            SelectedPowerSupply = null;
            SelectedMagnet = null;
            SelectedPoleCap = null;
            SelectedAirGap = null;
            SelectedOptimization = null;

            FilteredConfigurations = new ObservableCollection<FieldControlConfiguration>();
            UpdateConfigurationList();
        }

        private void UpdateConfigurationList()
        {
            // Null filter values mean that criterion is not filtered.
            var filteredConfigurations = configurationManager.FilterFieldControlConfigurations(
                FieldMode.OpenLoop, Teslameter,
                SelectedPowerSupply, SelectedMagnet, SelectedPoleCap, SelectedAirGap,
                SelectedOptimization);

            // The same collection instance is cleared and refilled so bindings keep their source.
            FilteredConfigurations.Clear();
            FilteredConfigurations.AddRange(filteredConfigurations);
            // The view uses this notification to reset its filter combo boxes.
            RaisePropertyChanged(nameof(FilteredConfigurations));

            // After each refresh the first match is selected, or null if nothing matches.
            SelectFirstConfiguration();
        }

        private void SelectFirstConfiguration()
        {
            SelectedConfiguration = FilteredConfigurations.FirstOrDefault();
        }
    }

}
