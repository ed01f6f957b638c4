using System.Reflection;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;

namespace PrisaDex
{
    [ModuleDependency("FieldPlatformModule")]
    public partial class OpenLoopFieldControllerModule : IModule
    {
        #region IModule methods

        /// <summary>
        /// Registers the driver factory with the platform driver registry once the container is
        /// ready.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Kept so the factory can resolve a fresh driver each time it is called.
            this.container = containerProvider;

            var registry = containerProvider.Resolve<IDriverRegistry>();
            // A driver built with null settings serves as the registry's template instance; the
            // factory itself is passed for later creation with real settings.
            registry.Register(this.OpenLoopFieldControllerDriverFactory((DeviceSettings)null), this.OpenLoopFieldControllerDriverFactory, (Assembly[])null);
        }

        #endregion IModule methods

        #region private methods

        /// <summary>
        /// Creates a new instance of the open loop field controller driver.  Passes the device's
        /// settings into the driver.
        /// </summary>
        /// <param name="settings">If this is not null, this represents the current settings
        /// for the device.</param>
        /// <returns>An instance of the open loop field controller driver.</returns>
        private OpenLoopFieldControllerDriver OpenLoopFieldControllerDriverFactory(DeviceSettings settings)
        {
            var result = this.container.Resolve<OpenLoopFieldControllerDriver>();
            result.Settings = settings;
            return result;
        }

        #endregion private methods

        #region fields

        private IContainerProvider container;

        #endregion fields
    }
}
