using MCSPlatformCommon.Settings; 
using MCSPlatformCommon.Drivers; 
using PrisaDex.MLInfrastructure.PrismExtensions; 
using Prism.Ioc; 
using Prism.Regions; 
using PrisaDex.MLInfrastructure.Interfaces; 
using PrisaDex.MLInfrastructure.Enums; 
using System.Runtime.Serialization; 
using PrisaDex.MLInfrastructure; 
using PrisaDex.MCSPlatform; 

namespace PrisaDex 
{ 
    /// <summary> 
    /// Defines settings for the LS-64x CVS. 
    /// </summary> 
    [DataContract(Namespace = "")] 
    public class Ls64XSettings : DeviceSettings 
    { 
        private const string PreferredRealInterface = "GPIB"; 
        private Ls64XModel model; 

        /// <summary> 
        /// Initializes a new instance of the <see cref="Ls64XSettings" /> class. 
        /// </summary> 
        public Ls64XSettings() 
        { 
            Name = "Ls64x"; 
            CommunicationLoggerName = "Ls64xCvsCommunicationLogger"; 
            // Both per-model settings objects must exist before Model is set, because setting
            // Model reads ActiveSettings.
            Ls643Settings = new Ls643Settings(); 
            Ls648Settings = new Ls648Settings(); 
            Model = Ls64XModel.Ls643; 
            // Assigned explicitly because Model's setter updates the signature only when the value
            // changes, and the default enum value may already equal Ls643.
            InstrumentSignature = ActiveSettings.InstrumentSignature; 

            GpibSettings gpibSettings = new GpibSettings 
            { 
                Address = 11, 
                Board = 0, 
                SecondaryAddress = null 
            }; 

            var serialSettings = new SerialSettings 
            { 
                Port = "ASRL3", 
                BaudRate = 57600, 
                DataBits = 7, 
                StopBits = Ivi.Visa.SerialStopBitsMode.One, 
                FlowControl = Ivi.Visa.SerialFlowControlModes.None, 
                Parity = Ivi.Visa.SerialParity.Odd, 
                TimeoutInMilliseconds = 15000, 
                CommunicationLoggerName = CommunicationLoggerName, 
                DisableSerialSettingsChanges = true 
            }; 

            var nativeSerialSettings = new NativeSerialSettings(serialSettings); 

            SupportedInterfaces.Add(gpibSettings); 
            SupportedInterfaces.Add(nativeSerialSettings); 
            // GPIB, native serial and VISA serial are all offered, but the initial selection is
            // the simulator.
            SupportedInterfaces.Add(serialSettings); 
            CurrentInterface = "Simulator"; 

            ApplyProgrammingModeAtFinish = false; 
            ProgrammingModeAtFinish = ProgrammingMode.Internal; 
            ApplyCurrentAtFinish = false; 
            CurrentAtFinish = 0.0; 
        } 

        /// <summary> 
        /// Gets or sets a value indicating whether the programming mode of the controller should be applied. 
        /// </summary> 
        public bool ApplyProgrammingMode 
        { 
            get { return ActiveSettings.ApplyProgrammingMode; } 
            set { ActiveSettings.ApplyProgrammingMode = value; } 
        } 

        /// <summary> 
        /// Gets or sets a value indicating whether the ramp segment use setting should be applied. 
        /// </summary> 
        public bool ApplyEnableRampSegments 
        { 
            get { return ActiveSettings.ApplyEnableRampSegments; } 
            set { ActiveSettings.ApplyEnableRampSegments = value; } 
        } 

        /// <summary> 
        /// Gets or sets a value indicating whether the current ramp rate should be applied. 
        /// </summary> 
        public bool ApplyOutputCurrentRampRateInAmpsPerSecond 
        { 
            get { return ActiveSettings.ApplyOutputCurrentRampRateInAmpsPerSecond; } 
            set { ActiveSettings.ApplyOutputCurrentRampRateInAmpsPerSecond = value; } 
        } 

        /// <summary> 
        /// Gets or sets a value indicating whether the output limits should be applied. 
        /// </summary> 
        public bool ApplyOutputLimits 
        { 
            get { return ActiveSettings.ApplyOutputLimits; } 
            set { ActiveSettings.ApplyOutputLimits = value; } 
        } 

        /// <summary> 
        /// Gets or sets the programming mode of the magnet controller, which determines how the controller sets the output/magnet current. 
        /// </summary> 
        public ProgrammingMode ProgrammingMode 
        { 
            get { return ActiveSettings.ProgrammingMode; } 
            set { ActiveSettings.ProgrammingMode = value; } 
        } 

        /// <inheritdoc /> 
        public override DriverCategory DriverCategory 
        { 
            get { return DriverCategory.PowerSupply; } 
        } 

        /// <summary> 
        /// Gets or sets the a value indicating whether the ramp segments for staged current ramping should be used. 
        /// </summary> 
        public bool EnableRampSegments 
        { 
            get { return ActiveSettings.EnableRampSegments; } 
            set { ActiveSettings.EnableRampSegments = value; } 
        } 

        /// <summary> 
        /// Gets the settings for the LS-643 power supply. 
        /// </summary> 
        [DataMember] 
        public Ls643Settings Ls643Settings { get; private set; } 

        /// <summary> 
        /// Gets the settings for the LS-648 power supply. 
        /// </summary> 
        [DataMember] 
        public Ls648Settings Ls648Settings { get; private set; } 

        /// <summary> 
        /// Gets or sets a value indicating whether to set the programming mode at finish. 
        /// </summary> 
        [DataMember] 
        public bool ApplyProgrammingModeAtFinish { get; set; } 

        /// <summary> 
        /// Gets or sets the programming mode at finish. 
        /// </summary> 
        [DataMember] 
        public ProgrammingMode ProgrammingModeAtFinish { get; set; } 

        /// <summary> 
        /// Gets or sets a value indicating whether to set the current at finish. 
        /// </summary> 
        [DataMember] 
        public bool ApplyCurrentAtFinish { get; set; } 

        /// <summary> 
        /// Gets or sets the current at finish in units of amperes. 
        /// </summary> 
        [DataMember] 
        public double CurrentAtFinish { get; set; } 

        /// <summary> 
        /// Gets or sets the model, which selects the power supply settings to use. 
        /// </summary> 
        [DataMember] 
        public Ls64XModel Model 
        { 
            // The power supply's signature changes based on the model, so when changing models, we need to update the signature. 
            get { return model; } 
            set 
            { 
                // The signature is refreshed only when the model actually changes, so it always
                // follows the active model's signature.
                if (SetProperty(ref model, value)) 
                { 
                    InstrumentSignature = ActiveSettings.InstrumentSignature; 
                } 
            } 
        } 

        /// <summary> 
        /// Gets or sets the the current limit in units of amperes. 
        /// </summary> 
        public double OutputCurrentLimitInAmps 
        { 
            get { return ActiveSettings.OutputCurrentLimitInAmps; } 
            set { ActiveSettings.OutputCurrentLimitInAmps = value; } 
        } 

        /// <summary> 
        /// Gets or sets the current ramp rate in units of amps per second.
        /// </summary> 
        public double OutputCurrentRampRateInAmpsPerSecond 
        { 
            get { return ActiveSettings.OutputCurrentRampRateInAmpsPerSecond; } 
            set { ActiveSettings.OutputCurrentRampRateInAmpsPerSecond = value; } 
        } 

        /// <summary> 
        /// Gets or sets the ramp rate limit in units of amps per second. 
        /// </summary> 
        public double OutputCurrentRampRateLimitInAmpsPerSecond 
        { 
            get { return ActiveSettings.OutputCurrentRampRateLimitInAmpsPerSecond; } 
            set { ActiveSettings.OutputCurrentRampRateLimitInAmpsPerSecond = value; } 
        } 

        /// <summary> 
        /// Gets the current (in amperes) at the corresponding ramp segment. 
        /// </summary> 
        public double[] RampSegmentCurrentsInAmps 
        { 
            get { return ActiveSettings.RampSegmentCurrentsInAmps; } 
        } 

        /// <summary> 
        /// Gets the current ramp rate (in amperes per second) at the ramp segment. 
        /// </summary> 
        public double[] RampSegmentRatesInAmpsPerSecond 
        { 
            get { return ActiveSettings.RampSegmentRatesInAmpsPerSecond; } 
        } 

        private MagnetPowerSupplySettings ActiveSettings 
        { 
            // The forwarding properties all read and write through this, so they act on whichever
            // model is currently selected.
            get { return GetModelSettings(); } 
        } 

        /// <summary> 
        /// Creates a copy of the current settings. 
        /// </summary> 
        /// <returns>The copy of the settings.</returns> 
        public override DeviceSettings Copy() 
        { 
            Ls64XSettings clone = (Ls64XSettings)base.Copy(); 
            // Model is set before the per-model settings are copied so that the clone's signature
            // follows the copied model.
            clone.Model = Model; 

            // CopyFrom fills the clone's own instances, because these properties are get-only and
            // cannot be reassigned.
            clone.Ls643Settings.CopyFrom(Ls643Settings); 
            clone.Ls648Settings.CopyFrom(Ls648Settings); 
            clone.ApplyProgrammingModeAtFinish = ApplyProgrammingModeAtFinish; 
            clone.ProgrammingModeAtFinish = ProgrammingModeAtFinish; 
            clone.ApplyCurrentAtFinish = ApplyCurrentAtFinish; 
            clone.CurrentAtFinish = CurrentAtFinish; 
            return clone; 
        } 

        /// <summary> 
        /// Determines whether the specified object is considered to be equal to this one, where considered to be equal means that every property value is equal. 
        /// </summary> 
        /// <param name="other">The object to be compared to this one.</param> 
        /// <returns>A value indicating whether the objects are equal.</returns> 
        public override bool Equals(object other) 
        { 
            Ls64XSettings settings = other as Ls64XSettings; 

            if (settings == null) 
            { 
                return false; 
            } 

            // The comparison covers both models' settings, not only the active one.
            // CurrentAtFinish is compared with MathHelper.AreEqual rather than ==.
            return base.Equals(settings) && 
                   Ls643Settings.Equals(settings.Ls643Settings) && 
                   Ls648Settings.Equals(settings.Ls648Settings) && 
                   Model == settings.Model && 
                   ApplyProgrammingModeAtFinish == settings.ApplyProgrammingModeAtFinish && 
                   ProgrammingModeAtFinish == settings.ProgrammingModeAtFinish && 
                   ApplyCurrentAtFinish == settings.ApplyCurrentAtFinish && 
                   MathHelper.AreEqual(CurrentAtFinish, settings.CurrentAtFinish); 
        } 

        /// <summary> 
        /// Serves as the default hash function.
        /// </summary> 
        /// <returns>A hash code for the current <see cref="object"/>.</returns> 
        public override int GetHashCode() 
        { 
            // Only the base fields are hashed, so settings that are equal here still produce equal
            // hash codes.
            return base.GetHashCode(); 
        } 

        /// <summary> 
        /// Gets the model settings. 
        /// </summary> 
        /// <returns>The model settings.</returns> 
        public MagnetPowerSupplySettings GetModelSettings() 
        { 
            switch (Model) 
            { 
                case Ls64XModel.Ls643: 
                    return Ls643Settings; 
                case Ls64XModel.Ls648: 
                    return Ls648Settings; 
                default: 
                    // Reached only for an enum value outside Ls643 and Ls648, for example one read
                    // from a settings file. Every property that forwards to ActiveSettings then
                    // throws as well.
                    throw new System.InvalidOperationException($"The model value, {Model}, is not recognized."); 
            } 
        } 

        /// <summary> 
        /// Notify that user wants to show settings. 
        /// </summary> 
        /// <param name="regionManager">The region manager.</param> 
        /// <param name="deviceSettings">The device settings.</param> 
        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings) 
        { 
            var logger = ContainerLocator.Container.Resolve<ILoggerFacade>(); 
            logger.Log("Show settings for LS-64X Magnet Power Supply", Category.Debug); 

            var navigationParameters = new NavigationParameters(); 
            navigationParameters.Add("DeviceSettings", deviceSettings); 

            // The settings view receives the settings through the "DeviceSettings" navigation
            // parameter.
            regionManager.RequestNavigate(RegionNames.DeviceSettingsTabRegion, "Ls64XSettingsView", NavigationUtility.Callback, navigationParameters); 
        } 

        /// <inheritdoc /> 
        protected override DeviceSettings CreateNewSettings() 
        { 
            return new Ls64XSettings(); 
        } 

        [OnDeserialized()] 
        private void OnDeserialized(StreamingContext context) 
        { 
            // Settings files with no interface recorded fall back to the simulator.
            if (CurrentInterface == null) 
            { 
                CurrentInterface = "Simulator"; 
            } 

            if (DefaultRealInterface == null) 
            { 
                // Prefer GPIB, but old settings files only have RS232 and USB settings 
                // so in those cases, prefer the current interface 
                DefaultRealInterface = CurrentInterface != "Simulator" ? CurrentInterface : PreferredRealInterface; 
            } 

            // In older versions, the signature was not based on the model, so the value in the settings file is 
            // not valid for the current model, so it is replaced with the signature of the active model 
            if (InstrumentSignature == "LSCI,64X") 
            { 
                // The stored signature is replaced only when it matches that exact legacy value.
                InstrumentSignature = ActiveSettings.InstrumentSignature; 
            } 
        } 
    } 
} 
