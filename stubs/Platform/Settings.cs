// Stand-in for the host program's MCSPlatformCommon.Settings (not to be had): device settings
// with their communication interfaces, copy and validation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Models;
using Prism.Regions;

namespace MCSPlatformCommon.Settings
{
    [DataContract(Namespace = "")]
    public abstract class InterfaceSettings : ModelBase
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>The address a real session opens; empty for interfaces without one.</summary>
        public virtual string ConnectionString => string.Empty;

        /// <summary>The view that edits this interface's settings.</summary>
        public virtual string SettingsViewName => null;

        public virtual InterfaceSettings Copy() => (InterfaceSettings)MemberwiseClone();

        /// <summary>Applies these settings to an opened session.</summary>
        public virtual void ConfigureSession(Ivi.Visa.IMessageBasedSession session)
        {
        }
    }

    /// <summary>The interface of a device that has no communication settings.</summary>
    [DataContract(Namespace = "")]
    public class EmptyInterfaceSettings : InterfaceSettings
    {
        public EmptyInterfaceSettings() => Name = "No settings";
    }

    /// <summary>The real (not simulated) interface of a device that talks through other devices.</summary>
    [DataContract(Namespace = "")]
    public class NonSimulatorSettings : InterfaceSettings
    {
        public NonSimulatorSettings() => Name = "Real";
    }

    [DataContract(Namespace = "")]
    public class SimulatorSettings : InterfaceSettings
    {
        public SimulatorSettings() => Name = "Simulator";

        /// <summary>The simulated instrument's replies by query, for drivers whose simulator answers that way.</summary>
        [DataMember]
        public Dictionary<string, string> SimulatedCommands { get; set; }
    }

    [DataContract(Namespace = "")]
    public abstract class RealInterfaceSettings : InterfaceSettings
    {
        [DataMember]
        public bool DisableTerminationSettingsChanges { get; set; }
    }

    [DataContract(Namespace = "")]
    public class GpibSettings : RealInterfaceSettings
    {
        public GpibSettings() => Name = "GPIB";

        [DataMember]
        public int Address { get; set; }

        [DataMember]
        public int Board { get; set; }

        [DataMember]
        public int? SecondaryAddress { get; set; }

        public void CopyTo(GpibSettings other)
        {
            other.Address = Address;
            other.Board = Board;
            other.SecondaryAddress = SecondaryAddress;
            other.DisableTerminationSettingsChanges = DisableTerminationSettingsChanges;
        }
    }

    [DataContract(Namespace = "")]
    public class SerialSettings : RealInterfaceSettings
    {
        public SerialSettings() => Name = "Serial";

        [DataMember]
        public string Port { get; set; }

        [DataMember]
        public int BaudRate { get; set; }

        [DataMember]
        public int DataBits { get; set; } = 8;

        [DataMember]
        public Ivi.Visa.SerialStopBitsMode StopBits { get; set; } = Ivi.Visa.SerialStopBitsMode.One;

        [DataMember]
        public Ivi.Visa.SerialFlowControlModes FlowControl { get; set; }

        [DataMember]
        public Ivi.Visa.SerialParity Parity { get; set; }

        [DataMember]
        public int TimeoutInMilliseconds { get; set; } = 2000;

        [DataMember]
        public string CommunicationLoggerName { get; set; }

        [DataMember]
        public bool DisableSerialSettingsChanges { get; set; }

        [DataMember]
        public bool TerminationCharacterEnabled { get; set; }

        [DataMember]
        public byte TerminationCharacter { get; set; } = 10;

        [DataMember]
        public int MaximumQueryStringLength { get; set; }

        public void CopyTo(SerialSettings other)
        {
            other.Port = Port;
            other.BaudRate = BaudRate;
            other.DataBits = DataBits;
            other.StopBits = StopBits;
            other.FlowControl = FlowControl;
            other.Parity = Parity;
            other.TimeoutInMilliseconds = TimeoutInMilliseconds;
            other.CommunicationLoggerName = CommunicationLoggerName;
            other.DisableSerialSettingsChanges = DisableSerialSettingsChanges;
            other.DisableTerminationSettingsChanges = DisableTerminationSettingsChanges;
        }
    }

    /// <summary>A raw TCP/IP socket (VISA TCPIP::address::port::SOCKET).</summary>
    [DataContract(Namespace = "")]
    public class TcpipSocketSettings : RealInterfaceSettings
    {
        public TcpipSocketSettings() => Name = "TcpipSocket";

        [DataMember]
        public int Board { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public string CommunicationLoggerName { get; set; }

        [DataMember]
        public bool TerminationCharacterEnabled { get; set; }

        [DataMember]
        public byte TerminationCharacter { get; set; } = 10;
    }

    /// <summary>A TCP/IP socket opened by the operating system rather than VISA, over the wrapped socket settings.</summary>
    [DataContract(Namespace = "")]
    public class NativeTcpipSocketSettings : InterfaceSettings
    {
        public NativeTcpipSocketSettings(TcpipSocketSettings tcpipSocketSettings)
        {
            Name = "NativeTcpipSocket";
            TcpipSocketSettings = tcpipSocketSettings;
        }

        [DataMember]
        public TcpipSocketSettings TcpipSocketSettings { get; private set; }
    }

    /// <summary>A serial port driven by the operating system rather than VISA, over the wrapped serial settings.</summary>
    [DataContract(Namespace = "")]
    public class NativeSerialSettings : InterfaceSettings
    {
        public NativeSerialSettings(SerialSettings serialSettings)
        {
            Name = "NativeSerial";
            SerialSettings = serialSettings;
        }

        [DataMember]
        public SerialSettings SerialSettings { get; private set; }

        [DataMember]
        public bool DisableSerialSettingsChanges { get; set; }

        [DataMember]
        public bool DisableTerminationSettingsChanges { get; set; }

        [DataMember]
        public bool DisableTimeoutSettingsChanges { get; set; }

        [DataMember]
        public bool DisableTestConnection { get; set; }

        public override InterfaceSettings Copy()
        {
            var copy = (NativeSerialSettings)base.Copy();
            copy.SerialSettings = (SerialSettings)SerialSettings.Copy();
            return copy;
        }
    }

    /// <summary>
    /// Settings of one device: its name, identification, the communication interfaces it offers
    /// (the simulator first, then SupportedInterfaces) and which one is in use.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class DeviceSettings : ModelBase
    {
        private readonly SimulatorSettings simulatorSettings = new SimulatorSettings();

        private List<InterfaceSettings> supportedInterfaces = new List<InterfaceSettings>();

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string CommunicationLoggerName { get; set; }

        [DataMember]
        public string InstrumentSignature { get; set; }

        /// <summary>The identification texts of the models this device may be.</summary>
        [DataMember]
        public List<string> InstrumentSignatures { get; set; }

        [DataMember]
        public string IdQuery { get; set; } = "*IDN?";

        [DataMember]
        public string CurrentInterface { get; set; }

        [DataMember]
        public string DefaultRealInterface { get; set; }

        [DataMember]
        public List<InterfaceSettings> SupportedInterfaces
        {
            get => supportedInterfaces ??= new List<InterfaceSettings>();
            private set => supportedInterfaces = value;
        }

        /// <summary>The simulator, then every supported interface.</summary>
        public IReadOnlyList<InterfaceSettings> Interfaces =>
            new InterfaceSettings[] { simulatorSettings ?? new SimulatorSettings() }
                .Concat(SupportedInterfaces.Where(i => i is not SimulatorSettings))
                .ToList();

        /// <summary>The interface named by CurrentInterface.</summary>
        public InterfaceSettings CurrentInterfaceSettings =>
            Interfaces.FirstOrDefault(i => string.Equals(i.Name, CurrentInterface, StringComparison.OrdinalIgnoreCase));

        public abstract DriverCategory DriverCategory { get; }

        /// <summary>Where the host's help finds this device's page.</summary>
        public virtual string HelpTarget => null;

        public virtual string HelpContext => null;

        /// <summary>The settings of the devices this one owns.</summary>
        public IList<DeviceSettings> OwnedDriverSettings { get; } = new List<DeviceSettings>();

        /// <summary>A new settings object of the same type carrying this one's base values and interfaces.</summary>
        public virtual DeviceSettings Copy()
        {
            var copy = CreateNewSettings();
            copy.Name = Name;
            copy.CommunicationLoggerName = CommunicationLoggerName;
            copy.InstrumentSignature = InstrumentSignature;
            copy.IdQuery = IdQuery;
            copy.CurrentInterface = CurrentInterface;
            copy.DefaultRealInterface = DefaultRealInterface;
            copy.SupportedInterfaces = SupportedInterfaces.Select(i => i.Copy()).ToList();
            return copy;
        }

        public override bool Equals(object obj) =>
            obj is DeviceSettings other && other.GetType() == GetType() && other.Name == Name
            && other.CurrentInterface == CurrentInterface && other.InstrumentSignature == InstrumentSignature;

        public override int GetHashCode() => HashCode.Combine(GetType(), Name);

        /// <summary>Shows the device's settings page; devices without one show nothing.</summary>
        public virtual void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
        }

        protected abstract DeviceSettings CreateNewSettings();
    }

    /// <summary>The rules every device's settings share: a name and a known current interface.</summary>
    public class DeviceSettingsValidator : AbstractValidator<DeviceSettings>
    {
        public DeviceSettingsValidator()
        {
            RuleFor(s => s.Name).NotEmpty().WithMessage("The device needs a name");
            RuleFor(s => s.CurrentInterfaceSettings).NotNull()
                .WithMessage(s => $"Unknown communication interface '{s.CurrentInterface}'");
        }
    }
}
