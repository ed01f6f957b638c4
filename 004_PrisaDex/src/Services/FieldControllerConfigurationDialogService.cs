using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PrisaDex;
using PrisaDex.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Views;
using Prism.Commands;
using Prism.Mvvm;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace PrisaDex.Services
{
    /// <summary>
    /// View model shared by the open, save-as and duplicate dialogs, which cast their DataContext
    /// back to this type; it also keeps the list of configurations to choose from refreshed.
    /// </summary>
    public class FieldControllerConfigurationDialogService : BindableBase, IFieldControllerConfigurationDialogService
    {
        private readonly ITypedDialogService<DuplicateFieldControllerConfigurationsDialog> duplicateConfigurationsDialogService;
        private readonly ICommonDialogService commonDialogService;
        private readonly ILoggerFacade logger;
        private FieldControlConfiguration selectedConfiguration;
        private RegistrationTypes selectedRegistrationTypes;
        private KeyValuePair<FieldControlConfiguration, FieldControlConfiguration> selectedDuplicatePair;

        public FieldControllerConfigurationDialogService(IFieldControlConfigurationManager fieldControlConfigurationManager,
                                                         ITypedDialogService<DuplicateFieldControllerConfigurationsDialog> duplicateConfigurationsDialogService,
                                                         ICommonDialogService commonDialogService,
                                                         ILoggerFacade logger)
        {
            ConfigurationManager = fieldControlConfigurationManager;
            this.duplicateConfigurationsDialogService = duplicateConfigurationsDialogService;
            this.commonDialogService = commonDialogService;
            this.logger = logger;
            // Refresh returns at once; FilteredCollection changes later, once the background
            // rescan completes.
            Refresh = new DelegateCommand(RefreshFilteredCollection);
        }

        public string TeslameterName { get; set; }

        public IFieldControlConfigurationManager ConfigurationManager { get; }

        public IReadOnlyCollection<FieldControlConfiguration> FilteredCollection { get; private set; }

        public ICollection<KeyValuePair<FieldControlConfiguration, FieldControlConfiguration>> DuplicatesCollection { get; private set; }

        public ICollection<FieldControlConfiguration> DuplicatesToKeep { get; set; }

        public ICollection<FieldControlConfiguration> DuplicatesToRemove { get; set; }

        public KeyValuePair<FieldControlConfiguration, FieldControlConfiguration> SelectedDuplicatePair
        {
            get => selectedDuplicatePair;

            set => SetProperty(ref selectedDuplicatePair, value);
        }

        public FieldControlConfiguration SelectedConfiguration
        {
            get => selectedConfiguration;

            set
            {
                SetProperty(ref selectedConfiguration, value);
                // A cleared selection keeps the registration type and file name as they were.
                if (selectedConfiguration == null)
                {
                    return;
                }

                SelectedRegistrationType = SelectedConfiguration.RegistrationType;

                // A configuration with no name keeps the file name the user typed last.
                if (selectedConfiguration.Name != null)
                {
                    SelectedFileName = SelectedConfiguration.Name;
                    RaisePropertyChanged(nameof(SelectedFileName));
                }
            }
        }

        public RegistrationTypes SelectedRegistrationType
        {
            get => selectedRegistrationTypes;

            set
            {
                // IsShared is derived from this value, so binding on it must hear about every
                // change here.
                if (SetProperty(ref selectedRegistrationTypes, value))
                {
                    RaisePropertyChanged(nameof(IsShared));
                }
            }
        }

        public string SelectedFileName { get; set; }

        public bool IsShared
        {
            // Anything except the user's own registration counts as shared.
            get => SelectedRegistrationType != PrisaDex.MCSPlatform.Models.RegistrationTypes.UserRegistration;

            set
            {
                SelectedRegistrationType = value ? PrisaDex.MCSPlatform.Models.RegistrationTypes.SharedRegistration : PrisaDex.MCSPlatform.Models.RegistrationTypes.UserRegistration;

                // The setter of SelectedRegistrationType already raises its own change, and also
                // IsShared's when the value differs; this line raises it again.
                RaisePropertyChanged(nameof(SelectedRegistrationType));
            }
        }

        public System.Windows.Input.ICommand Refresh { get; }

        public bool ShowDuplicateConfigurationsDialog(object owner)
        {
            // Rebuilt on every call, so pairs resolved in an earlier run are not offered again.
            DuplicatesCollection = ConfigurationManager.GetDuplicateControlConfigurations().ToList(); ;

            if (DuplicatesCollection.Count > 0)
            {
                // A default KeyValuePair has null Key and Value; give the list a starting
                // selection so the dialog does not open with nothing selected.
                if (SelectedDuplicatePair.Key == null || SelectedDuplicatePair.Value == null)
                {
                    SelectedDuplicatePair = DuplicatesCollection.First();
                }

                duplicateConfigurationsDialogService.DialogDataContext = this;
                // The dialog fills DuplicatesToKeep and DuplicatesToRemove on Save, Cancel and
                // window close alike; only Save sends the unchosen copies to backup.
                if (duplicateConfigurationsDialogService.ShowDialog(owner) == true)
                {
                    ConfigurationManager.BackupConfigurations(DuplicatesToRemove);
                }
                // Runs whatever the dialog result, so the chosen copies are added even after
                // Cancel.
                ConfigurationManager.AddConfigurations(DuplicatesToKeep);
            }
            // Returns true whether or not duplicates were found or the dialog was confirmed.
            return true;
        }

        public bool ImportDialog(object owner, out FieldControlConfiguration importedConfiguration)
        {
            if (commonDialogService.ShowOpenFileDialog(owner, null, FieldControlConfigurationManager.ConfigurationFileExtension, FieldControlConfigurationManager.ConfigurationFileFilter, null, out var selectedFilePath))
            {
                try
                {
                    importedConfiguration = JsonSerializer<FieldControlConfiguration>.CreateFromFile(selectedFilePath);

                    // An empty or null-content file yields null rather than an exception; throwing
                    // here sends it through the same error path.
                    if (importedConfiguration == null)
                    {
                        throw new InvalidOperationException("Imported file is empty");
                    }

                    // Only the file name is kept, so the default name in a later export does not
                    // point back into the import folder.
                    importedConfiguration.SourceFilePath = Path.GetFileName(selectedFilePath);
                }
                catch (Exception ex)
                {
                    string message = "Error in Field Platform.";
                    commonDialogService.ShowErrorDialog(owner, message, "Unable to import field configuration from the selected file", MessageBoxImage.Exclamation, "");
                    logger.Log(string.Format("{0} {1} {2}", "Unable to import field configuration from the selected file", selectedFilePath, ex), Category.Exception);
                    importedConfiguration = null;
                    return false;
                }

                logger.Log("Successfully imported field control configuration from " + selectedFilePath);
                return true;
            }

            importedConfiguration = null;
            return false;
        }

        public bool ExportDialog(object owner, FieldControlConfiguration configurationToExport)
        {
            if (!commonDialogService.ShowSaveFileDialog(owner, configurationToExport.SourceFilePath, FieldControlConfigurationManager.ConfigurationFileExtension, FieldControlConfigurationManager.ConfigurationFileFilter, true, out var selectedFilePath))
            {
                return false;
            }

            try
            {
                // exceptionOnExists makes an existing target file fail, showing the error dialog
                // rather than overwriting it.
                JsonSerializer<FieldControlConfiguration>.SaveToFile(configurationToExport, selectedFilePath, exceptionOnExists: true);
            }
            catch (Exception e)
            {
                string message = "Unable to export field configuration to " + selectedFilePath + ".";
                string title = "Error in Field Platform.";
                commonDialogService.ShowErrorDialog(owner, title, message, MessageBoxImage.Exclamation, "");
                logger.Log(string.Format("{0} {1}", message, e), Category.Exception);
                return false;
            }

            logger.Log("Successfully exported field control configuration " + configurationToExport.Name + " to " + selectedFilePath, Category.Info, Priority.None);
            return true;
        }


        /// <summary>
        /// Raises the property change from the worker thread; WPF bindings to a scalar property
        /// accept that, which keeps the rescan off the GUI thread.
        /// </summary>
        private void RefreshFilteredCollection()
        {
            // We run this as a task so that the collections are refreshed on a different (non GUI) thread.
            Task.Run(async () =>
            {
                await ConfigurationManager.RescanConfigurations();
                FilteredCollection = ConfigurationManager.FilterFieldControlConfigurations(FieldMode.ClosedLoop, TeslameterName);
                RaisePropertyChanged(nameof(FilteredCollection));
            });
        }
    }
}
