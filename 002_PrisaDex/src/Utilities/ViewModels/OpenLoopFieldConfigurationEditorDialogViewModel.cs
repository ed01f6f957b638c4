using FluentValidation;
using PrisaDex;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Events;
using PrisaDex.MLInfrastructure.ViewModels;
using MCSPlatformCommon.Interfaces;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace PrisaDex.Utilities.ViewModels
{
    /// <summary>
    /// Dialog view model that edits a copy of an existing open-loop configuration or builds a new
    /// one, and only writes to the configuration manager when Save passes validation, duplicate and
    /// change checks.
    /// </summary>
    public class OpenLoopFieldConfigurationEditorDialogViewModel : ModelBaseViewModel<OpenLoopControlConfiguration>, IDialogAware
    {
        #region Fields

        private readonly IFieldControlConfigurationManager configurationManager;
        private readonly IUserPreferences userPreferences;

        /// <summary>
        /// Null when creating a new configuration; in that case the duplicate check treats every
        /// match as a conflict and CanSave compares against null.
        /// </summary>
        private OpenLoopControlConfiguration originalConfiguration;
        private CurrentFieldTableViewModel calibrationTableViewModel;
        private CurrentFieldRowViewModel selectedItem;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs the ViewModel and sets up delegate commands.
        /// </summary>
        public OpenLoopFieldConfigurationEditorDialogViewModel(IFieldControlConfigurationManager configurationManager, IUserPreferences userPreferences)
        {
            this.configurationManager = configurationManager;
            this.userPreferences = userPreferences;

            // Save has no CanExecute predicate; CreateNew and Edit re-check CanSave themselves, so
            // the button state and the guard must stay in agreement.
            SaveCommand = new DelegateCommand(EditOrCreateNew);
            CancelCommand = new DelegateCommand(Cancel);
            AddRowCommand = new DelegateCommand(AddRow);
            RemoveRowCommand = new DelegateCommand(RemoveSelectedRow, CanRemoveSelectedRow);
            SortCommand = new DelegateCommand(SortTable, CanSortTable);

            // Listen for units change event to update UI display.
            MLInfrastructure.Utilities.AddWeakPropertyChangedHandler(userPreferences, UserPreferences_PropertyChanged);
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised to request that the dialog be closed.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        #endregion

        #region Properties

        /// <summary>
        /// True if editing an existing configuration, false if creating a new one.
        /// </summary>
        public bool EditExisting { get; private set; }

        /// <summary>
        /// Command to save a new or edited configuration.
        /// </summary>
        public ICommand SaveCommand { get; }

        /// <summary>
        /// Command to discard changes and close the dialog.
        /// </summary>
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Command to add a row to the current table.
        /// </summary>
        public DelegateCommand AddRowCommand { get; }

        /// <summary>
        /// Command to remove the selected row from the current table.
        /// </summary>
        public DelegateCommand RemoveRowCommand { get; }

        /// <summary>
        /// Command to sort the current table by increasing current.
        /// </summary>
        public DelegateCommand SortCommand { get; }

        /// <summary>
        /// The index of the selected row in the current calibration table.  Null if no row is selected.
        /// Index is 0-based.
        /// </summary>
        public int? SelectedIndex => SelectedItem is null ? (int?)null : CalibrationTableViewModel?.IndexOf(SelectedItem);

        public string Title { get; private set; }

        public string PowerSupply
        {
            get => Model?.MagnetConfiguration.PowerSupply;
            set
            {
                Model.MagnetConfiguration.PowerSupply = value;
                Model.ValidateModel();

                RaisePropertyChanged(nameof(PowerSupply));
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public string Magnet
        {
            get => Model?.MagnetConfiguration.Magnet;
            set
            {
                Model.MagnetConfiguration.Magnet = value;
                Model.ValidateModel();

                RaisePropertyChanged(nameof(Magnet));
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public string PoleCap
        {
            get => Model?.MagnetConfiguration.PoleCap;
            set
            {
                Model.MagnetConfiguration.PoleCap = value;
                Model.ValidateModel();

                RaisePropertyChanged(nameof(PoleCap));
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public string AirGap
        {
            get => Model?.MagnetConfiguration.AirGap;
            set
            {
                Model.MagnetConfiguration.AirGap = value;
                Model.ValidateModel();

                RaisePropertyChanged(nameof(AirGap));
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public int PreferredFieldDigits => userPreferences.PreferredFieldDigits;

        public Field MaxFieldSetpoint
        {
            // The model always stores gauss; this converts for display only. Because the units
            // preference can change while the dialog is open, the setter converts back to G before
            // storing.
            get => Field.Gauss(Model?.MaxFieldSetpointInGauss).ConvertTo(userPreferences.PreferredFieldUnits);
            set
            {
                // Whatever units the caller supplies, the value is normalised to gauss, so a
                // setpoint entered as 1 T is stored as 10000.
                Model.MaxFieldSetpointInGauss = value.ConvertTo(FieldUnits.Gauss).Value;
                Model.ValidateModel();

                RaisePropertyChanged(nameof(MaxFieldSetpoint));
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public Field MaxRampRate
        {
            get => Field.Gauss(Model?.MaxRampRateInGaussPerSecond).ConvertTo(userPreferences.PreferredFieldUnits);
            set
            {
                Model.MaxRampRateInGaussPerSecond = value.ConvertTo(FieldUnits.Gauss).Value;
                Model.ValidateModel();

                RaisePropertyChanged(nameof(MaxRampRate));
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public string Comment
        {
            get => Model?.Comment;
            set
            {
                Model.Comment = value;
                Model.ValidateModel();

                RaisePropertyChanged(nameof(Comment));
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public CurrentFieldTableViewModel CalibrationTableViewModel
        {
            get => calibrationTableViewModel;
            private set
            {
                // Handlers are detached from the old table before the field is replaced, otherwise
                // a discarded table would keep revalidating this model.
                RemoveCollectionEventHandlers();

                calibrationTableViewModel = value;
                AddCollectionEventHandlers();
            }
        }

        public CurrentFieldRowViewModel SelectedItem
        {
            get => selectedItem;
            set
            {
                // SetProperty already raises the change notification; the early return skips the
                // command refresh when the selection has not changed.
                if (!SetProperty(ref selectedItem, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(SelectedItem));
                RefreshCommands();
            }
        }

        /// <summary>
        /// True if a row in the collection is selected.  False otherwise.
        /// </summary>
        public bool HasSelectedRow
        {
            get
            {
                if (CalibrationTableViewModel is null)
                {
                    return false;
                }

                if (CalibrationTableViewModel.Count == 0)
                {
                    return false;
                }

                if (!SelectedIndex.HasValue)
                {
                    return false;
                }

                // IndexOf returns -1 when the selected row is no longer in the table, for example
                // after the table is replaced.
                if (SelectedIndex == -1)
                {
                    return false;
                }

                return CalibrationTableViewModel.Count > 0;
            }
        }

        

        /// <summary>
        /// True if the current model/configuration is considered valid and unique, and the Save or Add buttons should be active.
        /// False otherwise.
        /// </summary>
        public bool CanSave
        {
            get
            {
                // Evaluated on every read, so each binding refresh queries the configuration
                // manager and also updates ModelIsDuplicate as a side effect.
                bool modelIsDuplicate = GetModelIsDuplicate();

                // Also requires a difference from the original, so an unmodified edit cannot be
                // saved. For a new configuration, the original is null and this term is true.
                return !Model.HasErrors && !modelIsDuplicate && !Model.Equals(originalConfiguration);
            }
        }

        /// <summary>
        /// True if the configuration currently being created already exists and would be a duplicate.  False otherwise.
        /// </summary>
        public bool ModelIsDuplicate { get; private set; }

        #endregion

        #region IDialogAware Members

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // When this dialog is opened, we either edit an existing config or create a new one.
            // The parameters passed should identify which case we're in and, if editing, the selected
            // configuration.
            //
            // "Save" will overwrite an existing configuration or save a new one, depending on which
            // branch of the logic below is executed.
            //
            // As a result, we want an editable copy of a config that's separate from the one that's
            // displayed in the UI, which might not be saved after the user makes changes.

            EditExisting = parameters.GetValue<bool>("AddOrEditDialogParameterKey");

            RaisePropertyChanged(nameof(EditExisting));

            if (EditExisting)
            {
                originalConfiguration = parameters.GetValue<OpenLoopControlConfiguration>("SelectedConfigurationDialogParameterKey");
                // Works on a copy so that cancelling leaves the configuration shown in the list
                // untouched; originalConfiguration keeps the stored identity for the duplicate
                // check and for removal.
                Model = originalConfiguration.OpenLoopControlConfigurationCopy();

                Title = Model.Name;
            }
            else
            {
                // New configurations start with empty power supply, magnet, pole cap and air gap,
                // so validation shows errors until the user fills them in.
                var magnetConfig = new MagnetConfiguration("OpenLoop", "", "", "", "", "")
                {
                    Optimization = "None"
                };

                Model = new OpenLoopControlConfiguration(magnetConfig)
                {
                    RegistrationType = RegistrationTypes.UserRegistration
                };

                Title = $"Create New Open Loop Configuration";
            }

            // Validation runs before the table view model is created so that HasErrors is current
            // for the first CanSave read.
            Model.ValidateModel();

            CurrentFieldTable calibrationTable = Model?.CalibrationTable;
            // With no calibration table, CalibrationTableViewModel stays null and the row commands
            // must not be run.
            if (calibrationTable is not null)
            {
                CalibrationTableViewModel = new CurrentFieldTableViewModel(calibrationTable, userPreferences);
                // The view asked CanExecute before the table was attached.
                SortCommand.RaiseCanExecuteChanged();
            }
        }

        #endregion

        #region Private Methods

        private void AddRow()
        {
            CalibrationTableViewModel.AddRow();
            // A new row is sorted straight into current order, so its position may differ from
            // where it was appended.
            CalibrationTableViewModel.SortByCurrentValues();
            Model.ValidateModel();
            RefreshCommands();
        }

        private void RemoveSelectedRow()
        {
            if (SelectedIndex is null)
            {
                return;
            }

            // The index is captured before removal, so the row that moves up into the removed slot
            // becomes selected. When the last row is removed, the selection is left as it is.
            var tempIndex = SelectedIndex;

            CalibrationTableViewModel.RemoveRowAt(tempIndex.Value);

            if (tempIndex < CalibrationTableViewModel.Count)
            {
                SelectedItem = CalibrationTableViewModel[tempIndex.Value];
            }

            // Sorting happens after the reselection, so the selected row object is kept but may
            // move to a different index.
            CalibrationTableViewModel.SortByCurrentValues();
            Model.ValidateModel();
            RefreshCommands();
        }

        private bool CanRemoveSelectedRow()
        {
            return HasSelectedRow;
        }

        private bool GetModelIsDuplicate()
        {
            var magnetConfig = Model.MagnetConfiguration;

            // The manager is queried only when all four identifying fields are non-blank;
            // otherwise the entry is never a duplicate and validation handles the blanks. Matching
            // the original is excluded so that an edit does not conflict with itself.
            bool isDuplicate = !(string.IsNullOrWhiteSpace(magnetConfig.PowerSupply) ||
                string.IsNullOrWhiteSpace(magnetConfig.Magnet) ||
                string.IsNullOrWhiteSpace(magnetConfig.PoleCap) ||
                string.IsNullOrWhiteSpace(magnetConfig.AirGap)) &&
                configurationManager.FilterFieldControlConfigurations(FieldMode.OpenLoop,
                "OpenLoop",
                magnetConfig.PowerSupply,
                magnetConfig.Magnet,
                magnetConfig.PoleCap,
                magnetConfig.AirGap,
                magnetConfig.Optimization)
                .Any(c => !c.Equals(originalConfiguration));

            // Change is raised only on a real transition because this runs inside the CanSave
            // getter on every refresh.
            if (ModelIsDuplicate != isDuplicate)
            {
                ModelIsDuplicate = isDuplicate;
                RaisePropertyChanged(nameof(ModelIsDuplicate));
            }

            return isDuplicate;
        }

        private void SortTable()
        {
            CalibrationTableViewModel.SortByCurrentValues();
            Model.ValidateModel();
            RefreshCommands();
        }

        private bool CanSortTable()
        {
            // Sorting is unavailable until a calibration table has been attached.
            return CalibrationTableViewModel?.Count > 1;
        }

        private void EditOrCreateNew()
        {
            if (EditExisting)
            {
                Edit();
            }
            else
            {
                CreateNew();
            }
        }

        private void CreateNew()
        {
            if (!CanSave)
            {
                return;
            }

            configurationManager.AddConfigurations(new List<FieldControlConfiguration> { Model });
            configurationManager.SaveToFile(Model.Name, Model.RegistrationType, Model);

            // The saved model is returned so that the caller can select it after the dialog
            // closes.
            var parameters = new DialogParameters
            {
                { "SelectedConfigurationDialogParameterKey", Model }
            };

            RaiseRequestClose(new DialogResult(ButtonResult.OK, parameters));
        }

        private void Edit()
        {
            if (!CanSave)
            {
                return;
            }

            // Delete old config
            configurationManager.RemoveConfiguration(originalConfiguration);
            configurationManager.AddConfigurations(new List<FieldControlConfiguration> { Model });
            configurationManager.DeleteFile(originalConfiguration.SourceFilePath, originalConfiguration.RegistrationType);
            configurationManager.SaveToFile(Model.Name, Model.RegistrationType, Model);

            var parameters = new DialogParameters
            {
                { "SelectedConfigurationDialogParameterKey", Model }
            };

            RaiseRequestClose(new DialogResult(ButtonResult.OK, parameters));
        }

        private void Cancel()
        {
            RaiseRequestClose(new DialogResult(ButtonResult.Cancel));
        }

        private void RaiseRequestClose(IDialogResult dialogResult)
        {
            RequestClose?.Invoke(dialogResult);
        }

        private void RefreshCommands()
        {
            RaisePropertyChanged(nameof(HasSelectedRow));
            AddRowCommand.RaiseCanExecuteChanged();
            RemoveRowCommand.RaiseCanExecuteChanged();
            SortCommand.RaiseCanExecuteChanged();
        }

        private void AddCollectionEventHandlers()
        {
            if (calibrationTableViewModel is null)
            {
                return;
            }

            calibrationTableViewModel.CollectionChanged += CalibrationTableViewModel_CollectionChanged;
            calibrationTableViewModel.ItemChanged += CalibrationTableViewModel_ItemChanged;
        }

        private void RemoveCollectionEventHandlers()
        {
            if (calibrationTableViewModel is null)
            {
                return;
            }

            calibrationTableViewModel.CollectionChanged -= CalibrationTableViewModel_CollectionChanged;
            calibrationTableViewModel.ItemChanged -= CalibrationTableViewModel_ItemChanged;
        }

        private void CalibrationTableViewModel_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Model.ValidateModel();
            RaisePropertyChanged(nameof(CanSave));
        }

        private void CalibrationTableViewModel_ItemChanged(object sender, ItemChangedEventArgs<CurrentFieldRowViewModel> e)
        {
            Model.ValidateModel();
            RaisePropertyChanged(nameof(CanSave));
        }

        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the displayed values change with the units preference; the stored gauss values
            // stay the same.
            if (e.PropertyName == nameof(userPreferences.PreferredFieldUnits))
            {
                RaisePropertyChanged(nameof(MaxFieldSetpoint));
                RaisePropertyChanged(nameof(MaxRampRate));
            }

            if (e.PropertyName == nameof(userPreferences.PreferredFieldDigits))
            {
                RaisePropertyChanged(nameof(PreferredFieldDigits));
            }
        }

        #endregion
    }
}
