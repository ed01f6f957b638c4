// Placeholder for the WPF view PrisaDex.Ls64XSettingsView in the net10.0 build (WPF does not run here): it
// keeps the view model it is given as its DataContext.
using System.Windows.Controls;

namespace PrisaDex
{
    public partial class Ls64XSettingsView : UserControl
    {
        public Ls64XSettingsView(Ls64XSettingsViewModel viewModel) => DataContext = viewModel;
    }
}
