using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
    public interface IScMagnetPowerSupplyFactory
    {
        /// <summary>
        /// Builds a supply bound to the given communicator and interface settings.
        /// </summary>
        IScMagnetPowerSupply Create(ICommunicator communicator, InterfaceSettings settings);
    }
}
