using System;
using Prism.Ioc;
using Prism.Modularity;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.Linearization;

namespace PrisaDex
{
    [ModuleDependency("FieldPlatformModule")]
    public sealed class F71TeslameterModule : IModule
    {
        private IContainerProvider container;

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<ILinearizationDataCollectionEngine, LinearizationDataCollectionEngine>();
            containerRegistry.Register<ILinearizationResultsExportService, LinearizationResultsExportService>();
            containerRegistry.RegisterForNavigation<F71TeslameterSettingsView, F71TeslameterSettingsViewModel>();
        }

        /// <summary>
        /// Called when module is initialized.
        /// Used to register custom device factory
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Kept in a field because the simulator and driver factories resolve from the
            // container later, when they are invoked, not during initialization.
            container = containerProvider;
            // register simulator factory to resolve F71TeslameterSimulator with actual settings
            container.RegisterCustomFactory<Func<F71TeslameterSettings, F71TeslameterSimulator>>(() => new Func<F71TeslameterSettings, F71TeslameterSimulator>(settings =>
            {
                // Resolved on every call, so each simulator gets the timer the container supplies
                // at that moment.
                var timer = container.Resolve<ITimer>();
                return new F71TeslameterSimulator(settings, timer);
            }));

            // register driver factory
            containerProvider.Resolve<IDriverRegistry>().Register(F71TeslameterDriverFactory(null), F71TeslameterDriverFactory, new[] { typeof(FieldPlatformModule).Assembly });
        }

        /// <summary>
        /// Also called once with null settings during registration, so it must tolerate a null and
        /// return a driver whose Settings is null.
        /// </summary>
        private F71TeslameterDriver F71TeslameterDriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<F71TeslameterDriver>();
            driver.Settings = settings;
            return driver;
        }
    }
}
