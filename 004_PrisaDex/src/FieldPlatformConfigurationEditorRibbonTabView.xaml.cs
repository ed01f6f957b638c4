using System.Windows.Markup;
using Telerik.Windows.Controls;

namespace PrisaDex
{

    public partial class FieldPlatformConfigurationEditorRibbonTabView : RadRibbonTab, IComponentConnector
    {

        public FieldPlatformConfigurationEditorRibbonTabView(FieldPlatformConfigurationEditorViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
            // Self-assignment still invokes the property setter, which may run side effects for
            // the ribbon content.
            viewModel.LinearizationRibbonContent = viewModel.LinearizationRibbonContent;
        }
    }
}
