using System.Windows.Controls;

namespace PrisaDex
{
    public partial class OpenLoopFieldControllerSettingsView : UserControl
    {
        /// <summary>
        /// The view model arrives through the container and becomes the binding source.
        /// </summary>
        public OpenLoopFieldControllerSettingsView(OpenLoopFieldControllerSettingsViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
