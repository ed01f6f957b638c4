// Placeholder for the WPF view PrisaDex.OpenLoopFieldControllerMonitor in the net10.0 build (WPF does not run
// here): it keeps the view model it is given as its DataContext.
using System.Windows.Controls;

namespace PrisaDex
{
    public partial class OpenLoopFieldControllerMonitor : UserControl
    {
        public OpenLoopFieldControllerMonitor(OpenLoopFieldControllerMonitorViewModel viewModel) => DataContext = viewModel;
    }
}
