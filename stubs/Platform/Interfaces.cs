// Stand-in for the host program's MCSPlatformCommon.Interfaces and .Models (not to be had): the
// user preferences, the global execution service and the owned-device collection.
using System.Collections.Generic;
using System.ComponentModel;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Enums;

namespace MCSPlatformCommon.Interfaces
{
    public interface IUserPreferences : INotifyPropertyChanged
    {
        int PreferredCurrentDigits { get; set; }

        int PreferredVoltageDigits { get; set; }

        int PreferredFieldDigits { get; set; }

        int PreferredTemperatureDigits { get; set; }

        FieldUnits PreferredFieldUnits { get; set; }
    }

    /// <summary>Tells whether the host is running an experiment or script.</summary>
    public interface IGlobalExecutionService
    {
        event System.EventHandler<ExecutionChangedEventArgs> ExecutionChanged;

        /// <summary>True while the host runs a script, sequence or utility (for the given window, or any when null).</summary>
        bool IsExecuting(object context = null);

        /// <summary>Claims the execution for a target; false while something else runs.</summary>
        bool NotifyStartExecution(object owner, IExecutionTarget target);

        void NotifyFinishingExecution(object owner, IExecutionTarget target);
    }

    /// <summary>Something that runs under the global execution service, such as a utility.</summary>
    public interface IExecutionTarget
    {
        MCSPlatformCommon.Enums.ExecutionTargetType TargetType { get; }

        void StopExecution();
    }

    public class ExecutionChangedEventArgs : System.EventArgs
    {
        public ExecutionChangedEventArgs(bool isExecuting) => IsExecuting = isExecuting;

        public bool IsExecuting { get; }
    }
}

namespace MCSPlatformCommon.Enums
{
    public enum ExecutionTargetType
    {
        Script,
        Utility,
        UtilityTemplate
    }

    /// <summary>What the host's execution state shows.</summary>
    public enum ExecState
    {
        NotRunning,
        Executing,
        Stopped,
        Utility
    }
}

namespace MCSPlatformCommon.Events
{
    using MCSPlatformCommon.Enums;

    /// <summary>An event's payload with the window (owner) it concerns.</summary>
    public class LocalPayload<T>
    {
        public LocalPayload(object owner, T payload)
        {
            Owner = owner;
        }

        public object Owner { get; }
    }

    public class ExecStateChangedEventArgs : System.EventArgs
    {
        public ExecStateChangedEventArgs(ExecState state) => State = state;

        public ExecState State { get; }
    }

    public class ExecutionStateChangedEvent : Prism.Events.PubSubEvent<LocalPayload<ExecStateChangedEventArgs>>
    {
    }
}

namespace MCSPlatformCommon.DataAcquisition
{
    /// <summary>Tells the host that a device's settings were changed.</summary>
    public class DeviceSettingsChangedEvent : Prism.Events.PubSubEvent
    {
    }
}

namespace MCSPlatformCommon
{
    using System.Threading;

    public static class CancellationTokenSourceExtensions
    {
        /// <summary>Disposes the source if there is one and it was not disposed.</summary>
        public static void SafeDispose(this CancellationTokenSource source)
        {
            try
            {
                source?.Dispose();
            }
            catch (System.ObjectDisposedException)
            {
            }
        }

        /// <summary>Cancels the source if there is one and it was not disposed.</summary>
        public static void SafeCancel(this CancellationTokenSource source)
        {
            try
            {
                source?.Cancel();
            }
            catch (System.ObjectDisposedException)
            {
            }
        }
    }
}

namespace MCSPlatformCommon.Models
{
    /// <summary>One device of the system configuration.</summary>
    public class DeviceInfo
    {
        public DeviceInfo(IDriver device) => Device = device;

        public IDriver Device { get; }

        public MCSPlatformCommon.Settings.DeviceSettings DeviceSettings => Device.Settings;
    }

    /// <summary>The devices a composite device owns, in order.</summary>
    public class DeviceMetadataCollection : List<DeviceInfo>, IReadOnlyList<DeviceInfo>
    {
    }
}
