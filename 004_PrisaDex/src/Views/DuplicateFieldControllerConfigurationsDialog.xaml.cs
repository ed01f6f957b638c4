using System.Collections.Generic;
using System.Windows.Controls;
using PrisaDex.Services;
using Telerik.Windows.Controls;
using RadioButton = System.Windows.Controls.RadioButton;

namespace PrisaDex.Views
{
    public partial class DuplicateFieldControllerConfigurationsDialog
    {
        /// <summary>
        /// These lists are created once per window, so calling ProcessDuplicateSelections a second
        /// time on the same window appends every choice again.
        /// </summary>
        private readonly ICollection<FieldControlConfiguration> configsToKeep;
        private readonly ICollection<FieldControlConfiguration> configsToBackup;
        /// <summary>
        /// Tells a close started by the Save or Cancel button apart from one started by the title
        /// bar, so selections are only processed once.
        /// </summary>
        private bool nonCloseButtonClicked;

        public DuplicateFieldControllerConfigurationsDialog()
        {
            configsToKeep = new List<FieldControlConfiguration>();
            configsToBackup = new List<FieldControlConfiguration>();
            nonCloseButtonClicked = false;
            InitializeComponent();
        }

        private void Window_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Finds only radio buttons whose containers have been generated; with list
            // virtualisation, off-screen pairs are not found.
            var radioButtons = DuplicatesListView.ChildrenOfType<RadioButton>();
            foreach (var radioButton in radioButtons)
            {
                var duplicate = (KeyValuePair<FieldControlConfiguration, FieldControlConfiguration>)radioButton.DataContext;
                // True when the Value copy was created before the Key copy, i.e. Value is the
                // older one.
                bool isNewer = System.DateTime.Compare(duplicate.Value.CreationDate, duplicate.Key.CreationDate) < 0;
                // Both buttons in a row share no group name, yet each row's template instance puts
                // them in one parent panel, so checking one unchecks the other; Key is checked by
                // default and Value wins only when isNewer holds.
                if (radioButton.Name.Equals("ValueRadioButton") && isNewer)
                {
                    radioButton.IsChecked = true;
                }
                else if (radioButton.Name.Equals("KeyRadioButton"))
                {
                    radioButton.IsChecked = true;
                }
            }
        }

        private void SaveButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            nonCloseButtonClicked = true;
            ProcessDuplicateSelections();
            DialogResult = true;
            Close();
        }

        private void CancelButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            nonCloseButtonClicked = true;
            ProcessDuplicateSelections();
            DialogResult = false;
            Close();
        }

        private void ProcessDuplicateSelections()
        {
            FieldControllerConfigurationDialogService viewModel = (FieldControllerConfigurationDialogService)DataContext;
            var radioButtons = DuplicatesListView.ChildrenOfType<RadioButton>();
            foreach (var radioButton in radioButtons)
            {
                var duplicatePair = (KeyValuePair<FieldControlConfiguration, FieldControlConfiguration>)radioButton.DataContext;
                // The button name, not its position, decides which copy of the pair this button
                // stands for.
                var config = radioButton.Name.Equals("KeyRadioButton") ? duplicatePair.Key : duplicatePair.Value;

                if (radioButton.IsChecked == true)
                {
                    configsToKeep.Add(config);
                }
                else
                {
                    configsToBackup.Add(config);
                }
            }

            viewModel.DuplicatesToKeep = configsToKeep;
            viewModel.DuplicatesToRemove = configsToBackup;
        }

        private void Window_OnClosed(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A title-bar close still hands the selections to the view model, so the caller's
            // AddConfigurations gets a non-null list.
            if (nonCloseButtonClicked == false)
            {
                ProcessDuplicateSelections();
                DialogResult = false;
            }
        }
    }
}
