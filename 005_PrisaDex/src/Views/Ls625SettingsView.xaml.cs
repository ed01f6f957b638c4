using PrisaDex.ViewModels;

namespace PrisaDex.Views
{
    public partial class Ls625SettingsView
    {
        public Ls625SettingsView(Ls625SettingsViewModel viewModel)
        {
            this.InitializeComponent();
            // The view model is injected by the container, and navigation then fills in its
            // settings.
            this.DataContext = viewModel;
        }

        // Used by designer on build
        // ReSharper disable once UnusedMember.Global
        public Ls625SettingsView()
        {
            this.InitializeComponent();
        }
    }
}
