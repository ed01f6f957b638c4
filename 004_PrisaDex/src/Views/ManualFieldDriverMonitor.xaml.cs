/*
 * A WPF user control that builds its XAML-defined content, then shows the monitor view model it is
 * constructed with.
 */
using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views
{
    public partial class ManualFieldDriverMonitor : UserControl
    {
        public ManualFieldDriverMonitor(ManualFieldDriverMonitorViewModel viewModel)
        {
            InitializeComponent();
            // The view model is the binding source.
            DataContext = viewModel;
        }
    }
}
