using PrisaDex.Zalsalix;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using MCSPlatformCommon.Interfaces;

using Prism.Events;
using Prism.Ioc;
using Prism.Regions;

using System.Collections.Generic;

namespace PrisaDex
{
    /// <summary>
    /// Settings tab that lets the user pick which magnet and gap configuration file the field
    /// controller loads.
    /// </summary>
    public class Ls737SettingsViewModel : DeviceSettingsTabViewModelBase
    {
        private Ls737Settings ls737Settings;

        public Ls737SettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService) : base(eventAggregator, globalExecutionService)
        {
            this.AvailableConfigurations = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("EM4 Gap1", "Zalsalix EM4-CSB LS643 Gap1.json"),
                new KeyValuePair<string, string>("EM4 Gap2", "Zalsalix EM4-CSB LS643 Gap2.json"),
                new KeyValuePair<string, string>("EM4 Gap3", "Zalsalix EM4-CSB LS643 Gap3.json"),
                new KeyValuePair<string, string>("EM4 Gap5", "Zalsalix EM4-CSB LS643 Gap5.json"),
                new KeyValuePair<string, string>("EM7 Gap1", "Zalsalix EM7-CSB LS648 Gap1.json"),
                new KeyValuePair<string, string>("EM7 Gap2", "Zalsalix EM7-CSB LS648 Gap2.json"),
                new KeyValuePair<string, string>("EM7 Gap3", "Zalsalix EM7-CSB LS648 Gap3.json"),
                new KeyValuePair<string, string>("EM7 Gap5", "Zalsalix EM7-CSB LS648 Gap5.json"),
                new KeyValuePair<string, string>("EM10 Gap1", "Zalsalix EM10-CSB LS648 Gap1.json"),
                new KeyValuePair<string, string>("EM10 Gap2", "Zalsalix EM10-CSB LS648 Gap2.json"),
                new KeyValuePair<string, string>("EM10 Gap3", "Zalsalix EM10-CSB LS648 Gap3.json"),
                new KeyValuePair<string, string>("EM10 Gap5", "Zalsalix EM10-CSB LS648 Gap5.json"),
            };
        }

        /// <summary>
        /// Pairs of display label and configuration file name. The file name is the value stored in
        /// settings.
        /// </summary>
        public List<KeyValuePair<string, string>> AvailableConfigurations { get; }

        public string SelectedConfiguration
        {
            // Throws if read before OnNavigatedTo has supplied the settings object.
            get => this.ls737Settings.FieldControllerConfigurationFileName;
            set
            {
                if(this.ls737Settings.FieldControllerConfigurationFileName != value)
                {
                    this.ls737Settings.FieldControllerConfigurationFileName = value;
                    this.RaisePropertyChanged();
                }
            }
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
            logger.Log($"{nameof(Ls737SettingsViewModel)}.OnNavigatedTo()", PrisaDex.MLInfrastructure.Enums.Category.Info);
            // The navigation caller must pass Ls737Settings under the key "DeviceSettings"; any
            // other type throws here.
            this.ls737Settings = (Ls737Settings)navigationContext.Parameters["DeviceSettings"];
            this.Title = "Zalsalix Settings";
            // The settings object is assigned first, so base navigation logic and bindings can
            // already read SelectedConfiguration.
            base.OnNavigatedTo(navigationContext);
            logger.Log($"Finished navigating to {nameof(Ls737SettingsViewModel)}", PrisaDex.MLInfrastructure.Enums.Category.Info);
        }
    }
}
