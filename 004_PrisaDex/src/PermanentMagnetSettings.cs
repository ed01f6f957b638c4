using System;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MCSPlatform;
using PrisaDex.Views;
using PrisaDex.ViewModels;
using PrisaDex.MCSPlatform.Models;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.PrismExtensions;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    public class PermanentMagnetSettings : FieldControllerSettings
    {
        private const string PermanentMagnetHelpContext = @"PermanentMagnetSettings.html";
        private PermanentMagnetSettingsValidator validator;
        private double? nominalFieldInTesla;

        public PermanentMagnetSettings()
        {
            Name = @"PermanentMagnet";
            SupportedInterfaces.Clear();
            // A permanent magnet offers only its own interface, which is also selected as current.
            SupportedInterfaces.Add(new PermanentMagnetRealInterfaceSettings
            {
                Name = PermanentMagnetRealInterfaceSettings.SettingsName
            });
            CurrentInterface = PermanentMagnetRealInterfaceSettings.SettingsName;
            // Defaults to a 1 T nominal field and no control current, since the field is fixed.
            NominalFieldInTesla = 1;
            MaximumFieldControlCurrentInAmps = 0;
            DisplayFieldUnits = GetUserPreferredFieldUnits();
        }

        public override string PlatformConfigurationTeslameterName => @"N/A";

        [DataMember]
        public double? NominalFieldInTesla
        {
            get { return nominalFieldInTesla; }
            set
            {
                var hasChanged = SetProperty(ref nominalFieldInTesla, value);
                // Validation runs only when the value actually changes.
                if (hasChanged) { ValidateModel(); }
            }
        }

        [DataMember]
        public FieldUnits DisplayFieldUnits { get; set; }

        public Func<ValidationFailure, DisplayError> FormatErrorForDisplayHandler { get; set; }
        public override string HelpTarget => @"FieldPlatformModule";
        public override string HelpContext => PermanentMagnetHelpContext;

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add(nameof(DeviceSettings), deviceSettings);
            regionManager.RequestNavigate(RegionNames.DeviceSettingsTabRegion, nameof(PermanentMagnetSettingsView),
                                          NavigationUtility.Callback, navigationParameters);
        }

        public override DeviceSettings Copy()
        {
            // The base copy creates the instance; the nominal field and display units are copied here.
            var copy = (PermanentMagnetSettings)base.Copy();
            copy.NominalFieldInTesla = NominalFieldInTesla;
            copy.DisplayFieldUnits = DisplayFieldUnits;
            return copy;
        }

        public override bool Equals(object other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (other.GetType() != GetType()) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals((PermanentMagnetSettings)other);
        }

        public override int GetHashCode()
        {
            // Uses the base hash only; equal settings also compare equal in the base, so the hash
            // stays consistent with Equals.
            return base.GetHashCode();
        }

        protected override DeviceSettings CreateNewSettings()
        {
            var userPrefieredFieldUnits = GetUserPreferredFieldUnits();
            return new PermanentMagnetSettings { DisplayFieldUnits = userPrefieredFieldUnits };
        }

        protected override ValidationResult Validate()
        {
            // The validator is built on first use and reused.
            return (validator ?? (validator = new PermanentMagnetSettingsValidator())).Validate(this);
        }

        protected override void FormatErrorForDisplay(ValidationFailure failure)
        {
            // A handler may supply the display error; null falls back to the base formatting.
            var displayError = FormatErrorForDisplayHandler?.Invoke(failure);
            if (displayError != null)
            {
                Errors?.Add(displayError);
                return;
            }

            base.FormatErrorForDisplay(failure);
        }

        private bool Equals(PermanentMagnetSettings other)
        {
            if (ReferenceEquals(null, other)) return false;
            return base.Equals(other) &&
                    (Name == other.Name && 
                    MLInfrastructure.MathHelper.AreEqual(NominalFieldInTesla, other.NominalFieldInTesla)
                    && DisplayFieldUnits == other.DisplayFieldUnits);
        }

        private FieldUnits GetUserPreferredFieldUnits()
        {
            // Resolved from the global container because these settings are created without
            // injection.
            return ((IUserPreferences)ContainerLocator.Container.Resolve(typeof(IUserPreferences))).PreferredFieldUnits;
        }
    }
}
