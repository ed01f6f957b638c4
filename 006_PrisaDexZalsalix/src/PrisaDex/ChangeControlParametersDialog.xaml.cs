namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for ChangeControlParametersDialog.xaml
    /// </summary>
    public partial class ChangeControlParametersDialog
    {
        public ChangeControlParametersDialog(ChangeControlParametersDialogViewModel viewModel)
        {
            InitializeComponent();

            // The view binds to this view model. Assigning it after InitializeComponent means the
            // bindings resolve against it once the named controls exist.
            DataContext = viewModel;
        }

        private void RampRate_OnGotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Selecting all text on focus lets typing replace the ramp rate instead of adding to
            // it.
            RampRate.TextBox.SelectAll();
        }

        private void SetPointField_OnGotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            SetPointField.FieldTextBox.SelectAll();
        }

        private void Window_Activated(object sender, System.EventArgs e)
        {
            // Activated is raised every time the window is activated, not only the first time, so
            // focus returns to the setpoint each time.
            SetPointField.FieldTextBox.Focus();
        }
    }
}
