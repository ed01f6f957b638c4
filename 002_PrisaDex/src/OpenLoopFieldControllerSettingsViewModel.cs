using System.Collections.Generic;
using System.Linq;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex
{
    /// <summary>
    /// Settings tab for the open loop field controller; the settings object comes from navigation,
    /// so the properties must not be read before OnNavigatedTo.
    /// </summary>
    public class OpenLoopFieldControllerSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        private OpenLoopFieldControllerSettings settings;

        public OpenLoopFieldControllerSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService) : base(eventAggregator, globalExecutionService)
        {
            // this tab is named Field always.
            this.Title = "Field";
        }

        public OpenLoopFieldControllerSettings Settings => this.settings;

        public System.Type MagnetPowerSupplyType
        {
            // Type used to filter the device list to magnet power supplies.
            get => typeof(IMagnetPowerSupplyDriver);
        }

        /// <summary>
        /// Editing is blocked during a measurement and when no valid open loop configuration
        /// exists.
        /// </summary>
        public bool CanEditConfigurations => !this.IsMeasurementExecuting && this.settings.AllOpenLoopConfigurations.Any();
        /// <summary>
        /// True unless exactly one predefined configuration matches the current choices, so each
        /// selector setter raises it.
        /// </summary>
        public bool DoesNotHaveOneConfiguration => !(this.settings.MatchingPreDefinedFieldControlConfigurations.Count == 1);

        public FieldMode SelectedPreDefinedFieldMode
        {
            get => this.settings.SelectedPreDefinedFieldMode;

            set
            {
                if (this.settings.SelectedPreDefinedFieldMode == value) return;
                this.settings.SelectedPreDefinedFieldMode = value;
                this.RaisePropertyChanged(nameof(this.SelectedPreDefinedFieldMode));
                // The mode change raises CanEditConfigurations but not
                // DoesNotHaveOneConfiguration.
                this.RaisePropertyChanged(nameof(this.CanEditConfigurations));
            }
        }

        public string SelectedPreDefinedPowerSupply
        {
            get => this.settings.SelectedPreDefinedPowerSupply;
            set
            {
                if (this.settings.SelectedPreDefinedPowerSupply == value) return;
                this.settings.SelectedPreDefinedPowerSupply = value;
                this.RaisePropertyChanged(nameof(this.SelectedPreDefinedPowerSupply));
                this.RaisePropertyChanged(nameof(this.DoesNotHaveOneConfiguration));
            }
        }

        public string SelectedPreDefinedMagnet
        {
            get => this.settings.SelectedPreDefinedMagnet;
            set
            {
                if (this.settings.SelectedPreDefinedMagnet == value) return;
                this.settings.SelectedPreDefinedMagnet = value;
                this.RaisePropertyChanged(nameof(this.SelectedPreDefinedMagnet));
                this.RaisePropertyChanged(nameof(this.DoesNotHaveOneConfiguration));
            }
        }

        public string SelectedPreDefinedPoleCap
        {
            get => this.settings.SelectedPreDefinedPoleCap;
            set
            {
                if (this.settings.SelectedPreDefinedPoleCap == value) return;
                this.settings.SelectedPreDefinedPoleCap = value;
                this.RaisePropertyChanged(nameof(this.SelectedPreDefinedPoleCap));
                this.RaisePropertyChanged(nameof(this.DoesNotHaveOneConfiguration));
            }
        }

        public string SelectedPreDefinedAirGap
        {
            get => this.settings.SelectedPreDefinedAirGap;
            set
            {
                if (this.settings.SelectedPreDefinedAirGap == value) return;
                this.settings.SelectedPreDefinedAirGap = value;
                this.RaisePropertyChanged(nameof(this.SelectedPreDefinedAirGap));
                this.RaisePropertyChanged(nameof(this.DoesNotHaveOneConfiguration));
            }
        }

        public string SelectedPreDefinedOptimization
        {
            get => this.settings.SelectedPreDefinedOptimization;
            set
            {
                if (this.settings.SelectedPreDefinedOptimization == value) return;
                this.settings.SelectedPreDefinedOptimization = value;
                this.RaisePropertyChanged(nameof(this.SelectedPreDefinedOptimization));
                this.RaisePropertyChanged(nameof(this.DoesNotHaveOneConfiguration));
            }
        }

        public List<KeyValuePair<string, System.Enum>> AvailableFieldModes { get; private set; }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
            logger.Log("OpenLoopFieldControlSettingsViewModel.OnNavigatedTo()", Category.Debug);
            // The settings must be in place before Initialize and the base call, which read them.
            this.settings = (OpenLoopFieldControllerSettings)navigationContext.Parameters["DeviceSettings"];
            this.Initialize();
            base.OnNavigatedTo(navigationContext);
            logger.Log("Finished navigating to F71TeslameterSettingsViewModel", Category.Debug);
        }

        private void Initialize()
        {
            // Only Manual and OpenLoop are offered, shown by their descriptions.
            this.AvailableFieldModes = new List<KeyValuePair<string, System.Enum>>
            {
                new System.Collections.Generic.KeyValuePair<string, System.Enum>(FieldMode.Manual.GetDescription(), FieldMode.Manual),
                new System.Collections.Generic.KeyValuePair<string, System.Enum>(FieldMode.OpenLoop.GetDescription(), FieldMode.OpenLoop),
            };
            this.RaisePropertyChanged(nameof(this.AvailableFieldModes));
            
            // Validates on every visit so errors from configuration changes made while the tab was
            // away are shown.
            this.settings.ValidateModel();
        }
    }
}
