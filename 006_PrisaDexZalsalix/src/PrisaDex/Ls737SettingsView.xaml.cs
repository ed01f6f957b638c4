namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for Ls737SettingsView.xaml
    /// </summary>
    public partial class Ls737SettingsView
    {
        public Ls737SettingsView(Ls737SettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
