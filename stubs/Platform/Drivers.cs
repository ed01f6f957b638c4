// Stand-in for the host program's MCSPlatformCommon.Drivers (not to be had): the driver
// contracts and base classes that the parts derive from, the driver registry, the monitor pane
// template and the finish operation. Connect, disconnect callbacks and data channels work as the
// drivers expect them to.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;

namespace MCSPlatformCommon.Drivers
{
    public enum DriverCategory
    {
        Equipment,
        PowerSupply,
        FieldController
    }

    /// <summary>The field control state every field controller reports (numbered as the data channels publish it).</summary>
    public enum FieldControlState
    {
        [Description("Off")]
        Off = 0,

        [Description("Ramping")]
        Ramping = 1,

        [Description("Settling")]
        Settling = 2,

        [Description("OK")]
        OK = 3,

        [Description("Fault")]
        Fault = 4
    }

    /// <summary>The raw I/O every instrument and simulator offers.</summary>
    public interface IInstrument
    {
        string Query(string query);

        string Query(string query, int timeoutInMilliseconds);

        string Read();

        void Write(string command);
    }

    public interface IDriver : INotifyPropertyChanged
    {
        string DriverName { get; }

        string Name { get; set; }

        string Description { get; }

        string Version { get; }

        string License { get; }

        DeviceSettings Settings { get; set; }

        bool Connected { get; set; }

        DeviceSettings GetDefaultSettings();

        void Initialize();

        void Disconnect();

        void AddToMonitorPane(IMonitorPaneTemplateService templateService);

        void AddToUtilities(IUtilityTemplateService templateService);

        void CancelLongRunningProcesses();

        InstrumentFinishOperation GetFinishOperation();
    }

    /// <summary>A current source that another driver can use as a magnet's power supply.</summary>
    public interface IMagnetPowerSupplyDriver : IDriver
    {
        double SetCurrent { get; set; }

        double OutputCurrent { get; }

        double CurrentRampRate { get; set; }

        bool HasInstrumentErrors { get; }

        string InstrumentErrorMessage { get; }

        bool IsCurrentRamping { get; }

        void RampToCurrent(double current);

        void StartRampToCurrent(double current);

        int RegisterDisconnectCallback(Action callback, int timeoutInMilliseconds);

        void UnRegisterDisconnectCallback(int id);
    }

    /// <summary>A driver that sets and reads a magnetic field.</summary>
    public interface IFieldController : IDriver
    {
        FieldControlState FieldControlState { get; }

        Field FieldSetPoint { get; set; }

        Field Field { get; }

        Field MaximumFieldSetpoint { get; }

        bool FieldIsVariable { get; }

        double MaxFieldControlCurrentInAmps { get; }

        double FieldControlCurrentInAmps { get; }

        bool FieldControlCurrentInAmpsSupported { get; }

        double CurrentRampRate { get; set; }

        bool HasFieldControlError { get; }

        string FieldControlErrorMessage { get; }

        bool IsFieldRamping { get; }

        void StartGoToField(Field setPoint);

        void StartGoToField(Field setPoint, double fieldRampRate);

        void GoToField(Field setPoint);

        void GoToField(Field setPoint, double fieldRampRate);
    }

    /// <summary>What the host runs for a device at the end of an experiment.</summary>
    public class InstrumentFinishOperation
    {
        public InstrumentFinishOperation(string description, Action<CancellationToken> operation)
        {
            Description = description;
            Operation = operation;
        }

        public string Description { get; }

        public Action<CancellationToken> Operation { get; }

        public string InstrumentName { get; set; }

        public bool IsEnabled { get; set; }

        public void Execute(CancellationToken cancellationToken) => Operation(cancellationToken);
    }

    /// <summary>A driver type the host can add devices of.</summary>
    public class InstantiableDriverInfo
    {
        public InstantiableDriverInfo(string driverName, string description, string version, string license, Type driverType,
            Func<DeviceSettings, IDriver> factory, IEnumerable<Assembly> assemblies)
        {
            DriverName = driverName;
            Description = description;
            Version = version;
            License = license;
            DriverType = driverType;
            Factory = factory;
        }

        public string DriverName { get; }

        public string Description { get; }

        public string Version { get; }

        public string License { get; }

        public Type DriverType { get; }

        public Func<DeviceSettings, IDriver> Factory { get; }

        /// <summary>Full type names of the drivers a device of this type owns, one entry per owned device.</summary>
        public ICollection<string> OwnedDrivers { get; } = new List<string>();

        public DriverCategory DriverCategory { get; set; }
    }

    public interface IDriverRegistry
    {
        void Register(IDriver template, Func<DeviceSettings, IDriver> factory, IEnumerable<Assembly> assemblies = null);

        void Register(InstantiableDriverInfo driverInfo);
    }

    /// <summary>The pane the host shows for a device.</summary>
    public interface IMonitorPaneTemplate
    {
        string Header { get; set; }

        object EmbeddedView { get; set; }

        bool ValueVisible { get; set; }

        bool StatusVisible { get; set; }

        bool ConnectionSwitchEnabled { get; set; }

        string Value { get; set; }

        string Status { get; set; }

        PrisaDex.MLInfrastructure.Interfaces.ITimer RefreshTimer { get; }

        event EventHandler TemplateClosing;

        void SetFault(string fault);

        void ClearFault();

        void LogError(string message, Category category);

        void ShowErrorDialog(string header, string message, MessageBoxImage image = MessageBoxImage.Warning, string details = "", object owner = null);

        MessageBoxResult ShowMessageBox(string message, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult);

        void ReportCommunicationsError(InstrumentCommunicationException exception);

        void ReportMonitorPaneOperationException(Exception exception, string message);

        void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string message);
    }

    public interface IMonitorPaneTemplateService
    {
        string AddTemplate(IDriver driver);

        IMonitorPaneTemplate GetTemplate(string templateId);
    }

    /// <summary>Installs utilities (a view and its ribbon tab) in the host's Utilities area.</summary>
    public interface IUtilityTemplateService
    {
        bool IsUtilityInstalled(string header);

        void AddUtility(UtilityTemplateParameters parameters);
    }

    /// <summary>What the host needs to show a utility: factories for its view and ribbon tab, and how to present it.</summary>
    public class UtilityTemplateParameters
    {
        public UtilityTemplateParameters(Func<object> viewFactory, Func<object> ribbonTabFactory)
        {
            ViewFactory = viewFactory;
            RibbonTabFactory = ribbonTabFactory;
        }

        public Func<object> ViewFactory { get; }

        public Func<object> RibbonTabFactory { get; }

        public IDriver Device { get; set; }

        public string Header { get; set; }

        public string HelpTarget { get; set; }

        public string HelpContext { get; set; }

        public bool NavigationEnabled { get; set; }

        public Action<IUtilityTemplate> NavigationCompleteCallback { get; set; }

        public object Icon { get; set; }
    }

    /// <summary>A utility's view that the host can hand an argument when it opens it (such as a configuration to select).</summary>
    public interface IUtilityViewWithInitialization
    {
        void Initialize(object argument = null);
    }

    /// <summary>An installed utility's template, as the host shows it.</summary>
    public interface IUtilityTemplate
    {
        string Header { get; set; }
    }

    public static class ScpiUtilities
    {
        public static bool FromScpi(string response) => response.Trim() == "1" || response.Trim().Equals("ON", StringComparison.OrdinalIgnoreCase);

        public static string ToScpi(this bool value) => value ? "1" : "0";

        /// <summary>A SCPI number or word as the type asked for (numbers with '.').</summary>
        public static T ScpiConvert<T>(string response) =>
            (T)Convert.ChangeType(response.Trim(), typeof(T), CultureInfo.InvariantCulture);

        /// <summary>IEEE 488.2 standard event status register (*ESR?).</summary>
        [Flags]
        public enum StandardEventStatusRegister
        {
            CommandExecutionError = 16
        }

        /// <summary>IEEE 488.2 status byte (*STB?).</summary>
        [Flags]
        public enum StatusRegister
        {
        }
    }

    /// <summary>
    /// Base of every driver: identity, settings, connection state with its disconnect callbacks,
    /// and the data channels it publishes.
    /// </summary>
    public abstract class DriverBase : IDriver
    {
        private readonly List<(int Id, Action Callback, int Timeout)> disconnectCallbacks = new List<(int, Action, int)>();
        private int nextCallbackId;
        private bool connected;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler ConnectionComplete;

        public event EventHandler DisconnectionComplete;

        public abstract string DriverName { get; }

        public virtual string Name { get; set; }

        public string Description { get; set; }

        public string Version { get; set; }

        public virtual string License { get; protected set; } = string.Empty;

        public DeviceSettings Settings { get; set; }

        public string LastIdQueryResponse { get; protected set; }

        public IDictionary<string, DataChannel> DataChannels { get; } = new Dictionary<string, DataChannel>();

        public ICommunicationLogger CommunicationLogger { get; protected set; }

        /// <summary>True while the current interface is the simulator; setting it switches between the simulator and the default real interface.</summary>
        public bool IsSimulated
        {
            get => Settings?.CurrentInterfaceSettings is SimulatorSettings;
            set
            {
                if (Settings == null || value == IsSimulated)
                {
                    return;
                }

                Settings.CurrentInterface = value
                    ? "Simulator"
                    : Settings.DefaultRealInterface ?? Settings.SupportedInterfaces.FirstOrDefault()?.Name;
                RaisePropertyChanged();
            }
        }

        /// <summary>Connecting runs Initialize before the device counts as connected; disconnecting runs the disconnect callbacks, then Disconnect.</summary>
        public virtual bool Connected
        {
            get => connected;
            set
            {
                if (connected == value)
                {
                    return;
                }

                if (value)
                {
                    Connect();
                    connected = true;
                }
                else
                {
                    ExecuteDisconnectCallbacks();
                    Disconnect();
                    SetDataChannelsInactive();
                    connected = false;
                }

                RaisePropertyChanged(nameof(Connected));
            }
        }

        public abstract DeviceSettings GetDefaultSettings();

        public abstract void Initialize();

        public virtual void Disconnect() => connected = false;

        public abstract void AddToMonitorPane(IMonitorPaneTemplateService templateService);

        public abstract void AddToUtilities(IUtilityTemplateService templateService);

        public abstract void CancelLongRunningProcesses();

        /// <summary>False, with the reason, while closing the host now would leave the device in an unsafe state.</summary>
        public virtual bool IsSafeToClose(out string unsafeToCloseReason)
        {
            unsafeToCloseReason = string.Empty;
            return true;
        }

        public virtual InstrumentFinishOperation GetFinishOperation() =>
            new InstrumentFinishOperation("No change to instrument", _ => { }) { InstrumentName = Name, IsEnabled = false };

        /// <summary>Registers an action to run when the device disconnects; the timeout bounds how long the host waits for it.</summary>
        public int RegisterDisconnectCallback(Action callback, int timeoutInMilliseconds)
        {
            lock (disconnectCallbacks)
            {
                var id = ++nextCallbackId;
                disconnectCallbacks.Add((id, callback, timeoutInMilliseconds));
                return id;
            }
        }

        public void UnRegisterDisconnectCallback(int id)
        {
            lock (disconnectCallbacks)
            {
                disconnectCallbacks.RemoveAll(c => c.Id == id);
            }
        }

        /// <summary>The connect steps before the device counts as connected.</summary>
        protected virtual void Connect() => Initialize();

        protected void ExecuteDisconnectCallbacks()
        {
            (int Id, Action Callback, int Timeout)[] callbacks;
            lock (disconnectCallbacks)
            {
                callbacks = disconnectCallbacks.ToArray();
            }

            foreach (var entry in callbacks)
            {
                var run = System.Threading.Tasks.Task.Run(entry.Callback);
                if (!run.Wait(entry.Timeout))
                {
                    Logger?.Log($"{DriverName} ({Name}): a disconnect callback did not finish within {entry.Timeout} ms", Category.Warn);
                }
            }
        }

        /// <summary>Clears the values the data channels hold, as when readings change meaning.</summary>
        protected void ClearDataChannelValues()
        {
            foreach (var channel in DataChannels.Values)
            {
                channel.UpdateCurrentValue(null);
            }
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void SetDataChannelsInactive()
        {
            foreach (var channel in DataChannels.Values)
            {
                channel.SetInactive();
            }
        }

        protected void OnConnectedComplete() => ConnectionComplete?.Invoke(this, EventArgs.Empty);

        protected void OnDisconnectionComplete() => DisconnectionComplete?.Invoke(this, EventArgs.Empty);

        protected void ThrowIfNotConnected()
        {
            if (!Connected)
            {
                throw new InvalidOperationException(
                    $"The device {Name} ({DriverName}) must be connected before this operation can be performed");
            }
        }

        /// <summary>Gives the device a communication logger named by its settings.</summary>
        protected virtual void InitializeCommunicationLogger(InterfaceSettings interfaceSettings)
        {
            var name = Settings?.CommunicationLoggerName ?? DriverName;
            CommunicationLogger = new DriverCommunicationLogger(name, interfaceSettings?.Name, Logger);
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private static ILoggerFacade Logger
        {
            get
            {
                try
                {
                    return Prism.Ioc.ContainerLocator.Container?.Resolve<ILoggerFacade>();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        private sealed class DriverCommunicationLogger : ICommunicationLogger
        {
            private readonly string name;
            private readonly string interfaceName;
            private readonly ILoggerFacade logger;

            public DriverCommunicationLogger(string name, string interfaceName, ILoggerFacade logger)
            {
                this.name = name;
                this.interfaceName = interfaceName;
                this.logger = logger;
            }

            public void Log(string message) => logger?.Log($"[{name}/{interfaceName}] {message}", Category.Debug);
        }
    }

    /// <summary>
    /// Base of the field controllers: a communicator that a real connection goes through, a
    /// connecting phase in which Initialize may already configure the instrument, the devices a
    /// composite controller owns, and a generic monitor pane.
    /// </summary>
    public abstract class FieldPlatformDriverBase : DriverBase, IFieldController
    {
        private readonly string paneHeader;
        private bool connecting;
        private bool communicatorConnected;

        protected FieldPlatformDriverBase(ICommunicator communicator, string paneHeader)
        {
            Communicator = communicator;
            this.paneHeader = paneHeader;
        }

        public ICommunicator Communicator { get; }

        /// <summary>The devices this one owns, filled by the host when the device is added.</summary>
        public DeviceMetadataCollection OwnedDevices { get; } = new DeviceMetadataCollection();

        public string InstrumentId => LastIdQueryResponse;

        public new string LastIdQueryResponse
        {
            get => base.LastIdQueryResponse;
            set => base.LastIdQueryResponse = value;
        }

        public abstract FieldControlState FieldControlState { get; }

        public abstract Field FieldSetPoint { get; set; }

        public abstract Field Field { get; }

        public abstract Field MaximumFieldSetpoint { get; }

        public abstract bool FieldIsVariable { get; }

        public abstract double MaxFieldControlCurrentInAmps { get; }

        public abstract double FieldControlCurrentInAmps { get; }

        public abstract bool FieldControlCurrentInAmpsSupported { get; }

        public abstract double CurrentRampRate { get; set; }

        public abstract bool HasFieldControlError { get; }

        public abstract string FieldControlErrorMessage { get; }

        public abstract bool IsFieldRamping { get; }

        public abstract void StartGoToField(Field setPoint);

        public abstract void StartGoToField(Field setPoint, double fieldRampRate);

        public abstract void GoToField(Field setPoint);

        public abstract void GoToField(Field setPoint, double fieldRampRate);

        public override void Disconnect()
        {
            if (communicatorConnected)
            {
                communicatorConnected = false;
                Communicator.Disconnect();
            }

            base.Disconnect();
        }

        /// <summary>Adds the device's pane from the host's template service.</summary>
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            var template = templateService.GetTemplate(templateService.AddTemplate(this));
            AddToMonitorPane(template);
        }

        /// <summary>The generic pane: header, value, status and the connection switch.</summary>
        public virtual void AddToMonitorPane(IMonitorPaneTemplate template)
        {
            if (string.IsNullOrEmpty(template.Header))
            {
                template.Header = $"{paneHeader} (\"{Name}\")";
            }

            template.ValueVisible = true;
            template.StatusVisible = true;
            template.ConnectionSwitchEnabled = true;
        }

        /// <summary>
        /// Sends a command. While simulated with replies held in the settings, the simulator keeps
        /// a setting's value as the reply to its query ("HEADer value" is then read by "HEADer?").
        /// </summary>
        public virtual void Write(string command)
        {
            ThrowIfNotConnected();
            var simulated = SimulatedCommands;
            if (simulated == null)
            {
                Communicator.Write(command);
                return;
            }

            var parts = command.Split(' ', 2);
            if (parts.Length == 2)
            {
                simulated[parts[0] + "?"] = parts[1];
            }
        }

        public virtual string Read()
        {
            ThrowIfNotConnected();
            return Communicator.Read();
        }

        public virtual string Query(string query)
        {
            ThrowIfNotConnected();
            var simulated = SimulatedCommands;
            return simulated != null ? SimulatedReply(simulated, query) : Communicator.Query(query);
        }

        public virtual string Query(string query, int timeoutInMilliseconds)
        {
            ThrowIfNotConnected();
            var simulated = SimulatedCommands;
            return simulated != null ? SimulatedReply(simulated, query) : Communicator.Query(query, timeoutInMilliseconds);
        }

        /// <summary>While simulated, the replies that the simulator settings hold (none: the communicator answers).</summary>
        private Dictionary<string, string> SimulatedCommands => (Settings?.CurrentInterfaceSettings as SimulatorSettings)?.SimulatedCommands;

        private string SimulatedReply(Dictionary<string, string> simulated, string query) =>
            simulated.TryGetValue(query, out var reply)
                ? reply
                : throw new InstrumentCommunicationException(Name, $"The simulator has no reply to '{query}'.");

        /// <summary>Sends a formatted query and converts the reply.</summary>
        public T Query<T>(string format, params object[] args) =>
            (T)Convert.ChangeType(Query(string.Format(CultureInfo.InvariantCulture, format, args)).Trim(), typeof(T), CultureInfo.InvariantCulture);

        /// <summary>A real interface is opened and identified; then Initialize runs while the device is connecting.</summary>
        protected override void Connect()
        {
            connecting = true;
            try
            {
                if (!IsSimulated)
                {
                    InitializeCommunicationLogger(Settings.CurrentInterfaceSettings);
                    Communicator.CommunicationLogger = CommunicationLogger;
                    LastIdQueryResponse = Communicator.Connect(Settings.CurrentInterfaceSettings, Settings.IdQuery, Settings.InstrumentSignature);
                    communicatorConnected = true;
                }

                Initialize();
            }
            catch
            {
                if (communicatorConnected)
                {
                    communicatorConnected = false;
                    Communicator.Disconnect();
                }

                throw;
            }
            finally
            {
                connecting = false;
            }
        }

        /// <summary>Passes while the device is connecting or connected.</summary>
        protected void ThrowIfNotConnecting()
        {
            if (!connecting)
            {
                ThrowIfNotConnected();
            }
        }
    }
}
