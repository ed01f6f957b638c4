// Placeholder for the WPF view PrisaDex.Ls737DriverMonitor in the net10.0 build (WPF does not run here): it
// keeps the view model it is given as its DataContext.
using System.Windows.Controls;

namespace PrisaDex
{
    public partial class Ls737DriverMonitor : UserControl
    {
        public Ls737DriverMonitor(Ls737DriverMonitorViewModel viewModel) => DataContext = viewModel;
    }
}
