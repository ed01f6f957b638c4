// Placeholder for the WPF dialog PrisaDex.Views.DuplicateFieldControllerConfigurationsDialog in
// the net10.0 build (WPF does not run here). It keeps its data context and, when shown, does what
// the dialog does with the choices it proposes: of each pair the first-scanned copy is kept, or
// the later one when it was created earlier, and the choices go to the service whether the
// person saves (DialogResult true) or cancels.
using System;
using System.Collections.Generic;
using System.Windows;
using PrisaDex.Services;

namespace PrisaDex.Views
{
    public partial class DuplicateFieldControllerConfigurationsDialog : Window
    {
        public DuplicateFieldControllerConfigurationsDialog() => Title = "Duplicate Field Configurations";

        public override bool? ShowDialog()
        {
            var viewModel = (FieldControllerConfigurationDialogService)DataContext;
            var configsToKeep = new List<FieldControlConfiguration>();
            var configsToBackup = new List<FieldControlConfiguration>();
            foreach (var duplicate in viewModel.DuplicatesCollection)
            {
                var valueIsOlder = DateTime.Compare(duplicate.Value.CreationDate, duplicate.Key.CreationDate) < 0;
                configsToKeep.Add(valueIsOlder ? duplicate.Value : duplicate.Key);
                configsToBackup.Add(valueIsOlder ? duplicate.Key : duplicate.Value);
            }

            viewModel.DuplicatesToKeep = configsToKeep;
            viewModel.DuplicatesToRemove = configsToBackup;
            return DialogResult;
        }
    }
}
