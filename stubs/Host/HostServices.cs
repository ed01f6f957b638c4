// Stand-ins for the host program's services (the host is not to be had): each does the host's
// part and no more, printing what a person would see.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using ITimer = PrisaDex.MLInfrastructure.Interfaces.ITimer;

namespace PrisaDex.HostStandIn
{
    /// <summary>Everything the host prints goes through here, one line at a time.</summary>
    public sealed class HostOutput
    {
        private readonly TextWriter writer;

        public HostOutput(TextWriter writer) => this.writer = writer;

        public void Line(string text)
        {
            lock (writer)
            {
                writer.WriteLine(text);
                writer.Flush();
            }
        }
    }

    public sealed class ConsoleLogger : ILoggerFacade
    {
        private readonly HostOutput output;

        public ConsoleLogger(HostOutput output) => this.output = output;

        public void Log(string message, Category category, Priority priority = Priority.None)
        {
            if (category == Category.Debug)
            {
                return;
            }

            output.Line($"[log {category}] {message}");
        }
    }

    /// <summary>A real timer: Tick is raised on a pool thread every Interval while started, never overlapping itself.</summary>
    public sealed class HostTimer : ITimer, IDisposable
    {
        private readonly Timer timer;
        private int running;

        public HostTimer() => timer = new Timer(_ => OnTick());

        /// <summary>Where an exception that a Tick handler lets out goes, as the host's unhandled-exception handler.</summary>
        public static Action<Exception> UnhandledException { get; set; }

        public event EventHandler Tick;

        public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);

        public bool IsEnabled { get; private set; }

        public void Start()
        {
            IsEnabled = true;
            timer.Change(Interval, Interval);
        }

        public void Stop()
        {
            IsEnabled = false;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose() => timer.Dispose();

        private void OnTick()
        {
            if (!IsEnabled || Interlocked.Exchange(ref running, 1) == 1)
            {
                return;
            }

            try
            {
                Tick?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                UnhandledException?.Invoke(ex);
            }
            finally
            {
                Interlocked.Exchange(ref running, 0);
            }
        }
    }

    public sealed class UserPreferences : IUserPreferences
    {
        private int currentDigits = 4;
        private int voltageDigits = 4;
        private int fieldDigits = 4;
        private int temperatureDigits = 3;
        private FieldUnits fieldUnits = FieldUnits.Tesla;

        public event PropertyChangedEventHandler PropertyChanged;

        public int PreferredCurrentDigits { get => currentDigits; set => Set(ref currentDigits, value); }

        public int PreferredVoltageDigits { get => voltageDigits; set => Set(ref voltageDigits, value); }

        public int PreferredFieldDigits { get => fieldDigits; set => Set(ref fieldDigits, value); }

        public int PreferredTemperatureDigits { get => temperatureDigits; set => Set(ref temperatureDigits, value); }

        public FieldUnits PreferredFieldUnits { get => fieldUnits; set => Set(ref fieldUnits, value); }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>The product's folders, under the data folder given on the command line.</summary>
    public sealed class ProductFolders : IProduct
    {
        public ProductFolders(string dataFolder)
        {
            PreInstalledPlatformConfigurationsDirectory = Path.Combine(dataFolder, "PreInstalled");
            PublicDocumentDirectory = Path.Combine(dataFolder, "Public");
            UserApplicationDataDirectory = Path.Combine(dataFolder, "User");
            DocumentDirectory = Path.Combine(dataFolder, "Documents");
        }

        /// <summary>The field controllers' configurations that the parts install with the program.</summary>
        public string PreInstalledFieldPlatformConfigurationsDirectory => Path.Combine(AppContext.BaseDirectory, "FieldPlatformConfigurations");

        public string PreInstalledPlatformConfigurationsDirectory { get; }

        public string PublicDocumentDirectory { get; }

        public string UserApplicationDataDirectory { get; }

        public string PlatformConfigurationsFolderName => "PlatformConfigurations";

        public string DocumentDirectory { get; }
    }

    /// <summary>Keeps the actions that modules register and runs them once the devices are added.</summary>
    public sealed class DriverModuleService : IDriverModuleService
    {
        private readonly List<Action> actions = new List<Action>();

        public bool Ran { get; private set; }

        public void RegisterPostDriverInitializeAction(Action action) => actions.Add(action);

        public void RunPostDriverInitializeActions()
        {
            Ran = true;
            foreach (var action in actions)
            {
                action();
            }
        }
    }

    /// <summary>Finds an added device by the reference's device name, as the type asked for.</summary>
    public sealed class DeviceFinder : IDeviceFinder
    {
        private readonly Func<IEnumerable<IDriver>> devices;

        public DeviceFinder(Func<IEnumerable<IDriver>> devices) => this.devices = devices;

        public T LocateInstrument<T>(PrisaDex.MCSPlatform.Models.DeviceInfoReference reference) =>
            devices().Where(d => d.Name == reference?.DeviceName).OfType<T>().FirstOrDefault()
            ?? throw new InvalidOperationException($"No device {reference} of type {typeof(T).Name} is in the system configuration.");
    }

    /// <summary>The windows that own dialogs; nothing is shown here.</summary>
    public sealed class WindowShells : IMonitorPaneWindowShellService, IWindowShellInitializationService
    {
    }

    /// <summary>One execution at a time: a target such as a utility's run.</summary>
    public sealed class GlobalExecutionService : IGlobalExecutionService
    {
        private IExecutionTarget running;

        public event EventHandler<ExecutionChangedEventArgs> ExecutionChanged;

        public bool IsExecuting(object context = null) => running != null;

        public bool NotifyStartExecution(object owner, IExecutionTarget target)
        {
            lock (this)
            {
                if (IsExecuting())
                {
                    return false;
                }

                running = target;
            }

            ExecutionChanged?.Invoke(this, new ExecutionChangedEventArgs(true));
            return true;
        }

        public void NotifyFinishingExecution(object owner, IExecutionTarget target)
        {
            lock (this)
            {
                if (running != target)
                {
                    return;
                }

                running = null;
            }

            ExecutionChanged?.Invoke(this, new ExecutionChangedEventArgs(false));
        }
    }

    /// <summary>No instrument is attached to this machine: a real interface cannot be opened.</summary>
    public sealed class HostCommunicator : IScpiCommunicator
    {
        public ICommunicationLogger CommunicationLogger { get; set; }

        public string ActualResource => "none";

        public bool IsSimulator => false;

        public string InstrumentSignature { get; set; }

        public void Dispose()
        {
        }

        public string Connect(InterfaceSettings interfaceSettings, string idQuery, string instrumentSignature) =>
            throw new InstrumentCommunicationException(
                $"No instrument is attached to the host stand-in: the {interfaceSettings?.Name} interface cannot be opened; use the Simulator interface.");

        public void Disconnect()
        {
        }

        public string Query(string query) => throw NotConnected();

        public string Query(string query, int timeoutInMilliseconds) => throw NotConnected();

        public string Read() => throw NotConnected();

        public void Write(string command) => throw NotConnected();

        private static InstrumentCommunicationException NotConnected() =>
            new InstrumentCommunicationException("No instrument is attached to the host stand-in.");
    }

    /// <summary>The data feed: keeps every channel the drivers add, to be listed by instrument.</summary>
    public sealed class DataFeed : IDataFeedEngine
    {
        private readonly List<DataChannel> channels = new List<DataChannel>();

        public void AddRange(IEnumerable<DataChannel> added)
        {
            lock (channels)
            {
                channels.AddRange(added);
            }
        }

        public IReadOnlyList<DataChannel> ChannelsOf(string instrumentName)
        {
            lock (channels)
            {
                return channels.Where(c => c.InstrumentName == instrumentName).ToList();
            }
        }
    }

    /// <summary>The driver types that modules registered, by driver name.</summary>
    public sealed class DriverRegistry : IDriverRegistry
    {
        private readonly List<(InstantiableDriverInfo Info, IDriver Template)> drivers = new List<(InstantiableDriverInfo, IDriver)>();

        public IEnumerable<InstantiableDriverInfo> Drivers => drivers.Select(d => d.Info);

        public void Register(IDriver template, Func<DeviceSettings, IDriver> factory, IEnumerable<Assembly> assemblies = null) =>
            drivers.Add((new InstantiableDriverInfo(template.DriverName, template.Description, template.Version, template.License,
                template.GetType(), factory, assemblies), template));

        public void Register(InstantiableDriverInfo driverInfo) => drivers.Add((driverInfo, null));

        public InstantiableDriverInfo Find(string driverName) =>
            drivers.Select(d => d.Info).FirstOrDefault(i => string.Equals(i.DriverName, driverName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"No driver named '{driverName}' is registered.");

        public InstantiableDriverInfo FindByType(string typeFullName) =>
            drivers.Select(d => d.Info).FirstOrDefault(i => i.DriverType.FullName == typeFullName)
            ?? throw new ArgumentException($"No driver of type '{typeFullName}' is registered.");
    }

    /// <summary>One device's pane: what the driver sets is kept; faults and errors are printed.</summary>
    public sealed class MonitorPaneTemplate : IMonitorPaneTemplate
    {
        private readonly HostOutput output;
        private readonly DialogService dialogs;

        public MonitorPaneTemplate(IDriver driver, HostOutput output, DialogService dialogs)
        {
            Driver = driver;
            this.output = output;
            this.dialogs = dialogs;
        }

        public event EventHandler TemplateClosing;

        public IDriver Driver { get; }

        public string Header { get; set; }

        public object EmbeddedView { get; set; }

        public bool ValueVisible { get; set; }

        public bool StatusVisible { get; set; }

        public bool ConnectionSwitchEnabled { get; set; }

        public string Value { get; set; }

        public string Status { get; set; }

        public string Fault { get; private set; }

        public ITimer RefreshTimer { get; } = new HostTimer();

        /// <summary>The view model behind the pane's embedded view.</summary>
        public object ViewModel => EmbeddedView is FrameworkElement view ? view.DataContext : EmbeddedView;

        public void SetFault(string fault)
        {
            if (Fault != fault)
            {
                output.Line($"[pane {Driver.Name}] fault: {fault}");
            }

            Fault = fault;
        }

        public void ClearFault() => Fault = null;

        public void LogError(string message, Category category) => output.Line($"[pane {Driver.Name}] {category}: {message}");

        public void ShowErrorDialog(string header, string message, MessageBoxImage image = MessageBoxImage.Warning, string details = "", object owner = null) =>
            dialogs.Show(header, message, MessageBoxButton.OK, image);

        public MessageBoxResult ShowMessageBox(string message, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult) =>
            dialogs.ShowMessageBox(this, message, buttons, image, defaultResult);

        public void ReportCommunicationsError(InstrumentCommunicationException exception) =>
            output.Line($"[pane {Driver.Name}] communication error: {exception.Message}");

        public void ReportMonitorPaneOperationException(Exception exception, string message) =>
            output.Line($"[pane {Driver.Name}] {message}: {exception.Message}");

        public void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string message)
        {
            output.Line($"[pane {Driver.Name}] {message}: {exception.Message}; disconnecting");
            Driver.Connected = false;
        }

        public void Close()
        {
            TemplateClosing?.Invoke(this, EventArgs.Empty);
            RefreshTimer.Stop();
        }
    }

    public sealed class MonitorPaneTemplateService : IMonitorPaneTemplateService
    {
        private readonly ConcurrentDictionary<string, MonitorPaneTemplate> templates = new ConcurrentDictionary<string, MonitorPaneTemplate>();
        private readonly HostOutput output;
        private readonly DialogService dialogs;

        public MonitorPaneTemplateService(HostOutput output, DialogService dialogs)
        {
            this.output = output;
            this.dialogs = dialogs;
        }

        public IEnumerable<MonitorPaneTemplate> Templates => templates.Values;

        public string AddTemplate(IDriver driver)
        {
            var id = Guid.NewGuid().ToString();
            templates[id] = new MonitorPaneTemplate(driver, output, dialogs);
            return id;
        }

        public IMonitorPaneTemplate GetTemplate(string templateId) => templates[templateId];

        public MonitorPaneTemplate TemplateOf(IDriver driver) => templates.Values.FirstOrDefault(t => t.Driver == driver);
    }

    /// <summary>The installed utilities; opening one builds its view and calls its navigation-complete callback.</summary>
    public sealed class UtilityTemplateService : IUtilityTemplateService
    {
        private readonly List<UtilityTemplateParameters> utilities = new List<UtilityTemplateParameters>();
        private readonly Dictionary<UtilityTemplateParameters, object> opened = new Dictionary<UtilityTemplateParameters, object>();

        public bool IsUtilityInstalled(string header) => utilities.Any(u => u.Header == header);

        public void AddUtility(UtilityTemplateParameters parameters) => utilities.Add(parameters);

        /// <summary>The view model of an installed utility, as the host shows it when the person opens it.</summary>
        public object Open(string header)
        {
            var utility = utilities.FirstOrDefault(u => u.Header == header)
                          ?? throw new ArgumentException($"No utility '{header}' is installed.");
            if (!utility.NavigationEnabled)
            {
                throw new InvalidOperationException($"The utility '{header}' is not available now.");
            }

            if (!opened.TryGetValue(utility, out var viewModel))
            {
                var view = utility.ViewFactory();
                utility.RibbonTabFactory?.Invoke();
                viewModel = view is FrameworkElement element ? element.DataContext : view;
                opened[utility] = viewModel;
                utility.NavigationCompleteCallback?.Invoke(new UtilityTemplate { Header = header });
            }

            return viewModel;
        }

        private sealed class UtilityTemplate : IUtilityTemplate
        {
            public string Header { get; set; }
        }
    }

    /// <summary>There is one thread for the user interface here: actions run at once.</summary>
    public sealed class Dispatcher : IDispatcherService
    {
        public void Invoke(Action action) => action();
    }

    /// <summary>
    /// The synchronization context of the user interface thread, as WPF's dispatcher gives it: what
    /// is posted to it (progress reports, continuations of awaits) runs on one thread of its own,
    /// one at a time, in order. What is posted once the host has closed is dropped.
    /// </summary>
    public sealed class HostSynchronizationContext : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> queue = new BlockingCollection<(SendOrPostCallback, object)>();

        /// <param name="unhandledException">Where an exception that a callback lets out goes, as the host's unhandled-exception handler.</param>
        public HostSynchronizationContext(Action<Exception> unhandledException)
        {
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (callback, state) in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        callback(state);
                    }
                    catch (Exception ex)
                    {
                        unhandledException(ex);
                    }
                }
            })
            { IsBackground = true, Name = "host dispatcher" };
            thread.Start();
        }

        /// <summary>
        /// Only Post is overridden. Send runs the callback at once on the calling thread, as the
        /// base SynchronizationContext does, whereas WPF's dispatcher context runs it on the
        /// dispatcher thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue)
            {
                if (!queue.IsAddingCompleted)
                {
                    queue.Add((d, state));
                }
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Dispose()
        {
            lock (queue)
            {
                queue.CompleteAdding();
            }
        }
    }

    /// <summary>
    /// Shows a message by printing it, and answers with the next answer the script gave, else with
    /// the default button.
    /// </summary>
    public sealed class DialogService : IDialogService, ICommonDialogService
    {
        private readonly HostOutput output;
        private readonly ConcurrentQueue<string> answers = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> files = new ConcurrentQueue<string>();

        public DialogService(HostOutput output) => this.output = output;

        public IContainerProvider Container { get; set; }

        public void Answer(string answer) => answers.Enqueue(answer);

        /// <summary>The path the next file dialog returns; without one a file dialog is cancelled.</summary>
        public void File(string path) => files.Enqueue(path);

        public void ShowMessageBox(object owner, string message) => output.Line($"[dialog] {message} -> OK");

        public MessageBoxResult ShowMessageBox(object owner, string message, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            var answer = NextAnswer(defaultResult == MessageBoxResult.None ? (buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK) : defaultResult);
            output.Line($"[dialog {image}] {message} -> {answer}");
            return answer;
        }

        public void ShowErrorDialog(object owner, string caption, string message, MessageBoxImage image, string details = "", object context = null) =>
            output.Line($"[dialog {image}] {caption}: {message}");

        public MessageBoxResult ShowSaveDontSaveMessageBox(object owner, string message, string caption) =>
            Show(caption, message, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        public bool ShowOpenFileDialog(object owner, string fileName, string extension, string filter, string initialDirectory, out string path) =>
            FileDialog("open", out path);

        public bool ShowSaveFileDialog(object owner, string defaultFileName, string extension, string filter, bool overwritePrompt, out string path) =>
            FileDialog("save", out path);

        private bool FileDialog(string kind, out string path)
        {
            var chosen = files.TryDequeue(out path);
            output.Line($"[dialog] {kind} file -> {(chosen ? path : "cancelled")}");
            return chosen;
        }

        public MessageBoxResult Show(string caption, string message, MessageBoxButton buttons, MessageBoxImage image)
        {
            var answer = NextAnswer(buttons == MessageBoxButton.OK || buttons == MessageBoxButton.OKCancel ? MessageBoxResult.OK : MessageBoxResult.Yes);
            output.Line($"[dialog {image}] {caption}: {message} -> {answer}");
            return answer;
        }

        /// <summary>
        /// Prism keeps Show non-modal; here Show goes the same way as ShowDialog.
        /// </summary>
        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) => ShowDialog(name, parameters, callback);

        /// <summary>The dialog window open now, if any (its view model).</summary>
        public object OpenDialog { get; private set; }

        /// <summary>
        /// Opens a registered dialog's view model; it stays open, for the script to work in, until
        /// it asks to close or the script closes it.
        /// </summary>
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            var viewModelType = ViewModelLocationProvider.GetViewModelType(name)
                                ?? throw new ArgumentException($"No dialog named '{name}' is registered.");
            var viewModel = Container.Resolve(viewModelType);
            var aware = viewModel as IDialogAware;
            if (aware != null)
            {
                // Prism's dialog service asks CanCloseDialog before the window closes. Here, a
                // close the view model requests goes ahead without asking.
                aware.RequestClose += result =>
                {
                    OpenDialog = null;
                    aware.OnDialogClosed();
                    output.Line($"[dialog] {aware.Title ?? name} closed: {result.Result}");
                    callback?.Invoke(result);
                };
                aware.OnDialogOpened(parameters ?? new DialogParameters());
            }

            // Unlike Prism, whose ShowDialog returns only once the modal window has closed, this
            // returns with the dialog still open.
            OpenDialog = viewModel;
            output.Line($"[dialog] {aware?.Title ?? name} opened");
        }

        /// <summary>Closes the open dialog as its window's close button does.</summary>
        public void CloseDialog(ButtonResult result)
        {
            if (OpenDialog is IDialogAware aware && aware.CanCloseDialog())
            {
                var raise = aware.GetType().GetField(nameof(IDialogAware.RequestClose), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(aware) as Action<IDialogResult>;
                raise?.Invoke(new DialogResult(result));
            }

            OpenDialog = null;
        }

        private MessageBoxResult NextAnswer(MessageBoxResult fallback) =>
            answers.TryDequeue(out var answer) && Enum.TryParse<MessageBoxResult>(answer, true, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Shows a dialog window: it gets its data context, and the script's answer (OK unless told
    /// otherwise) becomes its result.
    /// </summary>
    public sealed class TypedDialogService<TDialog> : ITypedDialogService<TDialog>
        where TDialog : Window, new()
    {
        private readonly DialogService dialogs;

        public TypedDialogService(DialogService dialogs) => this.dialogs = dialogs;

        public object DialogDataContext { private get; set; }

        public bool? ShowDialog(object owner)
        {
            var dialog = new TDialog { DataContext = DialogDataContext };
            dialog.DialogResult = dialogs.Show(dialog.Title ?? typeof(TDialog).Name, "shown", MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.OK;
            return dialog.ShowDialog();
        }
    }

    /// <summary>
    /// Navigating to a view name builds the registered view with its view model, calls
    /// OnNavigatedTo with the parameters, and keeps the view model as the region's active one.
    /// </summary>
    public sealed class RegionManager : IRegionManager
    {
        private readonly IContainerProvider container;
        private readonly HostOutput output;
        private readonly ConcurrentDictionary<string, object> active = new ConcurrentDictionary<string, object>();

        public RegionManager(IContainerProvider container, HostOutput output)
        {
            this.container = container;
            this.output = output;
        }

        public object ActiveViewModel(string regionName) => active.TryGetValue(regionName, out var viewModel) ? viewModel : null;

        public void RequestNavigate(string regionName, string target) => RequestNavigate(regionName, target, null, null);

        public void RequestNavigate(string regionName, string target, NavigationParameters navigationParameters) =>
            RequestNavigate(regionName, target, null, navigationParameters);

        public void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            var context = new NavigationContext(new Uri(target, UriKind.Relative), navigationParameters);
            try
            {
                var view = container.Resolve(typeof(object), target);
                var viewModel = view is FrameworkElement element ? element.DataContext : null;
                viewModel ??= container.Resolve(ViewModelLocationProvider.GetViewModelType(target));
                if (view is FrameworkElement withoutContext && withoutContext.DataContext == null)
                {
                    withoutContext.DataContext = viewModel;
                }

                (viewModel as INavigationAware)?.OnNavigatedTo(context);
                // Unlike Prism's region navigation, the view model active before is never sent
                // OnNavigatedFrom. IConfirmNavigationRequest is not asked, and IsNavigationTarget
                // is not consulted to reuse an existing view, so every navigation builds a new
                // one.
                active[regionName] = viewModel;
                navigationCallback?.Invoke(new NavigationResult(context, true));
            }
            catch (Exception ex)
            {
                output.Line($"[navigation] {target} in {regionName} failed: {ex.GetBaseException().Message}");
                navigationCallback?.Invoke(new NavigationResult(context, false, ex));
            }
        }
    }
}
