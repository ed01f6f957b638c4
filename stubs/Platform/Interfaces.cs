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

        FieldUnits PreferredFieldUnits { get; set; }
    }

    /// <summary>Tells whether the host is running an experiment or script.</summary>
    public interface IGlobalExecutionService
    {
        /// <summary>True while the host runs a script or sequence (for the given window, or any when null).</summary>
        bool IsExecuting(object context);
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
