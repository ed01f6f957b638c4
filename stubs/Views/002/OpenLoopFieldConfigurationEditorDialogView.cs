// Placeholder for the WPF view PrisaDex.Utilities.Views.OpenLoopFieldConfigurationEditorDialogView in the net10.0 build (WPF does not run
// here): it keeps the view model it is given as its DataContext.
using System.Windows.Controls;
using PrisaDex.Utilities.ViewModels;

namespace PrisaDex.Utilities.Views
{
    public partial class OpenLoopFieldConfigurationEditorDialogView : UserControl
    {
        public OpenLoopFieldConfigurationEditorDialogView(OpenLoopFieldConfigurationEditorDialogViewModel viewModel) => DataContext = viewModel;
    }
}
