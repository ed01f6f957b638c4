// Stand-in for the host program's PrisaDex.MCSPlatform library (not to be had): the base of the
// device settings tabs, the configuration registration types, the product's folders and the
// host services that the parts resolve.
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    /// <summary>Base of a device's settings tab, shown by navigation with the settings as a parameter.</summary>
    public abstract class DeviceSettingsTabViewModelBase : BindableBase, INavigationAware
    {
        private string title;

        protected DeviceSettingsTabViewModelBase(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        {
            EventAggregator = eventAggregator;
            GlobalExecutionService = globalExecutionService;
        }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        /// <summary>True while the host runs a measurement; settings are not edited then.</summary>
        public bool IsMeasurementExecuting => GlobalExecutionService.IsExecuting(null);

        protected IEventAggregator EventAggregator { get; }

        protected IGlobalExecutionService GlobalExecutionService { get; }

        public virtual void OnNavigatedTo(NavigationContext navigationContext) => RaisePropertyChanged(string.Empty);

        public virtual bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    /// <summary>Base of the view model that edits one part of a device's settings.</summary>
    public abstract class SettingViewModelBase<T> : BindableBase, INavigationAware
    {
        protected SettingViewModelBase(IEventAggregator eventAggregator) => EventAggregator = eventAggregator;

        protected IEventAggregator EventAggregator { get; }

        /// <summary>The settings part being edited.</summary>
        public T Model { get; set; }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
        }

        public virtual bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}

namespace PrisaDex.MCSPlatform.Models
{
    using System.Runtime.Serialization;

    /// <summary>Names a device of the system configuration that another device uses.</summary>
    [DataContract(Namespace = "")]
    public class DeviceInfoReference
    {
        public DeviceInfoReference(string deviceName, string driverName)
        {
            DeviceName = deviceName;
            DriverName = driverName;
        }

        [DataMember]
        public string DeviceName { get; private set; }

        [DataMember]
        public string DriverName { get; private set; }

        public DeviceInfoReference Copy() => new DeviceInfoReference(DeviceName, DriverName);

        public override bool Equals(object obj) => obj is DeviceInfoReference other && other.DeviceName == DeviceName && other.DriverName == DriverName;

        public override int GetHashCode() => (DeviceName ?? string.Empty).GetHashCode();

        public override string ToString() => $"{DeviceName} ({DriverName})";

        /// <summary>True when the last configuration checked no longer holds the device.</summary>
        public bool Invalid { get; private set; }

        public void Validate(SystemConfiguration configuration) =>
            Invalid = !System.Linq.Enumerable.Any(configuration.Devices, d => d.DeviceSettings?.Name == DeviceName);
    }

    /// <summary>The devices of the working system configuration.</summary>
    public class SystemConfiguration
    {
        public SystemConfiguration(System.Collections.Generic.IReadOnlyList<MCSPlatformCommon.Models.DeviceInfo> devices) => Devices = devices;

        public System.Collections.Generic.IReadOnlyList<MCSPlatformCommon.Models.DeviceInfo> Devices { get; }
    }

    /// <summary>Where a configuration is registered: pre-installed with the system, shared by all users, or the user's own.</summary>
    public enum RegistrationTypes
    {
        SystemRegistration,
        SharedRegistration,
        UserRegistration
    }
}

namespace PrisaDex.MCSPlatform.Interfaces
{
    using System;

    /// <summary>The installed product's folders.</summary>
    public interface IProduct
    {
        string PreInstalledPlatformConfigurationsDirectory { get; }

        string PublicDocumentDirectory { get; }

        string UserApplicationDataDirectory { get; }

        string PlatformConfigurationsFolderName { get; }

        string DocumentDirectory { get; }

        /// <summary>Where the field controllers' own configuration files are installed with the program.</summary>
        string PreInstalledFieldPlatformConfigurationsDirectory { get; }
    }

    /// <summary>Finds a device of the system configuration as the type its user needs.</summary>
    public interface IDeviceFinder
    {
        T LocateInstrument<T>(PrisaDex.MCSPlatform.Models.DeviceInfoReference reference);
    }

    /// <summary>Runs actions once every device's driver has been initialized.</summary>
    public interface IDriverModuleService
    {
        void RegisterPostDriverInitializeAction(Action action);
    }

    /// <summary>The main window's shell, an owner for dialogs opened while a script or sequence runs.</summary>
    public interface IWindowShellInitializationService
    {
    }
}

namespace PrisaDex.MCSPlatform.Events
{
    using Prism.Events;
    using PrisaDex.MCSPlatform.Models;

    public class DeviceAddedOrRemovedFromConfigurationEvent : PubSubEvent<SystemConfiguration>
    {
    }

    public class WorkingSystemConfigurationChangedEvent : PubSubEvent<SystemConfiguration>
    {
    }
}

namespace PrisaDex.MCSPlatform
{
    using System;
    using System.Globalization;
    using PrisaDex.MLInfrastructure;

    /// <summary>Shows a field as text, e.g. "0.5 T"; no value shows "--".</summary>
    public class FieldToFormattedTextConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is Field field ? field.ToString() : "--";
    }

    /// <summary>The monitor pane window's shell, an owner for the dialogs a pane opens.</summary>
    public interface IMonitorPaneWindowShellService
    {
    }

    public static class RegionNames
    {
        public const string DeviceSettingsTabRegion = "DeviceSettingsTabRegion";
    }
}

namespace PrisaDex.MCSPlatform.Views
{
    using System;
    using System.ComponentModel;

    /// <summary>The host's main window shell, to which views add their closing actions; nothing closes it here.</summary>
    public class WindowShell
    {
        public void AddClosingAction(Action<CancelEventArgs> action)
        {
        }
    }
}
