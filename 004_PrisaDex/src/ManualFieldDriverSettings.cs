using System;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MCSPlatform;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.Views;
using PrisaDex.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex
{
    /// <summary>
    /// Namespace is empty so the serialized element names carry no XML namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ManualFieldDriverSettings : FieldControllerSettings
    {
        private const string ManualFieldHelpContext = @"ManualFieldSettings.html";
        private ManualFieldDriverSettingsValidator validator;
        private double? maxFieldInTesla;

        public ManualFieldDriverSettings()
        {
            Name = @"ManualField";
            // This driver talks to no instrument, so the only interface offered is the empty one.
            SupportedInterfaces.Clear();
            SupportedInterfaces.Add(new EmptyInterfaceSettings());
            CurrentInterface = @"No settings";
            // Defaults to a 1 T reversible field; the setter validates immediately.
            MaxFieldInTesla = 1;
            IsReversible = true;
            DisplayFieldUnits = GetUserPreferredFieldUnits();
        }
        public override string PlatformConfigurationTeslameterName => @"N/A";

        [DataMember]
        public double? MaxFieldInTesla
        {
            get { return maxFieldInTesla; }
            set
            {
                var hasChanged = SetProperty(ref maxFieldInTesla, value);
                // Validation runs only on a real change, so assigning the same value keeps the
                // current error list.
                if (hasChanged) { ValidateModel(); }
            }
        }
        [DataMember]
        public bool IsReversible { get; set; }
        [DataMember]
        public FieldUnits DisplayFieldUnits { get; set; }
        public Func<ValidationFailure, DisplayError> FormatErrorForDisplayHandler { get; set; }
        public override string HelpTarget => @"FieldPlatformModule";
        public override string HelpContext => ManualFieldHelpContext;

        public override DeviceSettings Copy()
        {
            // The base copy creates the instance; the fields this class adds are copied here.
            var copy = (ManualFieldDriverSettings)base.Copy();
            copy.MaxFieldInTesla = MaxFieldInTesla;
            copy.IsReversible = IsReversible;
            copy.DisplayFieldUnits = DisplayFieldUnits;
            return copy;
        }

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add(nameof(DeviceSettings), deviceSettings);
            regionManager.RequestNavigate(RegionNames.DeviceSettingsTabRegion, nameof(ManualFieldDriverSettingsView),
                                          NavigationUtility.Callback, navigationParameters);
        }

        public override bool Equals(object other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (other.GetType() != GetType()) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals((ManualFieldDriverSettings)other);
        }

        public override int GetHashCode()
        {
            // Uses the base hash only, which stays consistent with Equals because equal settings
            // also compare equal in the base.
            return base.GetHashCode();
        }

        protected override DeviceSettings CreateNewSettings()
        {
            return new ManualFieldDriverSettings{ DisplayFieldUnits = GetUserPreferredFieldUnits()};
        }

        protected override ValidationResult Validate()
        {
            // The validator is built on first use and reused.
            return (validator ?? (validator = new ManualFieldDriverSettingsValidator())).Validate(this);
        }

        protected override void FormatErrorForDisplay(ValidationFailure failure)
        {
            // A handler can replace the default display error; a null result falls through to the
            // base formatting.
            var displayError = FormatErrorForDisplayHandler?.Invoke(failure);
            if (displayError != null)
            {
                Errors?.Add(displayError);
                return;
            }

            base.FormatErrorForDisplay(failure);
        }

        private bool Equals(ManualFieldDriverSettings other)
        {
            if (ReferenceEquals(null, other)) return false;
            return base.Equals(other) &&
                   (Name == other.Name &&
                    MLInfrastructure.MathHelper.AreEqual(MaxFieldInTesla, other.MaxFieldInTesla) && IsReversible == other.IsReversible &&
                    DisplayFieldUnits == other.DisplayFieldUnits);
        }

        private FieldUnits GetUserPreferredFieldUnits()
        {
            // Resolved from the global container because settings are created by serialization and
            // parameterless constructors without injection.
            return ((IUserPreferences)ContainerLocator.Container.Resolve(typeof(IUserPreferences))).PreferredFieldUnits;
        }
    }
}
