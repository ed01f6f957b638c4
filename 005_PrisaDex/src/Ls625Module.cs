using System;
using System.Collections.Generic;
using System.Reflection;
using JetBrains.Annotations;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;

namespace PrisaDex
{
    /// <summary>
    /// Provides the Prism module that will perform registration of Ls625 controller components.
    /// </summary>
    [UsedImplicitly]
    public partial class Ls625Module : IModule
    {
        #region Public Methods and Operators

        /// <summary>
        /// Called after all modules are marked as initialized.
        /// </summary>
        /// <param name="containerProvider">
        /// The container that should be used to resolve types.
        /// </param>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Stored before registration because both factories resolve drivers through it.
            this.container = containerProvider;
            var driverRegistry = containerProvider.Resolve<IDriverRegistry>();

            this.RegisterLs625Driver(driverRegistry);
            this.RegisterLs625DualDriver(driverRegistry);
        }

        #endregion

        #region Methods

        private void RegisterLs625Driver(IDriverRegistry registry)
        {
            // A settings-less instance is built only to supply the registry's name and metadata;
            // later instances come from the factory.
            var driver = this.Ls625DriverFactory(null);
            registry.Register(
                driver,
                this.Ls625DriverFactory,
                (IEnumerable<Assembly>)null);
        }

        private void RegisterLs625DualDriver(IDriverRegistry registry)
        {
            var driver = this.Ls625DualDriverFactory(null);
            // Registers the dual driver as owning two single drivers of the listed type.
            var info = new InstantiableDriverInfo(
                driver.DriverName,
                driver.Description,
                driver.Version,
                driver.License,
                driver.GetType(),
                this.Ls625DualDriverFactory,
                (IEnumerable<Assembly>)null)
            {
                OwnedDrivers =
                {
                    "PrisaDex.Ls625Driver",
                    "PrisaDex.Ls625Driver"
                },
                DriverCategory = DriverCategory.Equipment
            };

            registry.Register(info);
        }

        private Ls625Driver Ls625DriverFactory(DeviceSettings settings)
        {
            var driver = this.container.Resolve<Ls625Driver>();
            // Settings may be null, as in the metadata instances made during registration.
            driver.Settings = settings;
            return driver;
        }

        private Ls625DualDriver Ls625DualDriverFactory(DeviceSettings settings)
        {
            var driver = this.container.Resolve<Ls625DualDriver>();
            driver.Settings = settings;
            return driver;
        }

        #endregion

        private IContainerProvider container;
    }
}
