// Placeholder for the WPF view PrisaDex.Views.ManualFieldDriverMonitor in the net10.0 build (WPF does not run
// here): it keeps the view model it is given as its DataContext.
using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views
{
    public partial class ManualFieldDriverMonitor : UserControl
    {
        public ManualFieldDriverMonitor(ManualFieldDriverMonitorViewModel viewModel) => DataContext = viewModel;
    }
}
