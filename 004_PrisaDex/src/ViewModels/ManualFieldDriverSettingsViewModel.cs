using System.Collections.Generic;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using Prism.Regions;

namespace PrisaDex.ViewModels
{
    /// <summary>
    /// Settings tab for a manual field driver: edits the maximum field in the chosen display units
    /// and stores it in tesla.
    /// </summary>
    public sealed class ManualFieldDriverSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        private readonly ILoggerFacade logger;

        private ManualFieldDriverSettings settings;
        private Field maxFieldInDisplayUnits;

        public ManualFieldDriverSettingsViewModel(IEventAggregator eventAggregator,
            IGlobalExecutionService globalExecutionService,
            ILoggerFacade logger) : base(eventAggregator, globalExecutionService)
        {
            this.logger = logger;

            this.Title = "Manual Field Settings";

            this.KnownFieldUnits = new List<KeyValuePair<string, System.Enum>>
            {
                new KeyValuePair<string, System.Enum>("Tesla", FieldUnits.Tesla),
                new KeyValuePair<string, System.Enum>("Gauss", FieldUnits.Gauss),
                new KeyValuePair<string, System.Enum>("Amps per meter", FieldUnits.AmpsPerMeter),
                new KeyValuePair<string, System.Enum>("Oersted", FieldUnits.Oersted)
            };
        }

        public IReadOnlyCollection<KeyValuePair<string, System.Enum>> KnownFieldUnits { get; }

        /// <summary>
        /// Changing units re-expresses the stored tesla value in the new units and raises MaxField,
        /// so the shown number changes while the physical limit stays the same.
        /// </summary>
        public FieldUnits DisplayFieldUnits
        {
            get => this.settings.DisplayFieldUnits;
            set {
                if (this.settings.DisplayFieldUnits == value)
                {
                    return;
                }

                this.settings.DisplayFieldUnits = value;
                this.UpdateMaxFieldFromSettings();
                this.RaisePropertyChanged(nameof(this.DisplayFieldUnits));
                this.RaisePropertyChanged(nameof(this.MaxField));
            }
        }

        public bool IsReversible
        {
            get => this.settings.IsReversible;
            set {
                if (this.settings.IsReversible == value)
                {
                    return;
                }

                this.settings.IsReversible = value;
                this.RaisePropertyChanged(nameof(this.IsReversible));
            }
        }

        public Field MaxField
        {
            get => this.maxFieldInDisplayUnits;
            set {
                // Equals is called on the current value, so this throws if it is null; it is set
                // in OnNavigatedTo before the view can bind.
                if (this.maxFieldInDisplayUnits.Equals(value))
                {
                    return;
                }

                this.maxFieldInDisplayUnits = value;
                // A null field, or one without a value, clears the stored tesla limit.
                this.settings.MaxFieldInTesla = value?.ConvertTo(FieldUnits.Tesla).Value;

                this.RaisePropertyChanged(nameof(this.MaxField));
            }
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            this.logger.Log("Showing manual field settings", Category.Debug);

            // The settings object comes from the navigation parameters and is edited in place
            // rather than copied.
            this.settings = (ManualFieldDriverSettings)
                navigationContext.Parameters["DeviceSettings"];

            this.Initialize();
            base.OnNavigatedTo(navigationContext);
            this.logger.Log("Finished navigating to ManualFieldDriverSettingsViewModel", Category.Debug);
        }

        /// <summary>
        /// Maps validation failures on MaxFieldInTesla to the MaxField input with a readable name;
        /// returning null leaves other failures unmapped by this handler.
        /// </summary>
        private static DisplayError FormatErrorForDisplayHandler(ValidationFailure failure)
        {
            if (failure.PropertyName != nameof(ManualFieldDriverSettings.MaxFieldInTesla))
            {
                return null;
            }

            return new DisplayError(nameof(ManualFieldDriverSettingsViewModel.MaxField),
                failure.ErrorMessage.Replace(failure.PropertyName, "Maximum field"));
        }

        private void Initialize()
        {
            this.settings.FormatErrorForDisplayHandler = FormatErrorForDisplayHandler;
            this.UpdateMaxFieldFromSettings();
        }

        /// <summary>
        /// The ?? 0 only keeps the conversion call valid; a missing limit still gives a Field with
        /// a null value.
        /// </summary>
        private void UpdateMaxFieldFromSettings()
        {
            var teslaInDisplayUnits = FieldUnitsExtensions.ConvertTo(
                FieldUnits.Tesla, this.settings.DisplayFieldUnits, this.settings.MaxFieldInTesla ?? 0);

            this.maxFieldInDisplayUnits = new Field(
                this.settings.MaxFieldInTesla == null ? (double?)null : teslaInDisplayUnits,
                this.settings.DisplayFieldUnits);
        }
    }
}
