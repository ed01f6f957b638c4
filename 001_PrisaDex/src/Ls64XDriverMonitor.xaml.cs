using System.Windows.Controls;

namespace PrisaDex
{
    public partial class Ls64XDriverMonitor : UserControl
    {
        public Ls64XDriverMonitor(Ls64XDriverMonitorViewModel viewModel)
        {
            InitializeComponent();
            // The view model becomes the binding source for the monitor pane's XAML.
            DataContext = viewModel;
        }
    }
}
