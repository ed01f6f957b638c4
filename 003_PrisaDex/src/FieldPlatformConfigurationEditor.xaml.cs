using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MCSPlatformCommon.Drivers;
using Path = System.IO.Path;

namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for FieldPlatformConfigurationEditor.xaml
    /// </summary>
    public partial class FieldPlatformConfigurationEditor : UserControl, IUtilityViewWithInitialization
    {
        private readonly F71FieldPlatformConfigurationEditorViewModel viewModel;

        private readonly Regex invalidFilenameRegex;

        public FieldPlatformConfigurationEditor(F71FieldPlatformConfigurationEditorViewModel viewModel)
        {
            InitializeComponent();

            this.DataContext = viewModel;
            this.viewModel = viewModel;
            this.viewModel.Owner = Application.Current.MainWindow;
            // Matches any run of characters that are not allowed in file names, so typed text
            // containing one can be rejected.
            char[] invalid = Path.GetInvalidFileNameChars();
            this.invalidFilenameRegex = new Regex($"[{Regex.Escape(new string(invalid))}]+");
            this.Loaded += this.SetupCorrectGridSplitterLocation_OnLoaded;
        }

        /// <summary>
        /// Selects a configuration by name, preferring a pre-installed one, then a shared one, then
        /// the user's own. Null or non-string arguments, and names with no match, leave the
        /// selection as it is.
        /// </summary>
        public void Initialize(object argument = null)
        {
            if ( argument == null )
            {
                return;
            }

            string argumentAsString = argument as string;

            if ( argumentAsString == null )
            {
                return;
            }

            FieldControlConfiguration configToSelect =
                this.viewModel.FilteredCollection.FirstOrDefault(
                    c => c.Name == argumentAsString
                         && c.RegistrationType == MCSPlatform.Models.RegistrationTypes.SystemRegistration);

            if ( configToSelect == null )
            {
                configToSelect =
                    this.viewModel.FilteredCollection.FirstOrDefault(
                        c => c.Name == argumentAsString
                             && c.RegistrationType == MCSPlatform.Models.RegistrationTypes.SharedRegistration);
            }

            if ( configToSelect == null )
            {
                configToSelect =
                    this.viewModel.FilteredCollection.FirstOrDefault(
                        c => c.Name == argumentAsString
                             && c.RegistrationType == MCSPlatform.Models.RegistrationTypes.UserRegistration);
            }

            if ( configToSelect != null )
            {
                this.viewModel.SelectedConfiguration = configToSelect;
            }
        }

        /// <summary>
        /// Marking the input handled blocks characters that are invalid in file names before they
        /// reach the text box.
        /// </summary>
        private void TextBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if ( this.invalidFilenameRegex.IsMatch(e.Text) )
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handled in the preview phase so a row change can be cancelled before the grid applies
        /// it.
        /// </summary>
        private void UIElement_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            FieldControlConfiguration item = null;

            if ( e.OriginalSource is FrameworkElement element )
            {
                item = element.DataContext as FieldControlConfiguration;
            }

            if ( item == null || item == this.ConfigurationsGrid.SelectedItem )
            {
                return;
            }

            this.StopChangingSelectedConfigurationIfDirtyOrInvalid(e, item);
        }

        /// <summary>
        /// Keyboard navigation to another row goes through the same guard as clicks.
        /// </summary>
        private void UIElement_OnPreviewKeyboardFocusLost(object sender, KeyboardFocusChangedEventArgs e)
        {
            FieldControlConfiguration item = null;
            if ( e.NewFocus is FrameworkElement element )
            {
                item = element.DataContext as FieldControlConfiguration;
            }

            if ( item == null || item == this.ConfigurationsGrid.SelectedItem )
            {
                return;
            }

            this.StopChangingSelectedConfigurationIfDirtyOrInvalid(e, item);
        }

        /// <summary>
        /// The order is running, then validation errors, then unsaved changes; the first one that
        /// applies cancels the event. Only when all pass is the selection changed here by hand.
        /// </summary>
        private void StopChangingSelectedConfigurationIfDirtyOrInvalid(RoutedEventArgs e,
                                                                       FieldControlConfiguration newItem)
        {
            if ( this.viewModel.HandleIsRunningAsNecessary() )
            {
                e.Handled = true;
                return;
            }

            if ( this.viewModel.HasErrors )
            {
                e.Handled = true;
                return;
            }

            if ( this.viewModel.HandleIsDirtyAsNecessary() )
            {
                e.Handled = true;
                return;
            }

            this.ConfigurationsGrid.SelectedItem = newItem;
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from inner selectors such as the DataGrid, so only
            // tab changes are acted on.
            if ( e.AddedItems.Count == 0 || !( e.AddedItems[0] is TabItem changed ) )
            {
                return;
            }

            this.viewModel.LinearizationSelected = changed.Header.ToString() == "Linearization";
        }

        private void SetupCorrectGridSplitterLocation_OnLoaded(object sender, RoutedEventArgs e)
        {
            // With the 5-pixel splitter this is 2 * 5 + 24 = 34 pixels.
            double metadataAreaRequiredHeight = ( 2 * this.GridSplitter.ActualHeight ) + 24; // 2 * splitter height + padding
            this.SelectRow.MinHeight = metadataAreaRequiredHeight;
            this.SetProportionalSplitterHeightBasedOffSelectionRowContents();
        }

        /// <summary>
        /// Caps the selection row at a third of the grid. Star units keep the split proportional on
        /// resize; for example, a total of 900 gives 297 to 603 at most.
        /// </summary>
        private void SetProportionalSplitterHeightBasedOffSelectionRowContents()
        {
            double totalHeight = this.MainGrid.ActualHeight;
            double selectRowAllowableHeight = this.ConfigurationsGrid.ActualHeight + this.GridSplitter.ActualHeight;

            // If the required height is less than one third of the screen then let it be as small as required
            // but if it's larger than one third of the screen then set it to one third of the screen.
            if ( selectRowAllowableHeight >= ( totalHeight * 0.33 ) )
            {
                selectRowAllowableHeight = totalHeight * 0.33;
            }

            this.SelectRow.Height = new GridLength(selectRowAllowableHeight, GridUnitType.Star);
            this.EditRow.Height = new GridLength(totalHeight - selectRowAllowableHeight, GridUnitType.Star);
        }
    }
}
