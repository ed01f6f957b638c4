using PrisaDex.MCSPlatform.Models;
using MCSPlatformCommon.Drivers;
using System;

namespace PrisaDex
{
    /// <summary>
    /// Creates power supply drivers for open-loop control.
    /// </summary>
    public interface IOpenLoopMagnetPowerSupplyFactory
    {
        /// <summary>
        /// Invokes disconnectCallback when the device disconnects.
        /// </summary>
        IMagnetPowerSupplyDriver Create(DeviceInfoReference deviceToFind, Action disconnectCallback);
    }
}
