// Placeholder for the WPF view PrisaDex.Ls737SettingsView in the net10.0 build (WPF does not run here): it
// keeps the view model it is given as its DataContext.
using System.Windows.Controls;

namespace PrisaDex
{
    public partial class Ls737SettingsView : UserControl
    {
        public Ls737SettingsView(Ls737SettingsViewModel viewModel) => DataContext = viewModel;
    }
}
