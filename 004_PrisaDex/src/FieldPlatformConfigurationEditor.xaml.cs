using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.IO;
using PrisaDex.MCSPlatform.Models;
using MCSPlatformCommon.Drivers;

namespace PrisaDex
{
	public partial class FieldPlatformConfigurationEditor : UserControl, IUtilityViewWithInitialization
	{
		private readonly FieldPlatformConfigurationEditorViewModel viewModel;
		private readonly Regex invalidFilenameRegex;

		public FieldPlatformConfigurationEditor(FieldPlatformConfigurationEditorViewModel viewModel)
		{
			InitializeComponent();
			DataContext = viewModel;
			
			this.viewModel = viewModel;
			this.viewModel.LinearizationTabContent = this.viewModel.LinearizationTabContent;
			viewModel.Owner = Application.Current.MainWindow;

			var invalidFilenameCharacters = Path.GetInvalidFileNameChars();
			// The set of invalid characters is escaped so none act as regex syntax; any run of
			// them matches.
			this.invalidFilenameRegex = new Regex("[" + Regex.Escape(new string(invalidFilenameCharacters)) + "]+");

			Loaded += SetupCorrectGridSplitterLocation_OnLoaded;
		}

		public void Initialize(object argument = null)
		{
			if (argument == null)
			{
				return;
			}

			var configurationName = argument as string;

			if (configurationName == null)
			{
				return;
			}

			// Lookup prefers a pre-installed configuration, then a shared one, then the user's own,
			// when names repeat.
			var field = viewModel.FilteredCollection.FirstOrDefault(c => c.Name == configurationName && c.RegistrationType == RegistrationTypes.SystemRegistration);

			if (field == null)
			{
				field = viewModel.FilteredCollection.FirstOrDefault(c => c.Name == configurationName && c.RegistrationType == RegistrationTypes.SharedRegistration);
			}

			if (field == null)
			{
				field = viewModel.FilteredCollection.FirstOrDefault(c => c.Name == configurationName && c.RegistrationType == RegistrationTypes.UserRegistration);
			}

			// An unknown or non-string argument leaves the current selection unchanged.
			if (field != null)
			{
				viewModel.SelectedConfiguration = field;
			}
		}

		private void TextBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Typed text containing any character not allowed in a file name is swallowed, so
			// names stay usable as file names.
			if (invalidFilenameRegex.IsMatch(e.Text))
			{
				e.Handled = true;
			}
		}

		private void UIElement_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			FieldControlConfiguration newItem = null;

			// See if clicked cell is associated to a FieldControlConfiguration
			var fe = e.OriginalSource as FrameworkElement;
			if (fe != null)
			{
				newItem = fe.DataContext as FieldControlConfiguration;
			}

			// The clicked cell is not part of FieldControlConfiguration or it's the one that is already selected
			if (newItem == null || newItem == ConfigurationsGrid.SelectedItem) return;

			// Changing selection only happens when selected row is not dirty, or the row being selected is the one that is dirty
			StopChangingSelectedConfigurationIfDirtyOrInvalid(e, newItem);
		}

		private void UIElement_OnPreviewKeyboardFocusLost(object sender, KeyboardFocusChangedEventArgs e)
		{
			FieldControlConfiguration newItem = null;

			// Keyboard moves into another configuration row must pass the same checks as mouse
			// clicks.
			var fe = e.NewFocus as FrameworkElement;
			if (fe != null)
			{
				newItem = fe.DataContext as FieldControlConfiguration;
			}

			// The selected cell is not part of FieldControlConfiguration or it's the one that is already selected
			if (newItem == null || newItem == ConfigurationsGrid.SelectedItem) return;

			// Changing selection only happens when selected row is not dirty, or the row being selected is the one that is dirty
			StopChangingSelectedConfigurationIfDirtyOrInvalid(e, newItem);
		}

		private void StopChangingSelectedConfigurationIfDirtyOrInvalid(RoutedEventArgs e, FieldControlConfiguration newItem)
		{
			// Selection is frozen while a linearization runs; marking the event handled stops the
			// grid acting on it.
			if (viewModel.IsRunningLinearization())
			{
				e.Handled = true;
				return;
			}

			// A true result means the user cancelled, so the pending selection change is blocked.
			if (viewModel.HandleIsDirtyAsNecessary())
			{
				// The configuration was dirty and user decided to cancel loading another configuration
				e.Handled = true;
				return;
			}

			ConfigurationsGrid.SelectedItem = newItem;
		}

		private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A deselection bubbled up from an inner selector carries no added item.
			var tabItem = e.AddedItems.Count > 0 ? e.AddedItems[0] as TabItem : null;

			if (tabItem == null)
			{
				return;
			}

			// The header text must stay exactly "Linearization" for this flag to be set.
			viewModel.LinearizationSelected = tabItem.Header.ToString() == "Linearization";
		}

		private void SetupCorrectGridSplitterLocation_OnLoaded(object sender, RoutedEventArgs e)
		{
			// Keeps the selection row at least two splitter heights plus 24 units tall.
			double minHeight = 2 * GridSplitter.ActualHeight + 24;
			SelectRow.MinHeight = minHeight;

			SetProportionalSplitterHeightBasedOffSelectionRowContents();
		}

		private void SetProportionalSplitterHeightBasedOffSelectionRowContents()
		{
			double mainGridHeight = MainGrid.ActualHeight;

			double targetHeight = ConfigurationsGrid.ActualHeight + GridSplitter.ActualHeight;

			// The selection row is capped at a third of the grid, e.g. 300 high gives at most 99.
			if (targetHeight >= mainGridHeight * .33)
			{
				targetHeight = mainGridHeight * .33;
			}

			// Star sizing with the two heights summing to the grid height keeps the split
			// proportional on resize.
			this.SelectRow.Height = new GridLength(targetHeight, GridUnitType.Star);
			this.EditRow.Height = new GridLength(mainGridHeight - targetHeight, GridUnitType.Star);
		}
	}
}
