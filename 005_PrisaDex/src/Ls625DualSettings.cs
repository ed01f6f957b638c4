using System;
using System.Collections.Generic;
using System.Linq;

using MCSPlatformCommon.Settings;

using Ivi.Visa;


namespace PrisaDex
{
    /// <summary>
    /// Settings for two 625 supplies driven as one pair. The child settings split the pair's
    /// current, ramp rates and limits in half and double the field constant, so that each unit
    /// carries half the total current.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = "")]
    public class Ls625DualSettings : Ls625Settings
    {
        private const string PreferredRealInterface = "GPIB";

        public Ls625DualSettings()
        {
            this.Name = "DualLs625";
            // The "A" logger goes to the first child and the "B" logger to the second, so the two
            // units' traffic is logged separately.
            this.CommunicationLoggerName = "Ls625DualCommunicationLogger.A";
            SecondaryCommunicationsLoggerName = "Ls625DualCommunicationLogger.B";

            this.InstrumentSignature = "LSCI,MODEL625";

            // Add the simulator and set it as the current interface.
            SecondSupportedInterfaces = new List<InterfaceSettings>
                                        {
                                            new SimulatorSettings()
                                        };

            // For convenience, create separate GPIB and serial settings objects for the user interface.
            var gpib = new GpibSettings
                       {
                           Address = 12,
                           Board = 0,
                           SecondaryAddress = null,
                       };

            // Serial framing is 7 data bits, even parity and 9600 baud.
            // UpdateInterfaceSettingsPermissions later locks these values against user edits.
            var serial = new SerialSettings
                         {
                             Port = "ASRL3",
                             BaudRate = 9600,
                             DataBits = 7,
                             Parity = SerialParity.Even,
                             TimeoutInMilliseconds = 10000
                         };

            // This wraps the same serial settings object, so it starts out with the same port and
            // framing.
            var nativeSerial = new NativeSerialSettings(serial);

            // Add other communications interfaces.
            SecondSupportedInterfaces.Add(nativeSerial);
            // GetSecondChildSettings casts the "GPIB" and "Serial" entries of this list. If either
            // entry is removed, that cast yields null and the CopyTo call throws.
            SecondSupportedInterfaces.Add(gpib);
            SecondSupportedInterfaces.Add(serial);

            // New settings start on the simulator. DefaultRealInterface records which real
            // interface to use when the simulator is left.
            this.CurrentInterface = "Simulator";
            this.DefaultRealInterface = PreferredRealInterface;

            // This only walks SupportedInterfaces. SecondSupportedInterfaces gets no locks here.
            UpdateInterfaceSettingsPermissions();

            RampRateInAmpsPerSecond = 0.120;
            FieldConstantInTeslaPerAmp = 0.20121;
            // The segment arrays must hold at least five entries, because GetCommonChildSettings
            // indexes 0 to 4.
            RampSegmentCurrentsInAmps = new[] {5.0, 10.0, 15.0, 20.0, 25.0};
            RampSegmentRatesInAmpsPerSecond = new[] {0.12, 0.10, 0.08, 0.06, 0.05};
            EnableRampSegments = true;
            ComplianceVoltageInVolts = 1.2;
            OutputCurrentLimitInAmps = 35.0; // The spec says 30, but the limit was set to 35.
            OutputVoltageLimitInVolts = 1.2;
            OutputRampRateLimitInAmpsPerSecond = 0.12;
            CurrentStepLimit = 0.22;
            DisplayMode = PrisaDexDisplayMode.Undefined;
        }

        /// <summary>
        /// The second unit always uses the same interface name as the first unit. This returns null
        /// if the second list has no entry with that name.
        /// </summary>
        public InterfaceSettings SecondCurrentInterfaceSettings
        {
            get
            {
                return SecondSupportedInterfaces.FirstOrDefault(
                    i => i.Name.Equals(CurrentInterface, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        public IReadOnlyList<InterfaceSettings> SecondInterfaces
        {
            get
            {
                return SecondSupportedInterfaces;
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string SecondaryCommunicationsLoggerName { get; set; }

        /// <summary>
        /// The list of interfaces the PrisaDex 625 supports along with the associated settings.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        protected List<InterfaceSettings> SecondSupportedInterfaces { get; private set; }

        /// <summary>
        /// This builds the first unit's settings from the pair's GPIB and serial entries. It throws
        /// if either entry is missing from Interfaces.
        /// </summary>
        public Ls625Settings GetFirstChildSettings()
        {
            Ls625Settings firstSettings = GetCommonChildSettings();

            firstSettings.Name = "Primary625";
            firstSettings.CommunicationLoggerName = this.CommunicationLoggerName;

            // Map from this to the child settings.
            var dualGpib = (GpibSettings) Interfaces.FirstOrDefault(i => i.Name == PreferredRealInterface);
            var childGpib = (GpibSettings) firstSettings.Interfaces.FirstOrDefault(i => i.Name == PreferredRealInterface);

            dualGpib.CopyTo(childGpib);

            var dualSerial = (SerialSettings) Interfaces.FirstOrDefault(i => i.Name == "Serial");
            var childSerial = (SerialSettings) firstSettings.Interfaces.FirstOrDefault(i => i.Name == "Serial");

            dualSerial.CopyTo(childSerial);


            return firstSettings;
        }

        /// <summary>
        /// This builds the second unit's settings from SecondSupportedInterfaces, so the second
        /// unit can have its own address and port.
        /// </summary>
        public Ls625Settings GetSecondChildSettings()
        {
            Ls625Settings secondSettings = GetCommonChildSettings();

            secondSettings.Name = "Secondary625";
            secondSettings.CommunicationLoggerName = this.SecondaryCommunicationsLoggerName;

            // Map from this to the childsettings.
            var dualSecondGpib = (GpibSettings) SecondInterfaces.FirstOrDefault(i => i.Name == PreferredRealInterface);
            var childGpib = (GpibSettings) secondSettings.Interfaces.FirstOrDefault(i => i.Name == PreferredRealInterface);

            dualSecondGpib.CopyTo(childGpib);

            var dualSecondSerial = (SerialSettings) SecondInterfaces.FirstOrDefault(i => i.Name == "Serial");
            var childSerial = (SerialSettings) secondSettings.Interfaces.FirstOrDefault(i => i.Name == "Serial");

            dualSecondSerial.CopyTo(childSerial);


            return secondSettings;
        }

        /// <summary>
        /// The segment arrays are copied element by element into the arrays that base.Copy
        /// produced. Those target arrays must already be at least as long as the source arrays.
        /// </summary>
        public override DeviceSettings Copy()
        {
            var copy = (Ls625DualSettings)base.Copy();

            copy.Name = this.Name;
            copy.SecondaryCommunicationsLoggerName = this.SecondaryCommunicationsLoggerName;
            copy.RampRateInAmpsPerSecond = RampRateInAmpsPerSecond;
            copy.FieldConstantInTeslaPerAmp = FieldConstantInTeslaPerAmp;
            copy.ComplianceVoltageInVolts = ComplianceVoltageInVolts;
            copy.OutputCurrentLimitInAmps = OutputCurrentLimitInAmps;
            copy.OutputVoltageLimitInVolts = OutputVoltageLimitInVolts;
            copy.OutputRampRateLimitInAmpsPerSecond = OutputRampRateLimitInAmpsPerSecond;
            copy.CurrentStepLimit = CurrentStepLimit;
            copy.DisplayMode = DisplayMode;
            copy.CurrentInterface = this.CurrentInterface;
            copy.EnableRampSegments = EnableRampSegments;
            RampSegmentCurrentsInAmps.CopyTo(copy.RampSegmentCurrentsInAmps, 0);
            RampSegmentRatesInAmpsPerSecond.CopyTo(copy.RampSegmentRatesInAmpsPerSecond, 0);

            // The copy's constructor already filled this list with default interfaces. It is
            // cleared first so the entries are not duplicated.
            copy.SecondSupportedInterfaces.Clear();

            foreach (InterfaceSettings setting in this.SecondSupportedInterfaces)
            {
                copy.SecondSupportedInterfaces.Add(setting.Copy());
            }

            return copy;
        }

        protected override DeviceSettings CreateNewSettings()
        {
            return new Ls625DualSettings();
        }

        /// <summary>
        /// Each unit gets half the pair's values. With the defaults, 0.120 A/s becomes 0.060, 35 A
        /// becomes 17.5, and 0.20121 T/A becomes 0.40242.
        /// </summary>
        private Ls625Settings GetCommonChildSettings()
        {
            var child = new Ls625Settings
                        {
                            RampRateInAmpsPerSecond = RampRateInAmpsPerSecond / 2,
                            FieldConstantInTeslaPerAmp = FieldConstantInTeslaPerAmp * 2,
                            ComplianceVoltageInVolts = ComplianceVoltageInVolts,
                            OutputCurrentLimitInAmps = OutputCurrentLimitInAmps / 2,
                            OutputVoltageLimitInVolts = OutputVoltageLimitInVolts,
                            OutputRampRateLimitInAmpsPerSecond = OutputRampRateLimitInAmpsPerSecond / 2,
                            CurrentStepLimit = CurrentStepLimit,
                            DisplayMode = DisplayMode,
                            CurrentInterface = CurrentInterface,
                            EnableRampSegments = EnableRampSegments
                        };

            // Only the first five segments are halved. For example, segment currents of 5 and 25 A
            // become 2.5 and 12.5 A, and a 0.12 A/s rate becomes 0.06.
            for (int i = 0; i <= 4; i++)
            {
                child.RampSegmentCurrentsInAmps[i] = RampSegmentCurrentsInAmps[i] / 2;
                child.RampSegmentRatesInAmpsPerSecond[i] = RampSegmentRatesInAmpsPerSecond[i] / 2;
            }

            return child;
        }

        /// <summary>
        /// This locks termination settings on every real interface and framing on serial
        /// interfaces, so users cannot change them in the interface.
        /// </summary>
        private void UpdateInterfaceSettingsPermissions()
        {
            foreach (InterfaceSettings setting in SupportedInterfaces)
            {
                var settings = setting as RealInterfaceSettings;

                if (settings != null)
                {
                    settings.DisableTerminationSettingsChanges = true;
                }

                var interfaceSettings = setting as SerialSettings;

                if (interfaceSettings != null)
                {
                    interfaceSettings.DisableSerialSettingsChanges = true;
                }

                var serialSettings = setting as NativeSerialSettings;

                if (serialSettings != null)
                {
                    serialSettings.DisableSerialSettingsChanges = true;
                }
            }
        }

        /// <summary>
        /// The list is emptied so deserialized entries replace the constructor defaults instead of
        /// being appended to them.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext c)
        {
            SecondSupportedInterfaces = new List<InterfaceSettings>();
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext c)
        {
            // Stored settings without an interface fall back to the simulator.
            if (this.CurrentInterface == null)
            {
                this.CurrentInterface = "Simulator";
            }

            if (DefaultRealInterface == null)
            {
                // When the stored interface is a real one, it also becomes the default real
                // interface. Otherwise GPIB is used.
                DefaultRealInterface = this.CurrentInterface != "Simulator"
                                           ? this.CurrentInterface
                                           : PreferredRealInterface;
            }

            // Permissions are not serialized, so they are applied again after loading.
            UpdateInterfaceSettingsPermissions();
        }
    }
}
