using System;
using System.IO;
using System.Windows;
using PrisaDex.Interfaces;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Services;

namespace PrisaDex.Views
{
    public partial class FieldControllerConfigurationFileSaveAsDialog
    {
        private readonly ICommonDialogService commonDialogService;

        public FieldControllerConfigurationFileSaveAsDialog(ICommonDialogService commonDialogService)
        {
            this.commonDialogService = commonDialogService;
            InitializeComponent();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (FieldControllerConfigurationDialogService)DataContext;
            var configuration = viewModel.SelectedConfiguration;
            var oldFilePath = configuration.SourceFilePath;
            var targetRegistrationType = viewModel.IsShared ? PrisaDex.MCSPlatform.Models.RegistrationTypes.SharedRegistration : PrisaDex.MCSPlatform.Models.RegistrationTypes.UserRegistration;
            // The path is set on the shared configuration before the overwrite check, and must be
            // put back if the user declines.
            configuration.SourceFilePath = viewModel.ConfigurationManager.CreateFilePath(viewModel.SelectedFileName, targetRegistrationType);

            if (File.Exists(configuration.SourceFilePath))
            {
                // The date shown is the current time, not the existing file's date.
                var message = "The file " + configuration.SourceFilePath + " already exists.  Would you like to overwrite it?\n\n" +
                              "Date: " + DateTime.Now.ToString() + "\n" +
                              "Comments: " + viewModel.SelectedConfiguration.Comment;

                // Only an explicit Yes overwrites; No, Cancel or closing the box restores the old
                // path and leaves the dialog open.
                if (commonDialogService.ShowMessageBox(this, message, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    configuration.SourceFilePath = oldFilePath;
                    return;
                }
            }

            DialogResult = true;
            Close();
        }
    }
}
