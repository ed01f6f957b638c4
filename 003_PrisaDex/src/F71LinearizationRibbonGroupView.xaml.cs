using System.Windows.Controls;

namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for F71LinearizationRibbonGroupView.xaml
    /// </summary>
    public partial class F71LinearizationRibbonGroupView : UserControl
    {
        /// <summary>
        /// The view model is passed in rather than created here, so this group and the tab view can
        /// share one instance and stay in step.
        /// </summary>
        public F71LinearizationRibbonGroupView(F71FieldLinearizationExtensionViewModel extensionViewModel)
        {
            InitializeComponent();
            DataContext = extensionViewModel;
        }
    }
}
