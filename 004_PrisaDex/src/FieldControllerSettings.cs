namespace PrisaDex
{
    using global::MCSPlatformCommon.Drivers;
    using global::MCSPlatformCommon.Settings;
    using PrisaDex.MLInfrastructure;
    using Newtonsoft.Json;
    using Prism.Ioc;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// The field controller settings.
    /// </summary>
    /// <seealso cref="PrisaDex.MCSPlatformCommon.Settings.DeviceSettings" />
    [DataContract(Namespace = "")]
    public abstract class FieldControllerSettings : DeviceSettings
    {
        /// <summary>
        /// Display placeholder for an unselected filter; it is mapped to null before filtering so
        /// that it matches every value.
        /// </summary>
        public const string UnselectedFilterValue = "<Not Selected>";

        private FieldControllerSettingsValidator validator;

        private FieldControlConfiguration currentFieldControlConfiguration;
        private string selectedPreDefinedPowerSupply;
        private FieldMode selectedPreDefinedFieldMode;
        private bool isCustomConfiguration;
        private string selectedPreDefinedMagnet;
        private string selectedPreDefinedPoleCap;
        private string selectedPreDefinedAirGap;
        private string selectedPreDefinedOptimization;
        private double? customMaxFieldSetpointInGauss;
        private bool applyCustomMaxFieldSetpointInGauss;
        /// <summary>
        /// Initializes a new instance of the <see cref="FieldControllerSettings"/> class.
        /// </summary>
        protected FieldControllerSettings()
        {
            this.validator = new FieldControllerSettingsValidator();
            this.MatchingPreDefinedFieldControlConfigurations = new List<FieldControlConfiguration>();
            // The manager is resolved from the container, so that container must already be set up
            // before any settings instance is created, including during deserialization.
            this.FieldControlConfigurationManager = ContainerLocator.Container.Resolve<IFieldControlConfigurationManager>();
            // Set through the property, so construction already runs a refresh and a filter call
            // against the manager.
            this.IsCustomConfiguration = true;
        }

        public abstract string PlatformConfigurationTeslameterName { get; }

        /// <summary>
        /// Gets the driver category.
        /// </summary>
        /// <value>
        /// The driver category.
        /// </value>
        public override DriverCategory DriverCategory => DriverCategory.FieldController;

        /// <summary>
        /// In predefined mode this reads the cached configuration field directly; it stays null
        /// until GetSelectedFieldControlConfiguration or deserialization fills it.
        /// </summary>
        public double? MaxFieldSetpointInGauss => this.IsCustomConfiguration ? this.CustomMaxFieldSetpointInGauss : this.currentFieldControlConfiguration?.MaxFieldSetpointInGauss;

        [DataMember]
        public bool ApplyCustomMaxFieldSetpointInGauss
        {
            get => this.applyCustomMaxFieldSetpointInGauss;
            set
            {
                if (this.applyCustomMaxFieldSetpointInGauss == value)
                {
                    return;
                }

                this.applyCustomMaxFieldSetpointInGauss = value;
                this.ValidateModel();
            }
        }

        /// <summary>
        /// Gets or sets the custom max field setpoint in gauss.
        /// </summary>
        /// <value>
        /// The custom max field setpoint in gauss.
        /// </value>
        [DataMember]
        public double? CustomMaxFieldSetpointInGauss
        {
            get => this.customMaxFieldSetpointInGauss;
            set
            {
                // The comparison uses MathHelper, which presumably uses a tolerance, so nearly
                // equal values are not stored and do not trigger validation.
                if (MathHelper.AreEqual(this.CustomMaxFieldSetpointInGauss, value))
                {
                    return;
                }

                this.customMaxFieldSetpointInGauss = value;
                this.ValidateModel();
            }
        }

        /// <summary>
        /// True if field is set to custom. False if field is set to predefined.
        /// If false, must remain synced with SelectedPreDefined settings.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is custom configuration; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsCustomConfiguration
        {
            get => this.isCustomConfiguration;
            set
            {
                if (this.isCustomConfiguration == value)
                {
                    return;
                }

                this.isCustomConfiguration = value;
                // Every change of a selection setter re-filters, revalidates and chooses the
                // configuration again.
                this.RefreshMatchingFieldControlConfigurations();
            }
        }

        /// <summary>
        /// Gets the name of the magnet power supply.
        /// </summary>
        /// <value>
        /// The name of the magnet power supply.
        /// </value>
        [DataMember]
        public virtual string MagnetPowerSupply { get; protected set; }

        /// <summary>
        /// Gets or sets the control configuration's <c>FieldMode</c>.
        /// </summary>
        /// <value>
        /// The field mode.
        /// </value>
        [DataMember]
        [JsonConverter(typeof(FieldModeEnumJsonConverter))]
        public FieldMode SelectedPreDefinedFieldMode
        {
            get => this.selectedPreDefinedFieldMode;
            set
            {
                if (this.selectedPreDefinedFieldMode == value)
                {
                    return;
                }

                this.selectedPreDefinedFieldMode = value;
                this.RefreshMatchingFieldControlConfigurations();
            }
        }

        /// <summary>
        /// Gets or sets the selected pre-defined power supply.
        /// </summary>
        /// <value>
        /// The selected pre-defined power supply.
        /// </value>
        [DataMember]
        public string SelectedPreDefinedPowerSupply
        {
            get => this.selectedPreDefinedPowerSupply;
            set
            {
                if (this.selectedPreDefinedPowerSupply == value)
                {
                    return;
                }

                this.selectedPreDefinedPowerSupply = value;
                this.RefreshMatchingFieldControlConfigurations();
            }
        }

        /// <summary>
        /// Gets or sets the magnet.
        /// </summary>
        /// <value>
        /// The magnet.
        /// </value>
        [DataMember]
        public string SelectedPreDefinedMagnet
        {
            get => this.selectedPreDefinedMagnet;
            set
            {
                if (this.selectedPreDefinedMagnet == value)
                {
                    return;
                }

                this.selectedPreDefinedMagnet = value;
                this.RefreshMatchingFieldControlConfigurations();
            }
        }

        [DataMember]
        public string SelectedPreDefinedPoleCap
        {
            get => this.selectedPreDefinedPoleCap;
            set
            {
                if (this.selectedPreDefinedPoleCap == value)
                {
                    return;
                }

                this.selectedPreDefinedPoleCap = value;
                this.RefreshMatchingFieldControlConfigurations();
            }
        }

        /// <summary>
        /// Gets or sets the selected pre-defined air gap.
        /// </summary>
        /// <value>
        /// The air gap.
        /// </value>
        [DataMember]
        public string SelectedPreDefinedAirGap
        {
            get => this.selectedPreDefinedAirGap;
            set
            {
                if (this.selectedPreDefinedAirGap == value)
                {
                    return;
                }

                this.selectedPreDefinedAirGap = value;
                this.RefreshMatchingFieldControlConfigurations();
            }
        }

        /// <summary>
        /// Gets or sets the selected pre-defined optimization.
        /// </summary>
        /// <value>
        /// The optimization.
        /// </value>
        [DataMember]
        public string SelectedPreDefinedOptimization
        {
            get => this.selectedPreDefinedOptimization;
            set
            {
                if (this.selectedPreDefinedOptimization == value)
                {
                    return;
                }

                this.selectedPreDefinedOptimization = value;
                this.RefreshMatchingFieldControlConfigurations();
            }
        }

        public List<FieldControlConfiguration> MatchingPreDefinedFieldControlConfigurations { get; private set; }

        /// <summary>
        /// Gets the field control configuration manager.
        /// </summary>
        /// <value>
        /// The field control configuration manager.
        /// </value>
        protected IFieldControlConfigurationManager FieldControlConfigurationManager { get; private set; }

        /// <summary>
        /// Creates a complete copy of the settings.
        /// </summary>
        /// <returns>The settings.</returns>
        public override DeviceSettings Copy()
        {
            // Each property is assigned through its setter, so the copy refreshes its matching
            // list and revalidates once per changed value.
            var copy = (FieldControllerSettings)base.Copy();
            copy.IsCustomConfiguration = this.IsCustomConfiguration;
            copy.ApplyCustomMaxFieldSetpointInGauss = this.ApplyCustomMaxFieldSetpointInGauss;
            copy.CustomMaxFieldSetpointInGauss = this.CustomMaxFieldSetpointInGauss;
            copy.MagnetPowerSupply = this.MagnetPowerSupply;
            copy.SelectedPreDefinedFieldMode = this.SelectedPreDefinedFieldMode;
            copy.SelectedPreDefinedPowerSupply = this.SelectedPreDefinedPowerSupply;
            copy.SelectedPreDefinedMagnet = this.SelectedPreDefinedMagnet;
            copy.SelectedPreDefinedPoleCap = this.SelectedPreDefinedPoleCap;
            copy.SelectedPreDefinedAirGap = this.SelectedPreDefinedAirGap;
            copy.SelectedPreDefinedOptimization = this.SelectedPreDefinedOptimization;
            return copy;
        }

        /// <summary>
        /// Determines whether this instance and another specified <see cref="FieldControllerSettings" /> object have the same value.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns>
        ///   <c>true</c> if this instance is equal to the other parameter, <c>false</c> otherwise.
        /// </returns>
        public override bool Equals(object other)
        {
            var value = other as FieldControllerSettings;
            return value != null &&
                   base.Equals(other) &&
                   this.IsCustomConfiguration == value.IsCustomConfiguration &&
                   this.ApplyCustomMaxFieldSetpointInGauss == value.ApplyCustomMaxFieldSetpointInGauss &&
                   MathHelper.AreEqual(this.CustomMaxFieldSetpointInGauss, value.customMaxFieldSetpointInGauss) &&
                   this.MagnetPowerSupply == value.MagnetPowerSupply &&
                   this.SelectedPreDefinedFieldMode.Equals(value.SelectedPreDefinedFieldMode) &&
                   this.SelectedPreDefinedPowerSupply == value.SelectedPreDefinedPowerSupply &&
                   this.SelectedPreDefinedMagnet == value.SelectedPreDefinedMagnet &&
                   this.SelectedPreDefinedPoleCap == value.SelectedPreDefinedPoleCap &&
                   this.SelectedPreDefinedAirGap == value.SelectedPreDefinedAirGap &&
                   this.SelectedPreDefinedOptimization == value.SelectedPreDefinedOptimization;
        }

        /// <summary>
        /// Only the base hash is used; that is consistent with Equals because equal objects also
        /// pass base.Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Gets the selected field control configuration.
        /// </summary>
        /// <returns>The configuration or <c>null</c>.</returns>
        public virtual FieldControlConfiguration GetSelectedFieldControlConfiguration()
        {
            // Chosen again from what the manager holds now, so an edited or deleted configuration
            // is not kept in use.
            this.RefreshMatchingFieldControlConfigurations();
            // Zero or several matches both count as no selection, which mirrors the single-match
            // rule in the validator.
            if (this.MatchingPreDefinedFieldControlConfigurations.Count != 1)
            {
                return this.currentFieldControlConfiguration = null;
            }

            this.currentFieldControlConfiguration = this.MatchingPreDefinedFieldControlConfigurations.First();
            return this.currentFieldControlConfiguration;
        }

        /// <summary>
        /// Runs validation on settings.
        /// </summary>
        /// <returns>The validation result.</returns>
        protected override FluentValidation.Results.ValidationResult Validate()
        {
            return this.validator.Validate(this);
        }

        private void RefreshMatchingFieldControlConfigurations()
        {
            var selectedPowerSupply = this.SelectedPreDefinedPowerSupply == UnselectedFilterValue ? null : this.SelectedPreDefinedPowerSupply;
            var selectedMagnet = this.SelectedPreDefinedMagnet == UnselectedFilterValue ? null : this.SelectedPreDefinedMagnet;
            var selectedPoleCap = this.SelectedPreDefinedPoleCap == UnselectedFilterValue ? null : this.SelectedPreDefinedPoleCap;
            var selectedAirGap = this.SelectedPreDefinedAirGap == UnselectedFilterValue ? null : this.SelectedPreDefinedAirGap;
            var selectedOptimization = this.SelectedPreDefinedOptimization == UnselectedFilterValue ? null : this.SelectedPreDefinedOptimization;

            var matches = this.FieldControlConfigurationManager.FilterFieldControlConfigurations(this.SelectedPreDefinedFieldMode, this.PlatformConfigurationTeslameterName, selectedPowerSupply, selectedMagnet, selectedPoleCap, selectedAirGap, selectedOptimization);

            // A null result from the manager becomes an empty list so the later Count checks stay
            // valid.
            this.MatchingPreDefinedFieldControlConfigurations = matches == null ? new List<FieldControlConfiguration>() : matches.ToList();
            FieldControlConfigurationSystemConfigurationFilter filter = new FieldControlConfigurationSystemConfigurationFilter();
            // The filter runs after the file-existence filter in the manager, so a higher-priority
            // file that has been deleted lets a lower-priority one through.
            this.MatchingPreDefinedFieldControlConfigurations = filter.FilterOutDuplicatesBetweenPreInstalledSharedAndUser(this.MatchingPreDefinedFieldControlConfigurations);
            this.currentFieldControlConfiguration = this.MatchingPreDefinedFieldControlConfigurations.Count == 1 ? this.MatchingPreDefinedFieldControlConfigurations.First() : null;
            this.ValidateModel();
        }

        /// <summary>
        /// The list is cleared before members are read so deserialized owned drivers do not add to
        /// existing entries; the cast assumes the base stores a List.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            ((List<DeviceSettings>)this.OwnedDriverSettings).Clear();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Loading skips the constructor, so the validator and the manager are set up here.
            this.validator = new FieldControllerSettingsValidator();
            this.FieldControlConfigurationManager = ContainerLocator.Container.Resolve<IFieldControlConfigurationManager>();
            this.RefreshMatchingFieldControlConfigurations();
            // The selection is restored only when exactly one configuration matches; otherwise the
            // cache stays null.
            if (this.MatchingPreDefinedFieldControlConfigurations.Count == 1)
            {
                this.currentFieldControlConfiguration = this.MatchingPreDefinedFieldControlConfigurations.First();
            }
        }
    }
}
