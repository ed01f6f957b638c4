namespace PrisaDex
{
    using FluentValidation.Results;
    using MCSPlatform;
    using MCSPlatformCommon.Interfaces;
    using MCSPlatformCommon.Settings;
    using MLInfrastructure;
    using MLInfrastructure.Enums;
    using MLInfrastructure.PrismExtensions;
    using Prism.Ioc;
    using Prism.Regions;
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public class PermanentMagnetSettings : FieldControllerSettings
    {
        private const string PermMagHelpContext = "PermMagnetSettings.html";
        private PermanentMagnetSettingsValidator validator;
        private double? nominalFieldInTesla;

        public PermanentMagnetSettings()
        {
            this.Name = "PermanentMagnet";
            // Clears the interface list from the base settings, so only the permanent-magnet
            // interface can be chosen.
            this.SupportedInterfaces.Clear();
            this.SupportedInterfaces.Add(new PermanentMagnetRealInterfaceSettings());
            this.CurrentInterface = "Permanent magnet";
            this.NominalFieldInTesla = 1.0;
            this.IsReversible = true;
            // Resolves IUserPreferences from the Prism container, so building these settings needs
            // the container to be initialized.
            this.DisplayFieldUnits = this.GetUserPreferredFieldUnits();
        }

        public override string PlatformConfigurationTeslameterName => "PermanentMagnet";

        [DataMember]
        public double? NominalFieldInTesla
        {
            get => this.nominalFieldInTesla;
            set
            {
                if (this.SetProperty(ref this.nominalFieldInTesla, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public bool IsReversible { get; set; }

        [DataMember]
        public FieldUnits DisplayFieldUnits { get; set; }

        public Func<ValidationFailure, DisplayError> FormatErrorForDisplayHandler { get; set; }

        public override string HelpTarget => PermanentMagnetDriver.HelpTarget;

        public override string HelpContext => PermMagHelpContext;

        /// <summary>
        /// The base Copy creates the instance through CreateNewSettings, so the cast holds; the
        /// three own fields are then copied on top.
        /// </summary>
        public override DeviceSettings Copy()
        {
            PermanentMagnetSettings other = (PermanentMagnetSettings)base.Copy();

            other.NominalFieldInTesla = this.NominalFieldInTesla;
            other.IsReversible = this.IsReversible;
            other.DisplayFieldUnits = this.DisplayFieldUnits;
            return other;
        }

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            NavigationParameters navigationParameters = new NavigationParameters
            {
                { "DeviceSettings", deviceSettings }
            };
            regionManager.RequestNavigate(RegionNames.DeviceSettingsTabRegion, "PermanentMagnetSettingsView", NavigationUtility.Callback, navigationParameters);
        }

#pragma warning disable CS0108 // Member hides inherited member
        public override bool Equals(object other)
#pragma warning restore CS0108 // Member hides inherited member
        {
            if (other == null)
            {
                return false;
            }

            // The exact type must match, so a derived settings type is never Equal to this one.
            if (other.GetType() != this.GetType())
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return this.Equals((PermanentMagnetSettings)other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        protected override DeviceSettings CreateNewSettings()
        {
            return new PermanentMagnetSettings();
        }

        protected override FluentValidation.Results.ValidationResult Validate()
        {
            // Created lazily because the ValidateModel call from the constructor's
            // NominalFieldInTesla setter arrives before any field initializer would have run.
            if (this.validator == null)
            {
                this.validator = new PermanentMagnetSettingsValidator();
            }

            return this.validator.Validate(this);
        }

        protected override void FormatErrorForDisplay(ValidationFailure failure)
        {
            DisplayError displayError = this.FormatErrorForDisplayHandler?.Invoke(failure);
            if (displayError != null)
            {
                // A DisplayError from the handler replaces the base formatting. If Errors is null,
                // the error is dropped.
                this.Errors?.Add(displayError);
            }
            else
            {
                base.FormatErrorForDisplay(failure);
            }
        }

        private bool Equals(PermanentMagnetSettings other)
        {
            if (other == null)
            {
                return false;
            }

            // The non-short-circuit & runs base.Equals even when the local fields differ; null
            // nominal fields are compared by MathHelper.AreEqual.
            return base.Equals(other) &
                ((this.Name == other.Name)
                && MathHelper.AreEqual(this.NominalFieldInTesla, other.NominalFieldInTesla)
                && (this.IsReversible == other.IsReversible)
                && (this.DisplayFieldUnits == other.DisplayFieldUnits));
        }

        private FieldUnits GetUserPreferredFieldUnits()
        {
            IUserPreferences userPreferences = (IUserPreferences)ContainerLocator.Container.Resolve(typeof(IUserPreferences));
            return userPreferences.PreferredFieldUnits;
        }

        /// <summary>
        /// Saved settings without a nominal field load with the 1 T default, since the
        /// constructor's values are not applied during deserialization.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            if (!this.NominalFieldInTesla.HasValue)
            {
                this.NominalFieldInTesla = 1.0;
            }
        }
    }
}
