using System.Windows.Controls;
using PrisaDex.Utilities.ViewModels;

namespace PrisaDex.Utilities.Views
{
    /// <summary>
    /// Interaction logic for OpenLoopFieldConfigurationEditorDialogView.xaml
    /// </summary>
    public partial class OpenLoopFieldConfigurationEditorDialogView : UserControl
    {
        /// <summary>
        /// The editor view model comes from the container and becomes this dialog's data context.
        /// </summary>
        public OpenLoopFieldConfigurationEditorDialogView(OpenLoopFieldConfigurationEditorDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
