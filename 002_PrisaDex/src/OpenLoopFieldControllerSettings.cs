using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MCSPlatform;
using PrisaDex.MCSPlatform.Events;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex
{
    /// <summary>
    /// Serialized settings for the open loop field controller, validated against the working system
    /// configuration whenever devices or the configuration change.
    /// </summary>
    [DataContract(Namespace = "")]
    public class OpenLoopFieldControllerSettings : FieldControllerSettings
    {
        private const string SettingsHelpContext = "OpenLoopFieldControllerSettings.html";

        private OpenLoopFieldControllerSettingsValidator validator;
        private DeviceInfoReference magnetPowerSupplyReference;

        public OpenLoopFieldControllerSettings()
        {
            this.validator = new OpenLoopFieldControllerSettingsValidator();
            this.Name = "OLField";
            this.SelectedPreDefinedFieldMode = FieldMode.OpenLoop;
            // Adds the real hardware interface; OnDeserialized adds it again when stored settings
            // lack an interface named "Real".
            this.SupportedInterfaces.Add(new NonSimulatorSettings());

            var eventAggregator = ContainerLocator.Container.Resolve<Prism.Events.IEventAggregator>();
            // Both events re-check the power supply reference, as a change elsewhere can remove
            // the selected supply.
            eventAggregator.GetEvent<DeviceAddedOrRemovedFromConfigurationEvent>().Subscribe(this.OnNeedToValidateAgainstConfiguration);
            eventAggregator.GetEvent<WorkingSystemConfigurationChangedEvent>().Subscribe(this.OnNeedToValidateAgainstConfiguration);
        }

        #region properties

        [DataMember]
        public DeviceInfoReference MagnetPowerSupplyReference
        {
            get => this.magnetPowerSupplyReference;
            set
            {
                if (this.SetProperty(ref this.magnetPowerSupplyReference, value))
                {
                    // Revalidates only when the reference actually changes.
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public override string MagnetPowerSupply => this.MagnetPowerSupplyReference?.DriverName ?? string.Empty;

        public IReadOnlyList<FieldControlConfiguration> AllOpenLoopConfigurations =>
            this.FieldControlConfigurationManager?.FieldControlConfigurations?.Where(c => c is OpenLoopControlConfiguration && !c.HasErrors).ToList() ?? new List<FieldControlConfiguration>();

        public override string PlatformConfigurationTeslameterName => "OpenLoop";
        public override string HelpTarget => "OpenLoopFieldControllerDriverModule";
        public override string HelpContext => SettingsHelpContext;

        #endregion properties

        #region methods

        public override FieldControlConfiguration GetSelectedFieldControlConfiguration()
        {
            // A selected configuration of another type becomes null here.
            return base.GetSelectedFieldControlConfiguration() as OpenLoopControlConfiguration;
        }

        public override DeviceSettings Copy()
        {
            OpenLoopFieldControllerSettings copy = (OpenLoopFieldControllerSettings)base.Copy();
            // The reference is copied so edits to the copy do not reach this instance.
            copy.MagnetPowerSupplyReference = this.MagnetPowerSupplyReference?.Copy();
            return copy;
        }

        /// <summary>
        /// Checks for equality between the selected instances.
        /// </summary>
        /// <param name="other">An instance to check for equality.  If the other is null or not the same type, the check reports false.</param>
        /// <returns>An indication if the other instance is equal to this one.</returns>
        public override bool Equals(object other)
        {
            OpenLoopFieldControllerSettings o = other as OpenLoopFieldControllerSettings;
            if (o == null) return false;

            // Base equality and an equal power supply reference are both required; two null
            // references count as equal.
            return base.Equals(other) &
                CompareDeviceReferences(this.MagnetPowerSupplyReference, o.MagnetPowerSupplyReference);

            bool CompareDeviceReferences(DeviceInfoReference us, DeviceInfoReference them)
            {
                if (us == null && them == null)
                {
                    return true;
                }
                else if (us == null || them == null)
                {
                    return false;
                }
                else
                {
                    return us.Equals(them);
                }
            }
        }

        /// <summary>
        /// Gets the hash code.  This is done to avoid compiler warnings.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            // Uses only the base hash, so settings differing just in the power supply reference
            // share a hash code, which keeps it consistent with Equals.
            return base.GetHashCode();
        }

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            ContainerLocator.Container.Resolve<ILoggerFacade>().Log("Show settings for the Open Loop Field Controller", Category.Debug);

            var p = new NavigationParameters();
            p.Add(nameof(DeviceSettings), deviceSettings);
            const string viewName = "OpenLoopFieldControllerSettingsView";
            regionManager.RequestNavigate(RegionNames.DeviceSettingsTabRegion, viewName, NavigationUtility.Callback, p);
        }

        #endregion methods

        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // Loading skips the constructor, so the validator and event subscriptions are set up here.
            this.validator = new OpenLoopFieldControllerSettingsValidator();
            var eventAggregator = ContainerLocator.Container.Resolve<Prism.Events.IEventAggregator>();
            eventAggregator.GetEvent<DeviceAddedOrRemovedFromConfigurationEvent>().Subscribe(this.OnNeedToValidateAgainstConfiguration);
            eventAggregator.GetEvent<WorkingSystemConfigurationChangedEvent>().Subscribe(this.OnNeedToValidateAgainstConfiguration);

            // Settings stored without the real interface get it restored after loading.
            if (this.SupportedInterfaces.FirstOrDefault(si => si.Name == "Real") == null)
            {
                this.SupportedInterfaces.Add(new NonSimulatorSettings());
            }

            // A stored file with no current interface falls back to the simulator.
            if (this.CurrentInterface == null)
            {
                this.CurrentInterface = "Simulator";
            }
        }

        protected override DeviceSettings CreateNewSettings()
        {
            return new OpenLoopFieldControllerSettings();
        }

        protected override ValidationResult Validate()
        {
            // Returns null when the validator is absent.
            return this.validator?.Validate(this);
        }

        private void OnNeedToValidateAgainstConfiguration(SystemConfiguration changedConfig)
        {
            // Reacts only when the changed configuration holds settings of this type with the same
            // name.
            if (changedConfig.Devices.Any(di => this.GetType() == di.DeviceSettings.GetType() && this.Name == di.DeviceSettings.Name))
            {
                // Validate system configuration reference
                this.MagnetPowerSupplyReference?.Validate(changedConfig);
                this.ValidateModel();
            }
        }
    }
}
