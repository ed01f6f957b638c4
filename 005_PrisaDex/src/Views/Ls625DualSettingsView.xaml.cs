using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views;

/// <summary>
///     Interaction logic for Ls625DualSettingsView.xaml.
/// </summary>
public partial class Ls625DualSettingsView : UserControl
{
    /// <summary>
    ///     Initializes a new instance of the <see cref="Ls625DualSettingsView" /> class.
    /// </summary>
    /// <param name="viewModel">The <see cref="Ls625SettingsViewModel" />.</param>
    public Ls625DualSettingsView(Ls625SettingsViewModel viewModel)
    {
        InitializeComponent();
        // The view model is assigned after InitializeComponent so XAML bindings resolve against
        // it.
        DataContext = viewModel;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="Ls625DualSettingsView" /> class.
    /// </summary>
    public Ls625DualSettingsView()
    {
        InitializeComponent();
    }
}
