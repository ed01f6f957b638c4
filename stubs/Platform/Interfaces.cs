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
        bool IsExecuting { get; }
    }
}

namespace MCSPlatformCommon.Models
{
    /// <summary>One device of the system configuration.</summary>
    public class DeviceMetadata
    {
        public DeviceMetadata(IDriver device) => Device = device;

        public IDriver Device { get; }
    }

    /// <summary>The devices a composite device owns, in order.</summary>
    public class DeviceMetadataCollection : List<DeviceMetadata>
    {
    }
}
