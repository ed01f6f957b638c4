// Placeholder for the WPF view PrisaDex.Views.PermanentMagnetSettingsView in the net10.0 build (WPF does not run
// here): it keeps the view model it is given as its DataContext.
using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views
{
    public partial class PermanentMagnetSettingsView : UserControl
    {
        public PermanentMagnetSettingsView(PermanentMagnetSettingsViewModel viewModel) => DataContext = viewModel;
    }
}
