using PrisaDex.Utilities.ViewModels;
using Telerik.Windows.Controls;

namespace PrisaDex.Utilities.Views
{
    /// <summary>
    /// Interaction logic for OpenLoopFieldCalibrationUtilityRibbonTabView.xaml
    /// </summary>
    public partial class OpenLoopFieldCalibrationUtilityRibbonTabView : RadRibbonTab
    {
        /// <summary>
        /// Ribbon tab view whose view model is supplied by the container and set as the binding
        /// source.
        /// </summary>
        public OpenLoopFieldCalibrationUtilityRibbonTabView(OpenLoopFieldCalibrationUtilityViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
