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
    /// Settings tab for a permanent magnet: edits the nominal field in display units and stores it
    /// in tesla.
    /// </summary>
    public sealed class PermanentMagnetSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        private readonly ILoggerFacade logger;

        private PermanentMagnetSettings settings;
        private Field nominalFieldInDisplayUnits;

        public PermanentMagnetSettingsViewModel(
            IEventAggregator eventAggregator,
            IGlobalExecutionService globalExecutionService,
            ILoggerFacade logger) : base(eventAggregator, globalExecutionService)
        {
            this.logger = logger;

            this.Title = "Magnet Settings";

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
        /// Changing units re-expresses the stored tesla value in the new units and raises
        /// NominalField, so the displayed number changes while the stored field stays the same.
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
                this.UpdateNominalFieldFromSettings();
                this.RaisePropertyChanged(nameof(this.DisplayFieldUnits));
                this.RaisePropertyChanged(nameof(this.NominalField));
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

        public Field NominalField
        {
            get => this.nominalFieldInDisplayUnits;
            set {
                // Equals is called on the current value, so OnNavigatedTo must have run before
                // this setter is used.
                if (this.nominalFieldInDisplayUnits.Equals(value))
                {
                    return;
                }

                this.nominalFieldInDisplayUnits = value;
                // A null field, or one without a value, clears the nominal field.
                this.settings.NominalFieldInTesla = value?.ConvertTo(FieldUnits.Tesla).Value;

                this.RaisePropertyChanged(nameof(this.NominalField));
            }
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            this.logger.Log("Showing permanent magnet settings", Category.Debug, Priority.None);

            this.settings = (PermanentMagnetSettings)
                navigationContext.Parameters["DeviceSettings"];

            this.Initialize();
            base.OnNavigatedTo(navigationContext);
            this.logger.Log("Finished navigating to PermanentMagnetSettingsViewModel",
                Category.Debug, Priority.None);
        }

        /// <summary>
        /// Only NominalFieldInTesla failures are mapped; they are shown on the NominalField input
        /// as "Nominal field".
        /// </summary>
        private static DisplayError FormatErrorForDisplayHandler(ValidationFailure failure)
        {
            if (failure.PropertyName != nameof(PermanentMagnetSettings.NominalFieldInTesla))
            {
                return null;
            }

            return new DisplayError(nameof(PermanentMagnetSettingsViewModel.NominalField), failure.ErrorMessage
                .Replace(failure.PropertyName, "Nominal field"));
        }

        private void Initialize()
        {
            this.settings.FormatErrorForDisplayHandler = FormatErrorForDisplayHandler;
            this.UpdateNominalFieldFromSettings();
        }

        /// <summary>
        /// The ?? 0 only keeps the conversion valid; a missing nominal field gives a Field with a
        /// null value.
        /// </summary>
        private void UpdateNominalFieldFromSettings()
        {
            var teslaInDisplayUnits = FieldUnitsExtensions.ConvertTo(
                FieldUnits.Tesla, this.settings.DisplayFieldUnits, this.settings.NominalFieldInTesla ?? 0);

            this.nominalFieldInDisplayUnits = new Field(
                this.settings.NominalFieldInTesla == null ? (double?) null : teslaInDisplayUnits,
                this.settings.DisplayFieldUnits);
        }
    }
}
