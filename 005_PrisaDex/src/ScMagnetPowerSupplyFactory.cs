using System;
using System.Diagnostics.CodeAnalysis;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
    /// <summary>
    /// Represents a factory that creates <see cref="IScMagnetPowerSupply"/> objects based on
    /// the properties of an interface settings object.
    /// </summary>
    [SuppressMessage("ReSharper", "LRI: Blank line or block end required")]
    public sealed class ScMagnetPowerSupplyFactory : IScMagnetPowerSupplyFactory
    {
        private readonly Func<Ls625Real> realFactory;
        private readonly Func<Ls625Simulator> simulatedFactory;

        public ScMagnetPowerSupplyFactory(Func<Ls625Real> realFactory, Func<Ls625Simulator> simulatedFactory)
        {
            this.realFactory = realFactory;
            this.simulatedFactory = simulatedFactory;
        }

        /// <summary>
        /// Only an interface named "Simulator" gets the simulator, which never uses the
        /// communicator; any other name gets the real supply.
        /// </summary>
        public IScMagnetPowerSupply Create(ICommunicator communicator, InterfaceSettings settings)
        {
            if (settings.Name == "Simulator")
            {
                return this.simulatedFactory.Invoke();
            }

            var result = this.realFactory.Invoke();
            result.Communicator = communicator;
            return result;
        }
    }
}
