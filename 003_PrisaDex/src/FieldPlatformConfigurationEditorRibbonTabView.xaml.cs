using System.Windows;

namespace PrisaDex
{
	/// <summary>
	/// Interaction logic for FieldPlatformConfigurationEditorRibbonTabView.xaml
	/// </summary>
	public partial class FieldPlatformConfigurationEditorRibbonTabView
    {
        /// <summary>
        /// Shares the editor's view model so ribbon commands act on the same state.
        /// </summary>
        public FieldPlatformConfigurationEditorRibbonTabView(F71FieldPlatformConfigurationEditorViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
