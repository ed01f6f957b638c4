// The host stand-in itself: builds the container with the host's services, loads every part's
// module in dependency order, adds devices as the host's system setup does, and runs commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace PrisaDex.HostStandIn
{
    public sealed class HostApp : IDisposable
    {
        /// <summary>The parts' assemblies, as the host's module catalog lists them.</summary>
        public static readonly string[] PartAssemblies =
        {
            "FieldPlatformModule",
            "Ls64xDriverModule",
            "OpenLoopFieldControllerModule",
            "F71TeslameterModule",
            "Ls625DriverModule",
            "Ls737Module"
        };

        private readonly List<IDriver> devices = new List<IDriver>();

        public HostApp(string dataFolder, TextWriter writer)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            Output = new HostOutput(writer);
            Container = new UnityContainerExtension();
            Logger = new ConsoleLogger(Output);
            Dialogs = new DialogService(Output) { Container = Container };
            Panes = new MonitorPaneTemplateService(Output, Dialogs);
            Regions = new RegionManager(Container, Output);
            UserInterface = new HostSynchronizationContext(ex => Output.Line($"[host] unhandled exception on the dispatcher: {ex.GetType().Name}: {ex.Message}"));
            Commands = new ScriptRunner(this);
        }

        public string DataFolder { get; }

        public HostOutput Output { get; }

        public UnityContainerExtension Container { get; }

        public ConsoleLogger Logger { get; }

        public DialogService Dialogs { get; }

        public MonitorPaneTemplateService Panes { get; }

        public RegionManager Regions { get; }

        /// <summary>The user interface thread's synchronization context, under which the commands run.</summary>
        public HostSynchronizationContext UserInterface { get; }

        public DriverRegistry Drivers { get; } = new DriverRegistry();

        public DataFeed Feed { get; } = new DataFeed();

        public UserPreferences Preferences { get; } = new UserPreferences();

        public UtilityTemplateService Utilities { get; } = new UtilityTemplateService();

        public GlobalExecutionService Execution { get; } = new GlobalExecutionService();

        public DriverModuleService DriverModules { get; } = new DriverModuleService();

        public ScriptRunner Commands { get; }

        public IReadOnlyList<IDriver> Devices => devices;

        public List<string> LoadedModules { get; } = new List<string>();

        /// <summary>Registers the host's services and loads the modules.</summary>
        public void Start()
        {
            ContainerLocator.SetContainer(Container);
            ConfigureLogging();
            Container.RegisterInstance(Output);
            Container.RegisterInstance<ILoggerFacade>(Logger);
            Container.RegisterInstance<IDriverRegistry>(Drivers);
            Container.RegisterInstance<IDataFeedEngine>(Feed);
            Container.RegisterInstance<IUserPreferences>(Preferences);
            Container.RegisterInstance<IGlobalExecutionService>(Execution);
            Container.RegisterInstance<IEventAggregator>(new EventAggregator());
            Container.RegisterInstance<IRegionManager>(Regions);
            Container.RegisterInstance<IDialogService>(Dialogs);
            Container.RegisterInstance(Dialogs);
            Container.RegisterInstance<ICommonDialogService>(Dialogs);
            Container.Register(typeof(ITypedDialogService<>), typeof(TypedDialogService<>));
            Container.RegisterInstance<IProduct>(new ProductFolders(DataFolder));
            Container.RegisterInstance<IDriverModuleService>(DriverModules);
            Container.RegisterInstance<IDeviceFinder>(new DeviceFinder(() => devices));
            ScriptRunner.DeviceReference = name => new PrisaDex.MCSPlatform.Models.DeviceInfoReference(name, Device(name).DriverName);
            var shells = new WindowShells();
            Container.RegisterInstance<IMonitorPaneWindowShellService>(shells);
            Container.RegisterInstance<IWindowShellInitializationService>(shells);
            Container.RegisterInstance<IMonitorPaneTemplateService>(Panes);
            Container.RegisterInstance<IUtilityTemplateService>(Utilities);
            Container.Register<ICommunicator, HostCommunicator>();
            Container.Register<IScpiCommunicator, HostCommunicator>();
            Container.Register<ITimer, HostTimer>();
            Container.RegisterInstance<IDispatcherService>(new Dispatcher());
            HostTimer.UnhandledException = ex => Output.Line($"[host] unhandled exception in a timer: {ex.GetType().Name}: {ex.Message}");
            LoadModules();
        }

        /// <summary>Runs commands, one a line, printing each result; returns how many failed.</summary>
        public int Run(TextReader input) => Commands.Run(input);

        /// <summary>
        /// Adds a device as the host's system setup does: the driver's default settings with the
        /// given values, the registered factory, its owned devices, then its pane and utilities;
        /// the devices' settings then hear of the changed configuration.
        /// </summary>
        public IDriver AddDevice(string driverName, string deviceName, IEnumerable<KeyValuePair<string, string>> settingsValues)
        {
            if (devices.Any(d => d.Name == deviceName))
            {
                throw new ArgumentException($"A device named '{deviceName}' exists already.");
            }

            var info = Drivers.Find(driverName);
            var settings = DefaultSettings(info);
            settings.Name = deviceName;
            foreach (var (name, value) in settingsValues)
            {
                ScriptRunner.SetMember(settings, name, value);
            }

            // As the host's settings dialog shows them: checked once named.
            settings.ValidateModel();

            var device = info.Factory(settings);
            device.Name = deviceName;
            var owner = device as FieldPlatformDriverBase;
            var index = 0;
            foreach (var ownedType in info.OwnedDrivers)
            {
                var ownedInfo = Drivers.FindByType(ownedType);
                var ownedSettings = DefaultSettings(ownedInfo);
                ownedSettings.Name = $"{deviceName}#{++index}";
                var owned = ownedInfo.Factory(ownedSettings);
                owned.Name = ownedSettings.Name;
                devices.Add(owned);
                owner?.OwnedDevices.Add(new DeviceInfo(owned));
            }

            devices.Add(device);
            device.AddToMonitorPane(Panes);
            device.AddToUtilities(Utilities);
            Container.Resolve<IEventAggregator>().GetEvent<PrisaDex.MCSPlatform.Events.DeviceAddedOrRemovedFromConfigurationEvent>()
                .Publish(new PrisaDex.MCSPlatform.Models.SystemConfiguration(devices.Select(d => new DeviceInfo(d)).ToList()));
            return device;
        }

        /// <summary>Once the system's devices are added, runs what the modules asked to run then (once).</summary>
        public void DevicesAdded()
        {
            if (!DriverModules.Ran)
            {
                DriverModules.RunPostDriverInitializeActions();
            }
        }

        /// <summary>A service of the container, named by its type's name (an interface of a part or of the platform).</summary>
        public object Service(string typeName)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetExportedTypes())
                .FirstOrDefault(t => t.Name == typeName)
                ?? throw new ArgumentException($"No type named '{typeName}'.");
            return Container.Resolve(type);
        }

        public IDriver Device(string name) =>
            devices.FirstOrDefault(d => d.Name == name) ?? throw new ArgumentException($"No device named '{name}'.");

        public void Dispose()
        {
            foreach (var device in devices.AsEnumerable().Reverse())
            {
                try
                {
                    device.CancelLongRunningProcesses();
                    device.Connected = false;
                }
                catch (Exception)
                {
                    // A device that cannot disconnect cleanly is left as it is at exit.
                }
            }

            foreach (var pane in Panes.Templates)
            {
                pane.Close();
            }

            UserInterface.Dispose();
        }

        /// <summary>The drivers' log4net loggers write to files under the data folder's logs folder.</summary>
        private void ConfigureLogging()
        {
            var repository = log4net.LogManager.GetRepository(typeof(HostApp).Assembly);
            repository.ResetConfiguration();
            log4net.GlobalContext.Properties["DataFolder"] = DataFolder;
            log4net.Config.XmlConfigurator.Configure(repository, new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));
        }

        private static DeviceSettings DefaultSettings(InstantiableDriverInfo info) =>
            info.Factory(null).GetDefaultSettings();

        private void LoadModules()
        {
            // The catalog lists the parts in ModuleDependency order: FieldPlatformModule first.
            foreach (var type in PartAssemblies.Select(Assembly.Load).SelectMany(a => a.GetTypes()).Where(t => typeof(IModule).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var module = (IModule)Activator.CreateInstance(type);
                module.RegisterTypes(Container);
                module.OnInitialized(Container);
                LoadedModules.Add(type.Name);
            }
        }
    }
}
