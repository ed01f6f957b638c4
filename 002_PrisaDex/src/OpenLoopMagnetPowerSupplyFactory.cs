using System;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using MCSPlatformCommon.Drivers;

namespace PrisaDex
{
    /// <summary>
    /// Locates the chosen magnet power supply, connects it, and keeps a single disconnect callback
    /// registered for this factory.
    /// </summary>
    public class OpenLoopMagnetPowerSupplyFactory : IOpenLoopMagnetPowerSupplyFactory
    {
        private readonly IDeviceFinder deviceFinder;
        private int magnetPowerSupplyDisconnectKey;
        private IMagnetPowerSupplyDriver registeredMagnetPowerSupplyDriver;

        public OpenLoopMagnetPowerSupplyFactory(IDeviceFinder deviceFinder)
        {
            this.deviceFinder = deviceFinder;
        }

        public IMagnetPowerSupplyDriver Create(DeviceInfoReference deviceToFind, Action disconnectCallback)
        {
            IMagnetPowerSupplyDriver magnetPowerSupplyDriver = this.deviceFinder.LocateInstrument<IMagnetPowerSupplyDriver>(deviceToFind);

            // Removes the callback left by the previous Create so repeated calls do not stack
            // callbacks; on the first call there is no previous callback.
            if (this.registeredMagnetPowerSupplyDriver != null)
            {
                this.registeredMagnetPowerSupplyDriver.UnRegisterDisconnectCallback(this.magnetPowerSupplyDisconnectKey);
            }
            // The new key replaces the old one; only the latest callback can be removed later.
            this.magnetPowerSupplyDisconnectKey = magnetPowerSupplyDriver.RegisterDisconnectCallback(disconnectCallback, 750);
            this.registeredMagnetPowerSupplyDriver = magnetPowerSupplyDriver;
            // The callback is registered before connecting, so a disconnect after connecting is
            // reported.
            magnetPowerSupplyDriver.Connected = true;

            return magnetPowerSupplyDriver;
        }
    }
}
