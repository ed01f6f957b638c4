using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for FieldControlConfigurationSelectorUserControl.xaml
    /// </summary>
    public partial class FieldControlConfigurationSelectorUserControl : UserControl
    {
        public static readonly DependencyProperty TeslameterProperty =
            DependencyProperty.Register("Teslameter",
                typeof(string),
                typeof(FieldControlConfigurationSelectorUserControl),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SelectedFieldModeProperty =
            DependencyProperty.Register("SelectedFieldMode",
                typeof(FieldMode),
                typeof(FieldControlConfigurationSelectorUserControl),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty AvailableFieldModesProperty =
            DependencyProperty.Register("AvailableFieldModes",
                typeof(List<KeyValuePair<string, Enum>>),
                typeof(FieldControlConfigurationSelectorUserControl),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SelectedPowerSupplyProperty =
            DependencyProperty.Register("SelectedPowerSupply",
                typeof(string),
                typeof(FieldControlConfigurationSelectorUserControl),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SelectedMagnetProperty =
            DependencyProperty.Register("SelectedMagnet",
                typeof(string),
                typeof(FieldControlConfigurationSelectorUserControl),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SelectedPoleCapProperty =
            DependencyProperty.Register("SelectedPoleCap",
                typeof(string),
                typeof(FieldControlConfigurationSelectorUserControl),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SelectedAirGapProperty =
            DependencyProperty.Register("SelectedAirGap",
                typeof(string),
                typeof(FieldControlConfigurationSelectorUserControl),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SelectedOptimizationProperty =
            DependencyProperty.Register("SelectedOptimization",
                typeof(string),
                typeof(FieldControlConfigurationSelectorUserControl),
                new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty AllowMultipleMatchesProperty =
            DependencyProperty.Register("AllowMultipleMatches",
                typeof(bool),
                typeof(FieldControlConfigurationSelectorUserControl),
                new FrameworkPropertyMetadata(null));

        private IFieldControlConfigurationManager manager;
        private IReadOnlyCollection<FieldControlConfiguration> allConfigurations = new List<FieldControlConfiguration>();
        private IReadOnlyCollection<FieldControlConfiguration> filteredConfigurations = new List<FieldControlConfiguration>();
        private bool ignoreSelectionChanged = false;

        public FieldControlConfigurationSelectorUserControl()
        {
            InitializeComponent();
        }

        public string Teslameter
        {
            get { return (string) GetValue(TeslameterProperty); }
            set { SetValue(TeslameterProperty, value); }
        }

        public List<KeyValuePair<string, Enum>> AvailableFieldModes
        {
            get { return (List<KeyValuePair<string, Enum>>) GetValue(AvailableFieldModesProperty); }
            set { SetValue(AvailableFieldModesProperty, value); }
        }

        public FieldMode SelectedFieldMode
        {
            get { return (FieldMode) GetValue(SelectedFieldModeProperty); }
            set { SetValue(SelectedFieldModeProperty, value); }
        }

        public string SelectedPowerSupply
        {
            get { return (string) GetValue(SelectedPowerSupplyProperty); }
            set { SetValue(SelectedPowerSupplyProperty, value); }
        }

        public string SelectedMagnet
        {
            get { return (string) GetValue(SelectedMagnetProperty); }
            set { SetValue(SelectedMagnetProperty, value); }
        }

        public string SelectedPoleCap
        {
            get { return (string) GetValue(SelectedPoleCapProperty); }
            set { SetValue(SelectedPoleCapProperty, value); }
        }

        public string SelectedAirGap
        {
            get { return (string) GetValue(SelectedAirGapProperty); }
            set { SetValue(SelectedAirGapProperty, value); }
        }

        public string SelectedOptimization
        {
            get { return (string) GetValue(SelectedOptimizationProperty); }
            set { SetValue(SelectedOptimizationProperty, value); }
        }

        public bool AllowMultipleMatches
        {
            get { return (bool) GetValue(AllowMultipleMatchesProperty); }
            set { SetValue(AllowMultipleMatchesProperty, value); }
        }

        public void RefreshFilteredComboBoxes()
        {
            FilterFieldControlConfigurations();
            RefreshAllComboBoxChoices();
        }

        private void InitializeComboBoxes()
        {
            // The flag stops the SelectionChanged handler from refiltering while ItemsSource and
            // SelectedIndex are being set here.
            ignoreSelectionChanged = true;

            // When no FieldModes are specified, use the default which is everything
            List<KeyValuePair<string, Enum>> fieldModeChoices = (AvailableFieldModes == null || AvailableFieldModes.Count == 1 
                ? EnumExtensions.ToList(typeof (FieldMode)) 
                : AvailableFieldModes).Where(fm => fm.Key != EnumExtensions.GetDescription(FieldMode.Disabled)).ToList();
            FieldModeComboBox.ItemsSource = fieldModeChoices;
            // With the Disabled entry removed, the last remaining entry becomes the initial mode.
            FieldModeComboBox.SelectedIndex = fieldModeChoices.Count - 1; // use last one

            // If there is only one field mode, hide this field
            if (fieldModeChoices.Count == 1)
            {
                FieldModeTextBlock.Visibility = Visibility.Collapsed;
                FieldModeComboBox.Visibility = Visibility.Collapsed;
            }

            ignoreSelectionChanged = false;
        }

        private void RefreshAllComboBoxChoices()
        {
            try
            {
                // Setting ItemsSource and SelectedIndex below raises SelectionChanged; without the
                // flag each box would refilter while the others were only half rebuilt. The
                // finally block clears the flag even if a refresh throws, so later user changes
                // are still handled.
                ignoreSelectionChanged = true;
                // Boxes are rebuilt in this order using the selections made so far. A box whose
                // value was reset to "<Not Selected>" widens the lists of the boxes rebuilt after
                // it, but not of those rebuilt before it.
                RefreshPowerSupplyComboBoxChoices();
                RefreshMagnetComboBoxChoices();
                RefreshPoleCapComboBoxChoices();
                RefreshAirGapComboBoxChoices();
                RefreshOptimizationComboBoxChoices();
            }
            finally
            {
                ignoreSelectionChanged = false;
            }
        }

        private void FilterFieldControlConfigurations()
        {
            // Before the manager is resolved on load, and always in the designer, no filtering
            // happens and both collections keep their previous contents.
            if (manager == null) return;

            // FieldMode.Disabled and all-null criteria ask the manager for every configuration;
            // all narrowing happens locally below, so this list stays the full set the choice
            // lists are built from.
            allConfigurations = manager.FilterFieldControlConfigurations(FieldMode.Disabled, null, null, null, null, null, null);
            filteredConfigurations = allConfigurations;

            // Need to filter out duplicates between pre-installed and shared
            FieldControlConfigurationSystemConfigurationFilter systemConfigurationFilter = new FieldControlConfigurationSystemConfigurationFilter();
            // Duplicates are removed only from the match set, not from allConfigurations, so a
            // value offered in a choice list may come from a copy that is not counted as a match.
            filteredConfigurations = systemConfigurationFilter.FilterOutDuplicatesBetweenPreInstalledSharedAndUser(filteredConfigurations);

            // apply combobox filters
            FieldMode fieldMode = GetFieldModeSelectedValue();
            string powerSupply = PowerSupplyComboBox.SelectedItem?.ToString();
            string magnet = MagnetComboBox.SelectedItem?.ToString();
            string poleCap = PoleCapComboBox.SelectedItem?.ToString();
            string airGap = AirGapComboBox.SelectedItem?.ToString();
            string optimization = OptimizationComboBox.SelectedItem?.ToString();
            
            // Configurations with errors never count as matches and never supply choices, so a
            // setup that only exists with errors cannot be reached from this panel.
            filteredConfigurations = filteredConfigurations.Where(cfg => !cfg.HasErrors)
                .Where(cfg => CheckFieldModeFilterValue(cfg, fieldMode) &&
                              CheckFilterValue(powerSupply, cfg.MagnetConfiguration.PowerSupply) &&
                              CheckFilterValue(magnet, cfg.MagnetConfiguration.Magnet) &&
                              CheckFilterValue(poleCap, cfg.MagnetConfiguration.PoleCap) &&
                              CheckFilterValue(airGap, cfg.MagnetConfiguration.AirGap) &&
                              CheckFilterValue(optimization, cfg.MagnetConfiguration.Optimization)).ToList();

            UpdateMatchCount();
        }

        private void UpdateMatchCount()
        {
            // Exactly one match shows the hyperlink instead of the count text. Zero or several
            // show "N matches", in red unless AllowMultipleMatches is set.
            int count = filteredConfigurations.Count;

            // when one choice, show stylish hyper-link go-to configuration
            if (count == 1)
            {
                MatchCountTextBlock.Visibility = Visibility.Hidden;
                MatchCountHyperlink.Visibility = Visibility.Visible;
            }
            else
            {
                MatchCountHyperlink.Visibility = Visibility.Hidden;
                MatchCountTextBlock.Foreground = AllowMultipleMatches ? Brushes.Black : Brushes.Red;
                MatchCountTextBlock.Visibility = Visibility.Visible;
                MatchCountTextBlock.Text = $"{count} matches";
            }
        }

        private void RefreshPowerSupplyComboBoxChoices()
        {
            object currentValue = PowerSupplyComboBox.SelectedItem;
            List<string> choices = GetPowerSupplyChoicesWithCurrentCriteria();
            // This entry sits at index 0 and CheckFilterValue treats it as matching anything, so
            // the fallback to index 0 below always means no filter.
            choices.Insert(0, "<Not Selected>");

            PowerSupplyComboBox.ItemsSource = choices;
            // The previous selection is kept when it is still among the new choices; otherwise the
            // box falls back to index 0, the "<Not Selected>" entry, which removes that criterion.
            PowerSupplyComboBox.SelectedIndex = currentValue != null 
                ? PowerSupplyComboBox.Items.Contains(currentValue) ? PowerSupplyComboBox.Items.IndexOf(currentValue) : 0
                : 0;
        }

        private void RefreshMagnetComboBoxChoices()
        {
            object currentValue = MagnetComboBox.SelectedItem;
            List<string> choices = GetMagnetChoicesWithCurrentCriteria();
            choices.Insert(0, "<Not Selected>");

            MagnetComboBox.ItemsSource = choices;
            MagnetComboBox.SelectedIndex = currentValue != null 
                ? MagnetComboBox.Items.Contains(currentValue) ? MagnetComboBox.Items.IndexOf(currentValue) : 0
                : 0;
        }

        private void RefreshPoleCapComboBoxChoices()
        {
            object currentValue = PoleCapComboBox.SelectedItem;
            List<string> choices = GetPoleCapChoicesWithCurrentCriteria();
            choices.Insert(0, "<Not Selected>");

            PoleCapComboBox.ItemsSource = choices;
            PoleCapComboBox.SelectedIndex = currentValue != null 
                ? PoleCapComboBox.Items.Contains(currentValue) ? PoleCapComboBox.Items.IndexOf(currentValue) : 0
                : 0;
        }

        private void RefreshAirGapComboBoxChoices()
        {
            object currentValue = AirGapComboBox.SelectedItem;
            List<string> choices = GetAirGapChoicesWithCurrentCriteria();
            choices.Insert(0, "<Not Selected>");

            AirGapComboBox.ItemsSource = choices;
            AirGapComboBox.SelectedIndex = currentValue != null 
                ? AirGapComboBox.Items.Contains(currentValue) ? AirGapComboBox.Items.IndexOf(currentValue) : 0
                : 0;
        }

        private void RefreshOptimizationComboBoxChoices()
        {
            object currentValue = OptimizationComboBox.SelectedItem;
            List<string> choices = GetOptimizationChoicesWithCurrentCriteria();
            choices.Insert(0, "<Not Selected>");

            OptimizationComboBox.ItemsSource = choices;
            OptimizationComboBox.SelectedIndex = currentValue != null 
                ? OptimizationComboBox.Items.Contains(currentValue) ? OptimizationComboBox.Items.IndexOf(currentValue) : 0
                : 0;
        }

        private List<string> GetPowerSupplyChoicesWithCurrentCriteria()
        {
            FieldMode fieldMode = GetFieldModeSelectedValue();
            string magnet = MagnetComboBox.SelectedItem?.ToString();
            string poleCap = PoleCapComboBox.SelectedItem?.ToString();
            string airGap = AirGapComboBox.SelectedItem?.ToString();
            string optimization = OptimizationComboBox.SelectedItem?.ToString();

            // Each choice list is built from every criterion except its own, so the current value
            // of this combo box stays in its list and the user can switch it without first
            // clearing it. Example: with magnet A chosen, power supplies P1 and P2 both appear if
            // each has a configuration using magnet A.
            return FieldControlConfigurationFilters.DistinctProperties(allConfigurations.Where(cfg => !cfg.HasErrors)
                .Where(cfg => CheckFieldModeFilterValue(cfg, fieldMode) &&
                              CheckFilterValue(magnet, cfg.MagnetConfiguration.Magnet) &&
                              CheckFilterValue(poleCap, cfg.MagnetConfiguration.PoleCap) &&
                              CheckFilterValue(airGap, cfg.MagnetConfiguration.AirGap) &&
                              CheckFilterValue(optimization, cfg.MagnetConfiguration.Optimization)).ToList(), c => c.MagnetConfiguration.PowerSupply).ToList();
        }

        private List<string> GetMagnetChoicesWithCurrentCriteria()
        {
            FieldMode fieldMode = GetFieldModeSelectedValue();
            string powerSupply = PowerSupplyComboBox.SelectedItem?.ToString();
            string poleCap = PoleCapComboBox.SelectedItem?.ToString();
            string airGap = AirGapComboBox.SelectedItem?.ToString();
            string optimization = OptimizationComboBox.SelectedItem?.ToString();

            return FieldControlConfigurationFilters.DistinctProperties(allConfigurations.Where(cfg => !cfg.HasErrors)
                .Where(cfg => CheckFieldModeFilterValue(cfg, fieldMode) &&
                              CheckFilterValue(powerSupply, cfg.MagnetConfiguration.PowerSupply) &&
                              CheckFilterValue(poleCap, cfg.MagnetConfiguration.PoleCap) &&
                              CheckFilterValue(airGap, cfg.MagnetConfiguration.AirGap) &&
                              CheckFilterValue(optimization, cfg.MagnetConfiguration.Optimization)).ToList(), c => c.MagnetConfiguration.Magnet).ToList();
        }

        private List<string> GetPoleCapChoicesWithCurrentCriteria()
        {
            FieldMode fieldMode = GetFieldModeSelectedValue();
            string powerSupply = PowerSupplyComboBox.SelectedItem?.ToString();
            string magnet = MagnetComboBox.SelectedItem?.ToString();
            string airGap = AirGapComboBox.SelectedItem?.ToString();
            string optimization = OptimizationComboBox.SelectedItem?.ToString();

            return FieldControlConfigurationFilters.DistinctProperties(allConfigurations.Where(cfg => !cfg.HasErrors)
                .Where(cfg => CheckFieldModeFilterValue(cfg, fieldMode) &&
                              CheckFilterValue(powerSupply, cfg.MagnetConfiguration.PowerSupply) &&
                              CheckFilterValue(magnet, cfg.MagnetConfiguration.Magnet) &&
                              CheckFilterValue(airGap, cfg.MagnetConfiguration.AirGap) &&
                              CheckFilterValue(optimization, cfg.MagnetConfiguration.Optimization)).ToList(), c => c.MagnetConfiguration.PoleCap).ToList();
        }

        private List<string> GetAirGapChoicesWithCurrentCriteria()
        {
            FieldMode fieldMode = GetFieldModeSelectedValue();
            string powerSupply = PowerSupplyComboBox.SelectedItem?.ToString();
            string magnet = MagnetComboBox.SelectedItem?.ToString();
            string poleCap = PoleCapComboBox.SelectedItem?.ToString();
            string optimization = OptimizationComboBox.SelectedItem?.ToString();

            return FieldControlConfigurationFilters.DistinctProperties(allConfigurations.Where(cfg => !cfg.HasErrors)
                .Where(cfg => CheckFieldModeFilterValue(cfg, fieldMode) &&
                              CheckFilterValue(powerSupply, cfg.MagnetConfiguration.PowerSupply) &&
                              CheckFilterValue(magnet, cfg.MagnetConfiguration.Magnet) &&
                              CheckFilterValue(poleCap, cfg.MagnetConfiguration.PoleCap) &&
                              CheckFilterValue(optimization, cfg.MagnetConfiguration.Optimization)).ToList(), c => c.MagnetConfiguration.AirGap).ToList();
        }

        private List<string> GetOptimizationChoicesWithCurrentCriteria()
        {
            FieldMode fieldMode = GetFieldModeSelectedValue();
            string powerSupply = PowerSupplyComboBox.SelectedItem?.ToString();
            string magnet = MagnetComboBox.SelectedItem?.ToString();
            string poleCap = PoleCapComboBox.SelectedItem?.ToString();
            string airGap = AirGapComboBox.SelectedItem?.ToString();

            return FieldControlConfigurationFilters.DistinctProperties(allConfigurations.Where(cfg => !cfg.HasErrors)
                .Where(cfg => CheckFieldModeFilterValue(cfg, fieldMode) &&
                              CheckFilterValue(powerSupply, cfg.MagnetConfiguration.PowerSupply) &&
                              CheckFilterValue(magnet, cfg.MagnetConfiguration.Magnet) &&
                              CheckFilterValue(poleCap, cfg.MagnetConfiguration.PoleCap) &&
                              CheckFilterValue(airGap, cfg.MagnetConfiguration.AirGap)).ToList(), c => c.MagnetConfiguration.Optimization).ToList();
        }

        private bool CheckFilterValue(string filterValue, string value)
        {
            // A null, empty or blank filter matches every value, so a combo box with no selected
            // item does not narrow the result.
            if (String.IsNullOrWhiteSpace(filterValue) || string.IsNullOrEmpty(filterValue)) return true;
            if (filterValue.Equals("<Not Selected>", StringComparison.CurrentCultureIgnoreCase)) return true;
            // Comparison ignores case under the current culture, so "Magnet A" and "magnet a" are
            // the same choice here.
            return filterValue.Equals(value, StringComparison.CurrentCultureIgnoreCase);
        }

        private bool CheckFieldModeFilterValue(FieldControlConfiguration cfg, FieldMode filterValue)
        {
            // FieldMode.Disabled means no mode filter. Otherwise the configuration's runtime type
            // decides: only OpenLoopControlConfiguration matches OpenLoop and only
            // ClosedLoopControlConfiguration matches ClosedLoop; any other mode value matches
            // nothing.
            if (filterValue == FieldMode.Disabled) return true;

            return (cfg is OpenLoopControlConfiguration && filterValue == FieldMode.OpenLoop) ||
                   (cfg is ClosedLoopControlConfiguration && filterValue == FieldMode.ClosedLoop);
        }

        private FieldMode GetFieldModeSelectedValue()
        {
            // Requires FieldModeComboBox to hold a KeyValuePair<string, Enum> selection; with no
            // selected item the unboxing throws, so InitializeComboBoxes must run before any
            // filtering.
            return (FieldMode) ((KeyValuePair<string, Enum>) FieldModeComboBox.SelectedItem).Value;
        }

        private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ignoreSelectionChanged) return;
            // The match set is filtered against the current selections before the choice lists are
            // rebuilt, so a selection reset during the rebuild is not applied to the match count
            // until the next change.
            RefreshFilteredComboBoxes();
            // The selected values are copied to the dependency properties after the rebuild, so
            // bindings receive the values as they stand after any reset to "<Not Selected>".
            SetSelectedValues();
        }

        private void SetSelectedValues()
        {
            Enum selectedFieldMode = ((KeyValuePair<string, Enum>) FieldModeComboBox.SelectedItem).Value;
            SelectedFieldMode = (FieldMode) selectedFieldMode;
            // An unset box reports the literal "<Not Selected>" string here, not null.
            SelectedPowerSupply = PowerSupplyComboBox.SelectedItem?.ToString();
            SelectedMagnet = MagnetComboBox.SelectedItem?.ToString();
            SelectedPoleCap = PoleCapComboBox.SelectedItem?.ToString();
            SelectedAirGap = AirGapComboBox.SelectedItem?.ToString();
            SelectedOptimization = OptimizationComboBox.SelectedItem?.ToString();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The container is only available at run time, so the manager is resolved only outside
            // the designer.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                manager = ContainerLocator.Container.Resolve<IFieldControlConfigurationManager>();
            }

            // Preserve original selected values
            FieldMode fieldMode = SelectedFieldMode;
            string powerSupply = SelectedPowerSupply;
            string magnet = SelectedMagnet;
            string poleCap = SelectedPoleCap;
            string airGap = SelectedAirGap;
            string optimization = SelectedOptimization;

            InitializeComboBoxes();
            // The choice lists must exist before the saved values are put back, because a
            // SelectedItem that is not in the list is not selected.
            RefreshFilteredComboBoxes();

            SelectedFieldMode = fieldMode;
            SelectedPowerSupply = powerSupply;
            SelectedMagnet = magnet;
            SelectedPoleCap = poleCap;
            SelectedAirGap = airGap;
            SelectedOptimization = optimization;

            int fieldModeIndex = FieldModeComboBox.Items.Cast<KeyValuePair<string, Enum>>().ToList().FindIndex(fm => Equals(fm.Value, fieldMode));
            if (fieldModeIndex >= 0) FieldModeComboBox.SelectedIndex = fieldModeIndex;
            // An empty saved value selects the "<Not Selected>" entry. Each assignment raises
            // SelectionChanged with the flag cleared, which refilters and updates the match count.
            PowerSupplyComboBox.SelectedItem = String.IsNullOrEmpty(powerSupply) ? "<Not Selected>" : powerSupply;
            MagnetComboBox.SelectedItem = String.IsNullOrEmpty(magnet) ? "<Not Selected>" : magnet;
            PoleCapComboBox.SelectedItem = String.IsNullOrEmpty(poleCap) ? "<Not Selected>" : poleCap;
            AirGapComboBox.SelectedItem = String.IsNullOrEmpty(airGap) ? "<Not Selected>" : airGap;
            OptimizationComboBox.SelectedItem = String.IsNullOrEmpty(optimization) ? "<Not Selected>" : optimization;
        }

        private void UserControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Recomputes the match display when the control is enabled or disabled.
            UpdateMatchCount();
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            // Navigation needs exactly one match; the hyperlink is only visible in that case, and
            // this check keeps a stale click from navigating.
            if (filteredConfigurations.Count != 1) return;

            FieldControlConfiguration matchedConfiguration = filteredConfigurations.FirstOrDefault();
            // The matched configuration's name is passed under a null key, next to the "Selected"
            // and "ShowKey" entries.
            NavigationParameters navigationParameters = new NavigationParameters { { "Selected", true }, { "ShowKey", "Field Platform Configuration" }, { null, matchedConfiguration?.Name } };
            ContainerLocator.Container.Resolve<IRegionManager>().RequestNavigate("NavigationPaneBarRegion", "UtilitiesNavigationBarView", NavigationUtility.Callback, navigationParameters);
        }
    }
}
