using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation.Results;
using Ivi.Visa;
using PrisaDex.MCSPlatform;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Regions;
using Field = PrisaDex.MLInfrastructure.Field;

namespace PrisaDex
{
    /// <summary>
    /// Serialized with DataContractSerializer, which does not run the constructor or field
    /// initializers on load. OnDeserialized is therefore the only place where defaults can be
    /// restored for members that are missing or zero in an older file.
    /// </summary>
    [DataContract(Namespace = "")]
    public class F71TeslameterSettings : FieldControllerSettings
    {
        #region Public Properties/Fields
        public const string DriverName = "F71Teslameter";
        public const string F71Signature = "F71";
        public const string F41Signature = "F41";

        public override string PlatformConfigurationTeslameterName => F71Signature;

        /// <summary>
        /// Stored in gauss, shown in the current FieldUnits. For example, setting 1 T stores 10000,
        /// and reading it with FieldUnits in tesla gives 1 T back. A later change of FieldUnits
        /// changes only how the value is shown.
        /// </summary>
        public Field CustomMaxFieldSetpoint
        {
            get => Field.Gauss(CustomMaxFieldSetpointInGauss).ConvertTo(FieldUnits);
            set => CustomMaxFieldSetpointInGauss = value.ConvertTo(FieldUnits.Gauss).Value;
        }

        [DataMember]
        public FieldUnits FieldUnits { get; set; }
        [DataMember]
        public bool ApplyFieldUnits { get; set; }
        [DataMember]
        public MeasurementMode MeasurementMode { get; set; }
        [DataMember]
        public bool ApplyMeasurementMode { get; set; }
        [DataMember]
        public bool ApplyAutoRangeEnabled { get; set; }
        [DataMember]
        public bool AutoRangeEnabled { get; set; }
        [DataMember]
        public Field MeasurementRange { get; set; }
        [DataMember]
        public bool ApplyMeasurementRange { get; set; }
        [DataMember]
        public Field RelativeBaseline { get; set; }
        [DataMember]
        public bool ApplyRelativeBaseline { get; set; }
        [DataMember]
        public TemperatureCompensationSource TemperatureCompensationSource { get; set; }
        [DataMember]
        public bool ApplyTemperatureCompensationSource { get; set; }
        [DataMember]
        public double ManualCompensationTemperatureInCelsius { get; set; }
        [DataMember]
        public bool ApplyManualCompensationTemperature { get; set; }
        [DataMember]
        public bool CryogenicOperationEnabled { get; set; }
        [DataMember]
        public bool ApplyCryogenicOperationEnabled { get; set; }
        [DataMember]
        public bool FrequencyCompensationEnabled { get; set; }
        [DataMember]
        public bool ApplyFrequencyCompensationEnabled { get; set; }


        [DataMember]
        public bool HighFrequencyModeFilterEnabled { get; set; }
        [DataMember]
        public bool ApplyHighFrequencyModeFilterEnabled { get; set; }
        [DataMember]
        public FilterType HighFrequencyModeFilterType { get; set; }
        [DataMember]
        public bool ApplyHighFrequencyModeFilterType { get; set; }
        [DataMember]
        public double LowPassFilterCutoffFrequency { get; set; }
        [DataMember]
        public bool ApplyLowPassFilterCutoffFrequency { get; set; }
        [DataMember]
        public double HighPassFilterCutoffFrequency { get; set; }
        [DataMember]
        public bool ApplyHighPassFilterCutoffFrequency { get; set; }
        [DataMember]
        public double BandPassFilterCenterFrequency { get; set; }
        [DataMember]
        public bool ApplyBandPassFilterCenterFrequency { get; set; }


        [DataMember]
        public FieldMode FieldMode { get; set; }
        [DataMember]
        public bool ApplyFieldMode { get; set; }
        [DataMember]
        public int AveragingWindow { get; set; }
        [DataMember]
        public bool ApplyAveragingWindow { get; set; }
        [DataMember]
        public double CustomGain { get; set; }
        [DataMember]
        public bool ApplyCustomGain { get; set; }
        [DataMember]
        public double CustomIntegral { get; set; }
        [DataMember]
        public bool ApplyCustomIntegral { get; set; }
        [DataMember]
        public double VoltageLimitInVolts { get; set; }
        [DataMember]
        public bool ApplyVoltageLimit { get; set; }
        [DataMember]
        public double SlewRateInVoltsPerSecond { get; set; }
        [DataMember]
        public bool ApplySlewRate { get; set; }
        [DataMember]
        [System.Obsolete]
        public double RampRateInUnitsPerSecond { get; set; }
        [DataMember]
        public Field RampRate { get; set; }
        [DataMember]
        public bool ApplyRampRate { get; set; }
        [DataMember]
        public FieldControlMode FieldControlMode { get; set; }
        [DataMember]
        public bool ApplyFieldControlMode { get; set; }
        [DataMember]
        public int TimeConstantInMilliseconds { get; set; }


        [DataMember]
        public bool ApplyAnalogOutputSource { get; set; }
        [DataMember]
        public AnalogOutputSource AnalogOutputSource { get; set; }
        [DataMember]
        public bool ApplyAnalogOutputScaleFactor { get; set; }
        [DataMember]
        public double AnalogOutputScaleFactor { get; set; }
        [DataMember]
        public bool ApplyAnalogOutputBaseline { get; set; }
        [DataMember]
        public Field AnalogOutputBaseline { get; set; }


        [DataMember]
        public bool ApplyDigitalInput1Function { get; set; }
        [DataMember]
        public DigitalInputFunction DigitalInput1Function { get; set; }
        [DataMember]
        public bool ApplyDigitalInput2Function { get; set; }
        [DataMember]
        public DigitalInputFunction DigitalInput2Function { get; set; }
        [DataMember]
        public bool ApplyDigitalOutput1Function { get; set; }
        [DataMember]
        public DigitalOutputFunction DigitalOutput1Function { get; set; }
        [DataMember]
        public bool ApplyDigitalOutput2Function { get; set; }
        [DataMember]
        public DigitalOutputFunction DigitalOutput2Function { get; set; }


        [DataMember]
        public bool ApplyQualifierEnabled { get; set; }
        [DataMember]
        public bool QualifierEnabled { get; set; }
        [DataMember]
        public bool ApplyQualifierThreshold { get; set; }
        [DataMember]
        public QualifierThreshold QualifierThreshold { get; set; }
        [DataMember]
        public bool ApplyQualifierLatchEnabled { get; set; }
        [DataMember]
        public bool QualifierLatchEnabled { get; set; }


        [DataMember]
        public FieldSettleCriteria FieldSettleCriteria
        {
            get => fieldSettleCriteria;
            // The old criteria object is detached from ChildModels and from its error handler
            // before the new one is attached. Otherwise the replaced object would keep raising
            // ErrorsChanged on this model and stay in the child list.
            private set
            {
                if (fieldSettleCriteria != null)
                {
                    if (ChildModels.Contains(fieldSettleCriteria))
                    {
                        ChildModels.Remove(fieldSettleCriteria);
                    }
                    Utilities.RemoveWeakDataErrorInfoChangedHandler(fieldSettleCriteria, FieldSettleCriteria_ErrorsChanged);
                }
                fieldSettleCriteria = value;
                if (fieldSettleCriteria != null)
                {
                    ChildModels.Add(value);
                    Utilities.AddWeakDataErrorInfoChangedHandler(fieldSettleCriteria, FieldSettleCriteria_ErrorsChanged);
                }
                // Revalidates at once, because a new criteria object can change whether the whole
                // model has errors.
                ValidateModel();
            }
        }

        [DataMember]
        public bool ApplyEnableFieldControlOnConnect { get; set; }
        [DataMember]
        public bool EnableFieldControlOnConnect { get; set; }

        [DataMember]
        public bool ApplyFieldAtFinish { get; set; }
        [DataMember]
        public Field FieldAtFinish { get; set; }


        public Field QualifierLowerThresholdField => QualifierThreshold?.LowerThresholdField;
        public Field QualifierUpperThresholdField => QualifierThreshold?.UpperThresholdField;


        public override string HelpTarget => "F71TeslameterDriverModule";
        public override string HelpContext => F71SettingsHelpContext;


        /// <summary>
        /// Navigation passes the device settings under the key "DeviceSettings". The view must read
        /// that same key.
        /// </summary>
        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            ContainerLocator.Container.Resolve<ILoggerFacade>().Log("Show settings for the F71 Teslameter");

            var navigationParameters = new NavigationParameters { { "DeviceSettings", deviceSettings } };

            regionManager.RequestNavigate(RegionNames.DeviceSettingsTabRegion, "F71TeslameterSettingsView", NavigationUtility.Callback, navigationParameters);
        }

        /// <summary>
        /// QualifierThreshold and FieldSettleCriteria are copied into new instances. Field values
        /// and all other members are assigned directly, so the copy holds the same Field
        /// references.
        /// </summary>
        public override DeviceSettings Copy()
        {
            var fcc = (F71TeslameterSettings)base.Copy();
            fcc.FieldUnits = FieldUnits;
            fcc.ApplyFieldUnits = ApplyFieldUnits;

            fcc.MeasurementMode = MeasurementMode;
            fcc.ApplyMeasurementMode = ApplyMeasurementMode;

            fcc.AveragingWindow = AveragingWindow;
            fcc.ApplyAveragingWindow = ApplyAveragingWindow;

            fcc.ApplyAutoRangeEnabled = ApplyAutoRangeEnabled;
            fcc.AutoRangeEnabled = AutoRangeEnabled;

            fcc.MeasurementRange = MeasurementRange;
            fcc.ApplyMeasurementRange = ApplyMeasurementRange;

            fcc.RelativeBaseline = RelativeBaseline;
            fcc.ApplyRelativeBaseline = ApplyRelativeBaseline;

            fcc.TemperatureCompensationSource = TemperatureCompensationSource;
            fcc.ApplyTemperatureCompensationSource = ApplyTemperatureCompensationSource;

            fcc.ManualCompensationTemperatureInCelsius = ManualCompensationTemperatureInCelsius;
            fcc.ApplyManualCompensationTemperature = ApplyManualCompensationTemperature;

            fcc.CryogenicOperationEnabled = CryogenicOperationEnabled;
            fcc.ApplyCryogenicOperationEnabled = ApplyCryogenicOperationEnabled;

            fcc.FrequencyCompensationEnabled = FrequencyCompensationEnabled;
            fcc.ApplyFrequencyCompensationEnabled = ApplyFrequencyCompensationEnabled;

            fcc.IsCustomConfiguration = IsCustomConfiguration;

            fcc.FieldMode = FieldMode;
            fcc.ApplyFieldMode = ApplyFieldMode;

            fcc.CustomGain = CustomGain;
            fcc.ApplyCustomGain = ApplyCustomGain;

            fcc.CustomIntegral = CustomIntegral;
            fcc.ApplyCustomIntegral = ApplyCustomIntegral;

            fcc.VoltageLimitInVolts = VoltageLimitInVolts;
            fcc.ApplyVoltageLimit = ApplyVoltageLimit;

            fcc.SlewRateInVoltsPerSecond = SlewRateInVoltsPerSecond;
            fcc.ApplySlewRate = ApplySlewRate;

            fcc.RampRate = RampRate;
            fcc.ApplyRampRate = ApplyRampRate;

            fcc.FieldControlMode = FieldControlMode;
            fcc.ApplyFieldControlMode = ApplyFieldControlMode;

            fcc.TimeConstantInMilliseconds = TimeConstantInMilliseconds;

            fcc.IdQuery = IdQuery;
            fcc.InstrumentSignature = InstrumentSignature;

            fcc.AnalogOutputSource = AnalogOutputSource;
            fcc.ApplyAnalogOutputSource = ApplyAnalogOutputSource;

            fcc.AnalogOutputScaleFactor = AnalogOutputScaleFactor;
            fcc.ApplyAnalogOutputScaleFactor = ApplyAnalogOutputScaleFactor;

            fcc.AnalogOutputBaseline = AnalogOutputBaseline;
            fcc.ApplyAnalogOutputBaseline = ApplyAnalogOutputBaseline;

            fcc.DigitalInput1Function = DigitalInput1Function;
            fcc.ApplyDigitalInput1Function = ApplyDigitalInput1Function;

            fcc.DigitalInput2Function = DigitalInput2Function;
            fcc.ApplyDigitalInput2Function = ApplyDigitalInput2Function;

            fcc.DigitalOutput1Function = DigitalOutput1Function;
            fcc.ApplyDigitalOutput1Function = ApplyDigitalOutput1Function;

            fcc.DigitalOutput2Function = DigitalOutput2Function;
            fcc.ApplyDigitalOutput2Function = ApplyDigitalOutput2Function;

            fcc.HighFrequencyModeFilterEnabled = HighFrequencyModeFilterEnabled;
            fcc.ApplyHighFrequencyModeFilterEnabled = ApplyHighFrequencyModeFilterEnabled;

            fcc.HighFrequencyModeFilterType = HighFrequencyModeFilterType;
            fcc.ApplyHighFrequencyModeFilterType = ApplyHighFrequencyModeFilterType;

            fcc.LowPassFilterCutoffFrequency = LowPassFilterCutoffFrequency;
            fcc.ApplyLowPassFilterCutoffFrequency = ApplyLowPassFilterCutoffFrequency;

            fcc.HighPassFilterCutoffFrequency = HighPassFilterCutoffFrequency;
            fcc.ApplyHighPassFilterCutoffFrequency = ApplyHighPassFilterCutoffFrequency;

            fcc.BandPassFilterCenterFrequency = BandPassFilterCenterFrequency;
            fcc.ApplyBandPassFilterCenterFrequency = ApplyBandPassFilterCenterFrequency;

            fcc.QualifierEnabled = QualifierEnabled;
            fcc.ApplyQualifierEnabled = ApplyQualifierEnabled;

            // Copy is called without a null check, so QualifierThreshold must be set before
            // copying. Both the constructor and OnDeserialized make sure of that.
            fcc.QualifierThreshold = QualifierThreshold.Copy();
            fcc.ApplyQualifierThreshold = ApplyQualifierThreshold;

            fcc.QualifierLatchEnabled = QualifierLatchEnabled;
            fcc.ApplyQualifierLatchEnabled = ApplyQualifierLatchEnabled;

            // Going through the private setter registers the copied criteria as a child of the
            // copy and validates it.
            fcc.FieldSettleCriteria = FieldSettleCriteria.Copy();

            fcc.EnableFieldControlOnConnect = EnableFieldControlOnConnect;
            fcc.ApplyEnableFieldControlOnConnect = ApplyEnableFieldControlOnConnect;

            fcc.FieldAtFinish = FieldAtFinish;
            fcc.ApplyFieldAtFinish = ApplyFieldAtFinish;

            return fcc;
        }

        /// <summary>
        /// Uses the non-short-circuit &amp; operator, so every comparison is evaluated even after
        /// one has failed. Doubles are compared through MathHelper.AreEqual rather than ==.
        /// </summary>
        public override bool Equals(object other)
        {
            var f = other as F71TeslameterSettings;
            if (f == null) return false;

            return base.Equals(other) &
                   FieldUnits == f.FieldUnits &
                   ApplyFieldUnits == f.ApplyFieldUnits &
                   MeasurementMode == f.MeasurementMode &
                   ApplyMeasurementMode == f.ApplyMeasurementMode &
                   AveragingWindow == f.AveragingWindow &
                   ApplyAveragingWindow == f.ApplyAveragingWindow &
                   ApplyAutoRangeEnabled == f.ApplyAutoRangeEnabled &
                   AutoRangeEnabled == f.AutoRangeEnabled &
                   MeasurementRange.Equals(f.MeasurementRange) &
                   ApplyMeasurementRange == f.ApplyMeasurementRange &
                   RelativeBaseline.Equals(f.RelativeBaseline) &
                   ApplyRelativeBaseline == f.ApplyRelativeBaseline &
                   TemperatureCompensationSource == f.TemperatureCompensationSource &
                   ApplyTemperatureCompensationSource == f.ApplyTemperatureCompensationSource &
                   MathHelper.AreEqual(ManualCompensationTemperatureInCelsius, f.ManualCompensationTemperatureInCelsius) &
                   ApplyManualCompensationTemperature == f.ApplyManualCompensationTemperature &
                   CryogenicOperationEnabled == f.CryogenicOperationEnabled &
                   ApplyCryogenicOperationEnabled == f.ApplyCryogenicOperationEnabled &
                   FrequencyCompensationEnabled == f.FrequencyCompensationEnabled &
                   ApplyFrequencyCompensationEnabled == f.ApplyFrequencyCompensationEnabled &
                   IsCustomConfiguration == f.IsCustomConfiguration &
                   FieldMode == f.FieldMode &
                   ApplyFieldMode == f.ApplyFieldMode &
                   MathHelper.AreEqual(CustomGain, f.CustomGain) &
                   ApplyCustomGain == f.ApplyCustomGain &
                   MathHelper.AreEqual(CustomIntegral, f.CustomIntegral) &
                   ApplyCustomIntegral == f.ApplyCustomIntegral &
                   MathHelper.AreEqual(VoltageLimitInVolts, f.VoltageLimitInVolts) &
                   ApplyVoltageLimit == f.ApplyVoltageLimit &
                   MathHelper.AreEqual(SlewRateInVoltsPerSecond, f.SlewRateInVoltsPerSecond) &
                   ApplySlewRate == f.ApplySlewRate &
                   RampRate.Equals(f.RampRate) &
                   ApplyRampRate == f.ApplyRampRate &
                   FieldControlMode == f.FieldControlMode &
                   ApplyFieldControlMode == f.ApplyFieldControlMode &
                   TimeConstantInMilliseconds == f.TimeConstantInMilliseconds &
                   ApplyAnalogOutputSource == f.ApplyAnalogOutputSource &
                   AnalogOutputSource == f.AnalogOutputSource &
                   ApplyAnalogOutputScaleFactor == f.ApplyAnalogOutputScaleFactor &
                   MathHelper.AreEqual(AnalogOutputScaleFactor, f.AnalogOutputScaleFactor) &
                   ApplyAnalogOutputBaseline == f.ApplyAnalogOutputBaseline &
                   AnalogOutputBaseline.Equals(f.AnalogOutputBaseline) &
                   ApplyDigitalInput1Function == f.ApplyDigitalInput1Function &
                   DigitalInput1Function == f.DigitalInput1Function &
                   ApplyDigitalInput2Function == f.ApplyDigitalInput2Function &
                   DigitalInput2Function == f.DigitalInput2Function &
                   ApplyDigitalOutput1Function == f.ApplyDigitalOutput1Function &
                   DigitalOutput1Function == f.DigitalOutput1Function &
                   ApplyDigitalOutput2Function == f.ApplyDigitalOutput2Function &
                   DigitalOutput2Function == f.DigitalOutput2Function &
                   ApplyHighFrequencyModeFilterEnabled == f.ApplyHighFrequencyModeFilterEnabled &
                   HighFrequencyModeFilterEnabled == f.HighFrequencyModeFilterEnabled &
                   ApplyHighFrequencyModeFilterType == f.ApplyHighFrequencyModeFilterType &
                   HighFrequencyModeFilterType == f.HighFrequencyModeFilterType &
                   ApplyLowPassFilterCutoffFrequency == f.ApplyLowPassFilterCutoffFrequency &
                   MathHelper.AreEqual(LowPassFilterCutoffFrequency, f.LowPassFilterCutoffFrequency) &
                   ApplyHighPassFilterCutoffFrequency == f.ApplyHighPassFilterCutoffFrequency &
                   MathHelper.AreEqual(HighPassFilterCutoffFrequency, f.HighPassFilterCutoffFrequency) &
                   ApplyBandPassFilterCenterFrequency == f.ApplyBandPassFilterCenterFrequency &
                   MathHelper.AreEqual(BandPassFilterCenterFrequency, f.BandPassFilterCenterFrequency) &
                   ApplyQualifierEnabled == f.ApplyQualifierEnabled &
                   QualifierEnabled == f.QualifierEnabled &
                   ApplyQualifierThreshold == f.ApplyQualifierThreshold &
                   QualifierThreshold.Equals(f.QualifierThreshold) &
                   ApplyQualifierLatchEnabled == f.ApplyQualifierLatchEnabled &
                   QualifierLatchEnabled == f.QualifierLatchEnabled &
                   Equals(FieldSettleCriteria, f.FieldSettleCriteria) &
                   EnableFieldControlOnConnect == f.EnableFieldControlOnConnect &
                   ApplyEnableFieldControlOnConnect == f.ApplyEnableFieldControlOnConnect &
                   FieldAtFinish.Equals(f.FieldAtFinish) &
                   ApplyFieldAtFinish == f.ApplyFieldAtFinish;
        }

        /// <summary>
        /// Only the base hash is used, so settings that differ only in members of this class share
        /// a hash code. They still satisfy the rule that equal objects have equal hashes, provided
        /// the base hash depends only on state that Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        protected override DeviceSettings CreateNewSettings()
        {
            return new F71TeslameterSettings();
        }

        protected override ValidationResult Validate()
        {
            // The validator is missing only while a stored object is read, until OnDeserialized
            // creates it after its repairs.
            return validator?.Validate(this);
        }

        /// <summary>
        /// Forwards error changes of the child criteria, so that bindings on this settings object
        /// refresh when only the settle criteria become valid or invalid.
        /// </summary>
        private void FieldSettleCriteria_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            OnErrorsChanged(e);
        }

        void InitializeCommunicationInterfaces()
        {
            // The logger name is set before the interface objects are built, because each of them
            // copies it.
            CommunicationLoggerName = $"{DriverName}CommunicationLogger";

            var serialSettings = new SerialSettings
            {
                BaudRate = 115200,
                CommunicationLoggerName = CommunicationLoggerName,
                DataBits = 8,
                FlowControl = SerialFlowControlModes.RtsCts,
                Parity = SerialParity.None,
                Port = "ASRL3",
                StopBits = SerialStopBitsMode.One,
                TerminationCharacterEnabled = true,
                TerminationCharacter = 0xA,
                DisableTerminationSettingsChanges = true,
                DisableSerialSettingsChanges = true,
                MaximumQueryStringLength = 2048
            };

            var tcpipSocketSettings = new TcpipSocketSettings
            {
                Board = 0,
                CommunicationLoggerName = CommunicationLoggerName,
                IpAddress = "192.168.0.1",
                Port = 8888,
                TerminationCharacter = serialSettings.TerminationCharacter,
                TerminationCharacterEnabled = serialSettings.TerminationCharacterEnabled,
                DisableTerminationSettingsChanges = true
            };

            // The native variants wrap the settings objects created just above.
            var nativeSerialSettings = new NativeSerialSettings(serialSettings);
            var nativeTcpipSettings = new NativeTcpipSocketSettings(tcpipSocketSettings);

            SupportedInterfaces.Add(nativeSerialSettings);
            SupportedInterfaces.Add(nativeTcpipSettings);
            SupportedInterfaces.Add(serialSettings);
            SupportedInterfaces.Add(tcpipSocketSettings);
            // New settings always start on the simulator, whatever physical interfaces are listed.
            CurrentInterface = "Simulator";
            SetupSimulator();
            // Runs after all four interfaces are added, so each of them gets its editing locks.
            UpdateInterfaceSettingsPermissions();
        }

        /// <summary>
        /// A fresh dictionary is built on each call, so the simulator never shares an instance with
        /// the verification step.
        /// </summary>
        Dictionary<string, string> BuildSimulatedCommands() =>
            new Dictionary<string, string>
            {
                {"*IDN?", "PrisaDex,F71,######,0.0.2018102603-pre\n"},
                {"*STB?", "0"},
                {"*ESR?", "0"},
                {"STATus:OPERation:CONDition?", "0"},
                {"STATus:OPERation:EVENt?", "0"},
                {"STATus:QUEStionable:CONDition?", "0"},
                {"STATus:QUEStionable:EVENt?", "0"},
                {"SYSTem:ERRor:ALL?", "0,\"No error\""},
                {"DIGital:IDATa?", "5"},
                {"FETCh:BUFFer:FORMat?", "Time,Magnitude,X,Y,Z,FieldControlSetpoint,InputState"},
                {"SOURce:FIELd:SLEW?", "2.5"},
                {"CAL:OPTion?", "1"}
            };

        /// <summary>
        /// Expects Interfaces[0] to be the simulator settings. The cast throws if another interface
        /// type sits at that index.
        /// </summary>
        void SetupSimulator()
        {
            ((SimulatorSettings)Interfaces[0]).SimulatedCommands = BuildSimulatedCommands();
        }

        /// <summary>
        /// A key that already exists is never overwritten, so a stored response wins over the
        /// built-in one.
        /// </summary>
        void VerifySimulatedCommands()
        {
            var simulator = (SimulatorSettings)Interfaces[0];
            foreach (var simulatedCommand in BuildSimulatedCommands())
            {
                if (!simulator.SimulatedCommands.ContainsKey(simulatedCommand.Key))
                {
                    simulator.SimulatedCommands.Add(simulatedCommand.Key, simulatedCommand.Value);
                }
            }
        }

        private void InitializeDefaultSettings()
        {
            FieldUnits = FieldUnits.Tesla;
            ApplyFieldUnits = false;

            FieldMode = FieldMode.ClosedLoop;
            ApplyFieldMode = false;

            MeasurementMode = MeasurementMode.Dc;
            ApplyMeasurementMode = false;

            AveragingWindow = 20;
            ApplyAveragingWindow = false;

            AutoRangeEnabled = true;
            ApplyAutoRangeEnabled = false;

            // Range and baseline follow the FieldUnits just set above. The analog baseline,
            // qualifier thresholds and finish field stay in tesla regardless of FieldUnits.
            MeasurementRange = Field.Tesla(1).ConvertTo(FieldUnits);
            ApplyMeasurementRange = false;

            RelativeBaseline = new Field(0, FieldUnits);
            ApplyRelativeBaseline = false;

            FieldControlMode = FieldControlMode.PidControl;
            ApplyFieldControlMode = false;

            TemperatureCompensationSource = TemperatureCompensationSource.Probe;
            ApplyTemperatureCompensationSource = false;

            ManualCompensationTemperatureInCelsius = 21.1;
            ApplyManualCompensationTemperature = false;

            CryogenicOperationEnabled = false;
            ApplyCryogenicOperationEnabled = false;

            FrequencyCompensationEnabled = true;
            ApplyFrequencyCompensationEnabled = false;

            SelectedPreDefinedFieldMode = FieldMode.ClosedLoop;
            SelectedPreDefinedPowerSupply = "<Not Selected>";
            SelectedPreDefinedMagnet = "<Not Selected>";
            SelectedPreDefinedPoleCap = "<Not Selected>";
            SelectedPreDefinedAirGap = "<Not Selected>";
            SelectedPreDefinedOptimization = "<Not Selected>";
            // With IsCustomConfiguration true, the custom gain and integral below apply instead of
            // any predefined selection.
            IsCustomConfiguration = true;

            CustomGain = 100;
            ApplyCustomGain = false;

            CustomIntegral = 20;
            ApplyCustomIntegral = false;

            TimeConstantInMilliseconds = 250;

            VoltageLimitInVolts = 10;
            ApplyVoltageLimit = false;

            SlewRateInVoltsPerSecond = 0.5;
            ApplySlewRate = false;

            RampRate = Field.Tesla(0.1).ConvertTo(FieldUnits);
            ApplyRampRate = false;

            AnalogOutputSource = AnalogOutputSource.CorrectedMagnitudeField;
            ApplyAnalogOutputSource = false;

            AnalogOutputScaleFactor = 1.0;
            ApplyAnalogOutputScaleFactor = false;

            AnalogOutputBaseline = new Field(0, FieldUnits.Tesla);
            ApplyAnalogOutputBaseline = false;

            DigitalInput1Function = DigitalInputFunction.Manual;
            ApplyDigitalInput1Function = false;

            DigitalInput2Function = DigitalInputFunction.Manual;
            ApplyDigitalInput2Function = false;

            DigitalOutput1Function = DigitalOutputFunction.Manual;
            ApplyDigitalOutput1Function = false;

            DigitalOutput2Function = DigitalOutputFunction.Manual;
            ApplyDigitalOutput2Function = false;

            HighFrequencyModeFilterEnabled = false;
            ApplyHighFrequencyModeFilterEnabled = false;

            HighFrequencyModeFilterType = FilterType.LowPass;
            ApplyHighFrequencyModeFilterType = false;

            LowPassFilterCutoffFrequency = 1000;
            ApplyLowPassFilterCutoffFrequency = false;

            HighPassFilterCutoffFrequency = 1000;
            ApplyHighPassFilterCutoffFrequency = false;

            BandPassFilterCenterFrequency = 1000;
            ApplyBandPassFilterCenterFrequency = false;

            QualifierEnabled = false;
            ApplyQualifierEnabled = false;

            QualifierThreshold = new QualifierThreshold(QualifierThresholdMode.Over, new Field(0, FieldUnits.Tesla), new Field(0, FieldUnits.Tesla));
            ApplyQualifierThreshold = false;

            QualifierLatchEnabled = false;
            ApplyQualifierLatchEnabled = false;

            EnableFieldControlOnConnect = true;
            ApplyEnableFieldControlOnConnect = false;

            // Goes through the gauss-backed property, so 1 T is stored as 10000 G.
            CustomMaxFieldSetpoint = Field.Tesla(1.0);

            FieldAtFinish = Field.Tesla(0);

            SetDefaultFieldSettleCriteria();
        }

        private void SetDefaultFieldSettleCriteria()
        {
            // MinimumAssertionTime and SettleTimeoutTime are in whatever time unit
            // FieldSettleCriteria defines. The bands narrow from 1 G down to 0.1 G.
            FieldSettleCriteria = new FieldSettleCriteria
            {
                MinimumAssertionTime = 0.3,
                SettleTimeoutTime = 5,
                FieldSettleBandsInGauss = new FieldSettleBandsInGauss { 1, 0.5, 0.2, 0.1 }
            };
        }

        /// <summary>
        /// Runs before members are read, at a point where the constructor has not run. The
        /// null-conditional covers the usual case where no criteria object exists yet.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext context)
        {
            FieldSettleCriteria?.FieldSettleBandsInGauss.Clear();
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext c)
        {
            // Migrates the older scalar ramp rate. A non-zero value is read as tesla per second
            // and converted into the current FieldUnits. It is then set to NaN, so the migration
            // happens only once and later saves carry no stale value. Zero or NaN means there is
            // nothing to migrate.
            if (!double.IsNaN(RampRateInUnitsPerSecond) && RampRateInUnitsPerSecond != 0)
            {
                RampRate = Field.Tesla(RampRateInUnitsPerSecond).ConvertTo(FieldUnits);
                RampRateInUnitsPerSecond = double.NaN;
            }

            if (CurrentInterface == null)
            {
                CurrentInterface = "Simulator";
            }

            // The defaults define four bands (1, 0.5, 0.2, 0.1 G). A stored set with fewer than
            // four bands, or no criteria at all, is replaced as a whole by the defaults rather
            // than padded.
            if (FieldSettleCriteria == null || FieldSettleCriteria.FieldSettleBandsInGauss.Count < 4)
            {
                SetDefaultFieldSettleCriteria();
            }

            // A member missing from an older file deserializes to 0. Zero is treated as "not set"
            // and restored to the constructor default of 250 ms.
            if (TimeConstantInMilliseconds == 0)
            {
                TimeConstantInMilliseconds = 250;
            }

            // A scale factor of 0 is treated as "not set" in the same way and reset to 1. Compared
            // through MathHelper.AreEqual instead of ==.
            if (MathHelper.AreEqual(0, AnalogOutputScaleFactor))
            {
                AnalogOutputScaleFactor = 1;
            }

            // Filled from the current FieldUnits. The constructor default uses tesla, so the units
            // of a restored threshold can differ from those of a new object.
            if (QualifierThreshold == null)
            {
                QualifierThreshold = new QualifierThreshold(QualifierThresholdMode.Over, new Field(0, FieldUnits), new Field(0, FieldUnits));
            }

            var serialSettings = (SerialSettings)SupportedInterfaces.FirstOrDefault(setting => setting is SerialSettings);

            if (serialSettings != null)
            {
                // Flow control is forced back to RTS/CTS on every load, whatever the file holds.
                // This matches the constructor default and the disabled serial editing.
                serialSettings.FlowControl = SerialFlowControlModes.RtsCts;
            }

            if (FieldAtFinish == null)
            {
                FieldAtFinish = Field.Tesla(0);
            }

            // Permissions are reapplied after loading because the disable flags come from the file
            // like any other member and must always end up true.
            UpdateInterfaceSettingsPermissions();
            // Adds only the simulated commands that are missing. Responses already present in a
            // loaded file are kept, and newly introduced commands still get answered.
            VerifySimulatedCommands();
            // Validation runs last, after every repair above, so errors reflect the final state.
            // Loading skips the constructor, so the validator is created here.
            validator = new F71TeslameterSettingsValidator();
            ValidateModel();
        }

        /// <summary>
        /// Termination settings are locked for every real interface, and serial parameters for both
        /// serial kinds. Only the flags are changed here; the values stay as they are.
        /// </summary>
        private void UpdateInterfaceSettingsPermissions()
        {
            foreach (var settings in SupportedInterfaces)
            {
                if (settings is RealInterfaceSettings realInterfaceSettings)
                {
                    realInterfaceSettings.DisableTerminationSettingsChanges = true;
                }

                if (settings is SerialSettings serialSettings)
                {
                    serialSettings.DisableSerialSettingsChanges = true;
                }

                if (settings is NativeSerialSettings nativeSerialSettings)
                {
                    nativeSerialSettings.DisableSerialSettingsChanges = true;
                }
            }
        }

        private const string F71SettingsHelpContext = "F71TeslameterSettings.html";
        private F71TeslameterSettingsValidator validator;
        private FieldSettleCriteria fieldSettleCriteria;
        #endregion

        #region Construction
        public F71TeslameterSettings()
        {
            validator = new F71TeslameterSettingsValidator();
            // The validator is created first because InitializeDefaultSettings assigns
            // FieldSettleCriteria, and that setter calls ValidateModel, which needs the validator.
            Name = F71Signature;
            IdQuery = "*IDN?";
            InstrumentSignature = F71Signature;
            InstrumentSignatures = new List<string> { F71Signature, F41Signature };
            // Interfaces must exist before the defaults are applied. The defaults end by setting
            // up settle criteria, and this order keeps the model complete by the time validation
            // runs.
            InitializeCommunicationInterfaces();
            InitializeDefaultSettings();
        }
        #endregion
    }
}
