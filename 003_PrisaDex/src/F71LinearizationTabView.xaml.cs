using System.Windows.Controls;

namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for F71LinearizationTabView.xaml
    /// </summary>
    public partial class F71LinearizationTabView : UserControl
    {
        public F71LinearizationTabView(F71FieldLinearizationExtensionViewModel extensionViewModel)
        {
            // InitializeComponent runs first so the XAML bindings exist before DataContext is set
            // and resolve against this view model.
            InitializeComponent();
            DataContext = extensionViewModel;
        }
    }
}
