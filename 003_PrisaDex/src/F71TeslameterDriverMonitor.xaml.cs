namespace PrisaDex
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for F71TeslameterDriverMonitor.xaml
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Copied from code project generated code")]
    public partial class F71TeslameterDriverMonitor : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="F71TeslameterDriverMonitor"/> class.
        /// </summary>
        /// <param name="viewModel">The viewmodel.</param>
        public F71TeslameterDriverMonitor(F71TeslameterDriverMonitorViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
