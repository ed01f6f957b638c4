// Placeholder for the WPF view PrisaDex.FieldPlatformConfigurationEditorRibbonTabView in the net10.0 build (WPF does not run here): it
// keeps the view model it is given as its DataContext.
using System.Windows.Controls;

namespace PrisaDex
{
    public partial class FieldPlatformConfigurationEditorRibbonTabView : UserControl
    {
        public FieldPlatformConfigurationEditorRibbonTabView(F71FieldPlatformConfigurationEditorViewModel viewModel) => DataContext = viewModel;
    }
}
