using PrisaDex.MLInfrastructure;
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex
{
    public partial class F71TeslameterSettingsView : UserControl
    {
        public F71TeslameterSettingsView(F71TeslameterSettingsViewModel viewModel)
        {
            // The XAML has to be loaded before DataContext is set, so that the bindings declared
            // in it resolve against the view model.
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
