using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrisaDex.MLInfrastructure;
using PrisaDex.Utilities.ViewModels;

namespace PrisaDex.Utilities.Views
{
    /// <summary>
    /// Interaction logic for OpenLoopFieldCalibrationUtilityView.xaml
    /// </summary>
    public partial class OpenLoopFieldCalibrationUtilityView : UserControl
    {
        /// <summary>
        /// The view model is handed in by the container, and the view becomes its data context.
        /// </summary>
        public OpenLoopFieldCalibrationUtilityView(OpenLoopFieldCalibrationUtilityViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            Loaded += OpenLoopFieldCalibrationUtilityView_Loaded;
            // A weak handler keeps the view model's event from holding this view alive after it is
            // unloaded.
            MLInfrastructure.Utilities.AddWeakPropertyChangedHandler(viewModel, ViewModel_PropertyChanged);

            // Message boxes raised by the view model are parented to the main window through
            // Owner.
            viewModel.Owner = Application.Current.MainWindow;
        }

        private void OpenLoopFieldCalibrationUtilityView_Loaded(object sender, RoutedEventArgs e)
        {
            ConfigurationsTable.Focus();
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each list refresh resets the filter combo boxes so their choices match the current
            // list.
            if (e.PropertyName == nameof(OpenLoopFieldCalibrationUtilityViewModel.FilteredConfigurations))
            {
                //Reset the filter combo boxes
                ConfigurationSelectorUserControl.RefreshFilteredComboBoxes();
            }
        }

        private void ConfigurationItem_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as OpenLoopFieldCalibrationUtilityViewModel)?.EditCommand.Execute(null);
        }

        /// <summary>
        /// Delete asks to remove the selected configuration and Return opens it for editing, the
        /// same as a double-click.
        /// </summary>
        private void UIElement_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
                (DataContext as OpenLoopFieldCalibrationUtilityViewModel)?.DeleteConfigurationCommand.Execute(null);

            else if (e.Key == Key.Return)
                (DataContext as OpenLoopFieldCalibrationUtilityViewModel)?.EditCommand.Execute(null);
        }
    }
}
