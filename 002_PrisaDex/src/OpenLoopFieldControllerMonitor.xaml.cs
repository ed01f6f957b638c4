using System.Windows;
using System.Windows.Controls;

namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for OpenLoopFieldControllerMonitor.xaml
    /// </summary>
    public partial class OpenLoopFieldControllerMonitor : UserControl
    {
        /// <summary>
        /// The view model is passed in and set as DataContext; the XAML defines no content of its
        /// own.
        /// </summary>
        public OpenLoopFieldControllerMonitor(OpenLoopFieldControllerMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
