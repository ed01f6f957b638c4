using System;
using System.Runtime.Serialization;
using PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator;
using PrisaDex.MCSPlatform;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Ioc;
using Prism.Regions;
using MCSPlatformCommon.Settings;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// An empty namespace keeps the serialized element names free of a namespace prefix.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Ls737Settings : FieldControllerSettings, IVsmControllerConfiguration
    {
        public const string TeslameterName = "Zalsalix";

        /// <summary>
        /// Defaults are set in the constructor; DataContract deserialization does not run
        /// constructors, so OnDeserialized restores what a stored file may lack.
        /// </summary>
        public Ls737Settings()
        {
            Name = TeslameterName;
            // Default serial link: 921600 baud, 8 data bits, no parity, RTS/CTS flow control,
            // line-feed (10) termination, 5000 ms timeout.
            var nativeSerialSettings = new NativeSerialSettings(new SerialSettings()
            {
                BaudRate = 921600,
                DataBits = 8,
                StopBits = Ivi.Visa.SerialStopBitsMode.One,
                FlowControl = Ivi.Visa.SerialFlowControlModes.RtsCts,
                Parity = Ivi.Visa.SerialParity.None,
                Port = "ASRL6",
                TerminationCharacterEnabled = true,
                TerminationCharacter = 10,
                TimeoutInMilliseconds = 5000
            });
            SupportedInterfaces.Add(nativeSerialSettings);
            // A new settings object starts on the simulator instead of the serial port.
            CurrentInterface = Ls737DriverFactory.Simulator;
            CreateDefaultSettings();
            // Must run after the serial settings are added, because it only touches interfaces
            // already in the list.
            UpdateInterfaceSettingsPermissions();
        }

        public override string PlatformConfigurationTeslameterName => TeslameterName;

        #region Properties

        [DataMember]
        public string InstrumentName { get; set; }

        [DataMember]
        public string Log4NetLoggerNameForLogger { get; set; }

        [DataMember]
        public string Log4NetLoggerNameForCommunicationLogger { get; set; }

        [DataMember]
        public string Log4NetLoggerNameForMeasurementLogger { get; set; }

        [DataMember]
        public string Log4NetGoToFieldResultLoggerName { get; set; }

        [DataMember]
        public int CommunicationTimeoutMilliseconds { get; set; }

        [DataMember]
        public int PacketBufferSize { get; set; }

        [DataMember]
        public int LowLevelBufferSize { get; set; }

        [DataMember]
        public FieldUnits PreferredFieldUnits { get; set; }

        [DataMember]
        public int SecondsToFlagMpsMaxCurrent { get; set; }

        [DataMember]
        public SimulatorModeParams SimulatorModeParams { get; set; }

        [DataMember]
        public bool ThrowOnPacketCommunicationFailure { get; set; }

        [DataMember]
        public double MinimumSetpointInGauss { get; set; }

        [DataMember]
        public string FieldControllerConfigurationFileName { get; set; }

        [DataMember]
        public FieldRampParameters FieldRampParameters { get; set; }

        [DataMember]
        public bool UseAutomaticTimeConstant { get; set; }

        [DataMember]
        public double ExponentialTailRatio { get; set; }

        #endregion

        /// <summary>
        /// Every setting of this class is copied here, ThrowOnPacketCommunicationFailure included;
        /// Equals compares them all but ExponentialTailRatio and MinimumSetpointInGauss.
        /// </summary>
        public override DeviceSettings Copy()
        {
            var copiedObject = (Ls737Settings)base.Copy();
            copiedObject.Name = Name;
            copiedObject.CommunicationTimeoutMilliseconds = CommunicationTimeoutMilliseconds;
            copiedObject.ExponentialTailRatio = ExponentialTailRatio;
            // The ramp and simulator parameters are copied through their own Copy methods; both
            // must be non-null here or the call throws.
            copiedObject.FieldRampParameters = FieldRampParameters.Copy();
            copiedObject.FieldControllerConfigurationFileName = FieldControllerConfigurationFileName;
            copiedObject.InstrumentName = InstrumentName;
            copiedObject.Log4NetLoggerNameForLogger = Log4NetLoggerNameForLogger;
            copiedObject.Log4NetLoggerNameForCommunicationLogger = Log4NetLoggerNameForCommunicationLogger;
            copiedObject.Log4NetLoggerNameForMeasurementLogger = Log4NetLoggerNameForMeasurementLogger;
            copiedObject.Log4NetGoToFieldResultLoggerName = Log4NetGoToFieldResultLoggerName;
            copiedObject.LowLevelBufferSize = LowLevelBufferSize;
            copiedObject.MinimumSetpointInGauss = MinimumSetpointInGauss;
            copiedObject.PacketBufferSize = PacketBufferSize;
            copiedObject.SecondsToFlagMpsMaxCurrent = SecondsToFlagMpsMaxCurrent;
            copiedObject.ThrowOnPacketCommunicationFailure = ThrowOnPacketCommunicationFailure;
            copiedObject.UseAutomaticTimeConstant = UseAutomaticTimeConstant;
            copiedObject.PreferredFieldUnits = PreferredFieldUnits;
            copiedObject.SimulatorModeParams = SimulatorModeParams.Copy();

            return copiedObject;
        }

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
            logger.Log("Show settings for ZALSALIX", Category.Debug);

            var navigationParameters = new NavigationParameters { { "DeviceSettings", deviceSettings } };
            regionManager.RequestNavigate(RegionNames.DeviceSettingsTabRegion, "Ls737SettingsView", NavigationUtility.Callback, navigationParameters);
        }

        /// <summary>
        /// The hash comes from the base only, which keeps objects equal under Equals on the same
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Exact type match is required, so a subclass never equals an Ls737Settings.
        /// </summary>
        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }

            if (other.GetType() != GetType())
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Equals((Ls737Settings)other);
        }

        protected override DeviceSettings CreateNewSettings()
        {
            return new Ls737Settings();
        }

        private bool Equals(Ls737Settings other)
        {
            if (other == null)
            {
                return false;
            }

            return base.Equals(other) &
            Name == other.Name &&
            CommunicationTimeoutMilliseconds == other.CommunicationTimeoutMilliseconds &&
            ((object)FieldRampParameters).Equals(other.FieldRampParameters) &&
            FieldControllerConfigurationFileName == other.FieldControllerConfigurationFileName &&
            InstrumentName == other.InstrumentName &&
            Log4NetLoggerNameForLogger == other.Log4NetLoggerNameForLogger &&
            Log4NetLoggerNameForCommunicationLogger == other.Log4NetLoggerNameForCommunicationLogger &&
            Log4NetLoggerNameForMeasurementLogger == other.Log4NetLoggerNameForMeasurementLogger &&
            Log4NetGoToFieldResultLoggerName == other.Log4NetGoToFieldResultLoggerName &&
            LowLevelBufferSize == other.LowLevelBufferSize &&
            PacketBufferSize == other.PacketBufferSize &&
            SecondsToFlagMpsMaxCurrent == other.SecondsToFlagMpsMaxCurrent &&
            ThrowOnPacketCommunicationFailure == other.ThrowOnPacketCommunicationFailure &&
            UseAutomaticTimeConstant == other.UseAutomaticTimeConstant &&
            PreferredFieldUnits == other.PreferredFieldUnits &&
            SimulatorModeParams.Equals(other.SimulatorModeParams);
        }

        /// <summary>
        /// Default ramp time constants are 0.001 for Normal and Fast and 0.4 for NoOvershoot, all
        /// with Alpha 5.
        /// </summary>
        private void CreateDefaultSettings()
        {
            CommunicationTimeoutMilliseconds = 60000;
            ExponentialTailRatio = 0.05;
            FieldRampParameters = new FieldRampParameters()
            {
                { FieldRampMode.Normal, new FieldRampParameter() { Alpha = 5, TimeConstant = 0.001 } },
                { FieldRampMode.Fast, new FieldRampParameter() { Alpha = 5, TimeConstant = 0.001 } },
                { FieldRampMode.NoOvershoot, new FieldRampParameter() { Alpha = 5, TimeConstant = 0.4 } }
            };
            FieldControllerConfigurationFileName = "Zalsalix EM4-CSB LS643 Gap1.json";
            InstrumentName = "PrisaDex737";
            Log4NetLoggerNameForLogger = "Logger";
            Log4NetLoggerNameForCommunicationLogger = "VsmControllerCommunicationLogger";
            Log4NetLoggerNameForMeasurementLogger = "VsmControllerMeasurementLogger";
            Log4NetGoToFieldResultLoggerName = "GoToFieldResultLogger";
            // 655360 is 640 × 1024.
            LowLevelBufferSize = 655360;
            MinimumSetpointInGauss = 0.00001;
            PacketBufferSize = 12000;
            SecondsToFlagMpsMaxCurrent = 10;
            UseAutomaticTimeConstant = false;
            PreferredFieldUnits = FieldUnits.Gauss;
            SimulatorModeParams = new SimulatorModeParams()
            {
                FieldControlErrorOnGoToTarget = FieldControlError.None,
                FieldNoiseInGauss = 0.1,
                FieldLagInSeconds = 0.15,
                NoProbe = false,
                ProgramVoltage = 2,
                SaturationFieldInGauss = 5000,
                StartupFieldMode = FieldMode.Disabled,
                StartupFieldRange = 1,
                StartupFieldRangeMode = FieldRangeMode.Auto,
                StartupSetpointInGauss = 0,
            };
        }

        /// <summary>
        /// The user may change only the timeout of a native serial interface; termination, serial
        /// parameters and connection test stay locked.
        /// </summary>
        private void UpdateInterfaceSettingsPermissions()
        {
            foreach (var interfaceSetting in SupportedInterfaces)
            {
                if (interfaceSetting is NativeSerialSettings nativeSerialSettings)
                {
                    nativeSerialSettings.DisableTerminationSettingsChanges = true;
                    nativeSerialSettings.DisableTimeoutSettingsChanges = false;
                    nativeSerialSettings.DisableSerialSettingsChanges = true;
                    nativeSerialSettings.DisableTestConnection = true;
                }
            }
        }

        /// <summary>
        /// Stored settings without the simulator or ramp parameters get their defaults here, since
        /// the constructor does not run; permissions are reapplied because they are not
        /// DataMembers.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (SimulatorModeParams == null)
            {
                SimulatorModeParams = SimulatorModeParams.Default;
            }

            if (FieldRampParameters == null)
            {
                FieldRampParameters = FieldRampParameters.Default;
            }

            // A file with no current interface falls back to the simulator.
            if (CurrentInterface == null)
            {
                CurrentInterface = Ls737DriverFactory.Simulator;
            }

            UpdateInterfaceSettingsPermissions();
        }
    }
}
