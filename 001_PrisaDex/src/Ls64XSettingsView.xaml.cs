using System.Windows.Controls; 

namespace PrisaDex 
{ 
    /// <summary> 
    /// Interaction logic for Ls64XSettingsView.xaml 
    /// </summary> 
    public partial class Ls64XSettingsView : UserControl 
    { 
        /// <summary> 
        /// Initializes a new instance of the <see cref="Ls64XSettingsView" /> class. 
        /// </summary> 
        /// <param name="viewModel">The view model.</param> 
        public Ls64XSettingsView(Ls64XSettingsViewModel viewModel) 
        { 
            InitializeComponent(); 
            // The view model is injected and used as the binding source.
            DataContext = viewModel; 
        } 
    } 
} 
