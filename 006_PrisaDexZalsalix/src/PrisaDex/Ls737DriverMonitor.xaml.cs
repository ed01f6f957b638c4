/*
 * Builds the XAML content first, then makes the constructor's monitor view model the DataContext
 * for its bindings.
 */
namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for Ls737DriverMonitor.xaml
    /// </summary>
    public partial class Ls737DriverMonitor
    {
        public Ls737DriverMonitor(Ls737DriverMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
