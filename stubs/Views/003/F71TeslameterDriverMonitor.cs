// Placeholder for the WPF view PrisaDex.F71TeslameterDriverMonitor in the net10.0 build (WPF does not run here): it
// keeps the view model it is given as its DataContext.
using System.Windows.Controls;

namespace PrisaDex
{
    public partial class F71TeslameterDriverMonitor : UserControl
    {
        public F71TeslameterDriverMonitor(F71TeslameterDriverMonitorViewModel viewModel) => DataContext = viewModel;
    }
}
