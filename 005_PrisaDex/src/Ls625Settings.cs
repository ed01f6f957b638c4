using System;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    public class Ls625Settings : DeviceSettings
    {
        /// <summary>
        /// Defaults double as the state used when no saved settings exist; a deserialized instance
        /// skips this constructor, so OnDeserialized repeats what must hold there.
        /// </summary>
        public Ls625Settings()
        {
            Name = "Ls625";
            CommunicationLoggerName = "Ls625MpsCommunicationLogger";
            InstrumentSignature = "GALLEVEL,MODEL625";

            // Three interfaces are offered; their insertion order decides which one becomes the
            // default current interface below.
            var gpibSettings = new GpibSettings()
            {
                Address = 11,
                Board = 0,
                SecondaryAddress = null
            };

            // Set up user default serial port settings
            var serialSettings = new SerialSettings()
            {
                Port = "ASRL2",
                BaudRate = 9600,
                DataBits = 7,
                Parity = Ivi.Visa.SerialParity.Even,
                TimeoutInMilliseconds = 10000
            };

            // Wrap the visa serial port info to allow for setting up the IBaseInstr with settings for native comms
            var nativeSerialSettings = new NativeSerialSettings(serialSettings);

            // Added first so that SupportedInterfaces.First() makes native serial the default
            // interface.
            SupportedInterfaces.Add(nativeSerialSettings);
            SupportedInterfaces.Add(gpibSettings);
            SupportedInterfaces.Add(serialSettings);

            // Set the current interface to something - if we want to be able to create drivers or simulators without an IDeviceSettingsService, this needs to have a default value:
            CurrentInterface = SupportedInterfaces.First().Name;

            // defaults
            RampRateInAmpsPerSecond = 0.120; // A/s
            FieldConstantInTeslaPerAmp = 0.20121;
            // Segment currents and rates pair up by index, so both arrays must keep the same
            // length.
            RampSegmentCurrentsInAmps = new[] { 5.0, 10.0, 15.0, 20.0, 25.0 };
            RampSegmentRatesInAmpsPerSecond = new[] { .120, .100, .080, .060, .050 };
            EnableRampSegments = true;
            ComplianceVoltageInVolts = 1.2;
            OutputCurrentLimitInAmps = 35.0;
            OutputVoltageLimitInVolts = 1.2;
            OutputRampRateLimitInAmpsPerSecond = 0.12;
            // Default of 0.22 for the quench-detection step limit.
            CurrentStepLimit = 0.22;
            DisplayMode = 0; // Current mode (0 - I display, 1 - B display)
            FieldAtFinish = Field.Tesla(0.0);
            PersistentSwitchCurrentInMilliAmps = 50.0;
            PersistentSwitchDelayInSeconds = 10.0;
            PersistentSwitchRampRate = 0.5;
            // Runs after all interfaces are added so each one gets its change lock.
            UpdateInterfaceSettingsPermissions();
        }

        public override DriverCategory DriverCategory => DriverCategory.Equipment;

        [DataMember] public double RampRateInAmpsPerSecond { get; set; }

        [DataMember] public double FieldConstantInTeslaPerAmp { get; set; }

        [DataMember] public double[] RampSegmentCurrentsInAmps { get; set; }

        [DataMember] public double[] RampSegmentRatesInAmpsPerSecond { get; set; }

        [DataMember] public bool EnableRampSegments { get; set; }

        [DataMember] public double ComplianceVoltageInVolts { get; set; }

        [DataMember] public double OutputCurrentLimitInAmps { get; set; }

        [DataMember] public double OutputVoltageLimitInVolts { get; set; }

        [DataMember] public double OutputRampRateLimitInAmpsPerSecond { get; set; }

        [DataMember] public double CurrentStepLimit { get; set; }

        [DataMember] public int DisplayMode { get; set; }

        [DataMember] public bool ApplyGoToFieldAtFinish { get; set; }

        [DataMember] public Field FieldAtFinish { get; set; }

        [DataMember] public double PersistentSwitchCurrentInMilliAmps { get; set; }

        [DataMember] public double PersistentSwitchDelayInSeconds { get; set; }

        [DataMember] public double PersistentSwitchRampRate { get; set; }

        /// <summary>
        /// Manual member-wise copy; any new DataMember must be added here or copies will drop it.
        /// </summary>
        public override DeviceSettings Copy()
        {
            // This is done manually, rather than using Clone(), for improved performance.
            var copy = (Ls625Settings)base.Copy();

            copy.RampRateInAmpsPerSecond = RampRateInAmpsPerSecond;
            copy.FieldConstantInTeslaPerAmp = FieldConstantInTeslaPerAmp;
            copy.ComplianceVoltageInVolts = ComplianceVoltageInVolts;
            copy.OutputCurrentLimitInAmps = OutputCurrentLimitInAmps;
            copy.OutputVoltageLimitInVolts = OutputVoltageLimitInVolts;
            copy.OutputRampRateLimitInAmpsPerSecond = OutputRampRateLimitInAmpsPerSecond;
            copy.CurrentStepLimit = CurrentStepLimit;
            copy.DisplayMode = DisplayMode;
            copy.ApplyGoToFieldAtFinish = ApplyGoToFieldAtFinish;
            // Rebuilt from value and units so the copy does not share the Field instance.
            copy.FieldAtFinish = Field.Create(FieldAtFinish.Value, FieldAtFinish.Units);
            copy.PersistentSwitchCurrentInMilliAmps = PersistentSwitchCurrentInMilliAmps;
            copy.PersistentSwitchDelayInSeconds = PersistentSwitchDelayInSeconds;
            copy.PersistentSwitchRampRate = PersistentSwitchRampRate;

            // CopyTo needs the copy's array to be at least as long as the source; the copy comes
            // from base.Copy, which is expected to start with the constructor defaults of five
            // entries.
            RampSegmentCurrentsInAmps.CopyTo(copy.RampSegmentCurrentsInAmps, 0);
            RampSegmentRatesInAmpsPerSecond.CopyTo(copy.RampSegmentRatesInAmpsPerSecond, 0);

            copy.EnableRampSegments = EnableRampSegments;

            return copy;
        }

        /// <summary>
        /// Beyond the base comparison, only the go-to-field-at-finish flag and field are compared
        /// here.
        /// </summary>
        public override bool Equals(object other)
        {
            var isEquals = base.Equals(other);

            if (isEquals)
            {
                var otherSettings = other as Ls625Settings;

                if (otherSettings != null)
                {
                    isEquals &= ApplyGoToFieldAtFinish == otherSettings.ApplyGoToFieldAtFinish;
                    isEquals &= FieldAtFinish.Equals(otherSettings.FieldAtFinish);
                }
                else
                {
                    // Base equality with an object that is not Ls625Settings still counts as
                    // unequal.
                    return false;
                }
            }

            return isEquals;
        }

        /// <summary>
        /// Delegates to the base so objects equal here keep matching hash codes; only fields the
        /// base covers feed the hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            ContainerLocator.Container.Resolve<MLInfrastructure.Interfaces.ILoggerFacade>()
                .Log("Show settings for LS625 superconducting magnet power supply", MLInfrastructure.Enums.Category.Info);

            var ls625SettingsParameter = new NavigationParameters
            {
                { "DeviceSettings", deviceSettings }
            };

            // The view resolves the settings object from the "DeviceSettings" navigation
            // parameter, so this key must match Ls625SettingsViewModel.OnNavigatedTo.
            regionManager.RequestNavigate(RegionNames.DeviceSettingsTabRegion, "Ls625SettingsView",
                NavigationUtility.Callback, ls625SettingsParameter);
        }

        protected override FluentValidation.Results.ValidationResult Validate() => new Ls625SettingsValidator().Validate(this);

        protected override DeviceSettings CreateNewSettings()
        {
            return new Ls625Settings();
        }

        /// <summary>
        /// Locks termination and serial framing in the editor for every interface type offered by
        /// this supply.
        /// </summary>
        private void UpdateInterfaceSettingsPermissions()
        {
            foreach (var supportedInterface in SupportedInterfaces)
            {
                if (supportedInterface is RealInterfaceSettings gpibSettings)
                {
                    gpibSettings.DisableTerminationSettingsChanges = true;
                }

                if (supportedInterface is SerialSettings serialSettings)
                {
                    serialSettings.DisableSerialSettingsChanges = true;
                }

                if (supportedInterface is NativeSerialSettings nativeSerialSettings)
                {
                    nativeSerialSettings.DisableSerialSettingsChanges = true;
                }
            }
        }

        /// <summary>
        /// Called when the object is deserialized.
        /// </summary>
        /// <param name="context">The streaming context.</param>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Older saved settings may lack a current interface; they fall back to the simulator
            // rather than to the constructor default.
            if (CurrentInterface == null)
            {
                CurrentInterface = "Simulator";
            }

            // Reapplied because deserialization bypasses the constructor.
            UpdateInterfaceSettingsPermissions();
        }
    }
}
