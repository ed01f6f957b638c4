// Placeholder for the WPF view PrisaDex.Ls64XDriverMonitor in the net10.0 build (WPF does not run here): it
// keeps the view model it is given as its DataContext.
using System.Windows.Controls;

namespace PrisaDex
{
    public partial class Ls64XDriverMonitor : UserControl
    {
        public Ls64XDriverMonitor(Ls64XDriverMonitorViewModel viewModel) => DataContext = viewModel;
    }
}
