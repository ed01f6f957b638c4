using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views
{
    public partial class PermanentMagnetSettingsView : UserControl
    {
        /// <summary>
        /// The caller supplies the view model; a null one leaves the bindings without a source.
        /// </summary>
        public PermanentMagnetSettingsView(PermanentMagnetSettingsViewModel viewModel)
        {
            InitializeComponent();
            // The view model is the binding source.
            DataContext = viewModel;
        }
    }
}
