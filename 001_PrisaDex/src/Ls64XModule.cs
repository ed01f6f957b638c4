using System; 
using MCSPlatformCommon.Drivers; 
using MCSPlatformCommon.Settings; 
using PrisaDex.MLInfrastructure.PrismExtensions; 
using Prism.Ioc; 
using Prism.Modularity; 

namespace PrisaDex 
{ 
    /// <summary> 
    /// Defines the LS-64X CVS module for registration with Prism. 
    /// </summary> 
    [ModuleDependency("FieldPlatformModule")] 
    public class Ls64XModule : IModule 
    { 
        /// <summary>
        /// The provider is kept because the driver factory resolves a new driver from it each time
        /// it is called.
        /// </summary>
        private IContainerProvider container; 

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<ILs64XFactory, Ls64XFactory>();
            containerRegistry.RegisterForNavigation<Ls64XSettingsView, Ls64XSettingsViewModel>();
        }

        /// <summary> 
        /// This method runs after the dependent modules and then this module has been initialized. 
        /// </summary> 
        /// <param name="containerProvider">The container provider.</param> 
        public void OnInitialized(IContainerProvider containerProvider) 
        { 
            container = containerProvider; 

            // The factory lets a simulator be built from given settings instead of relying on the
            // container to supply them.
            container.RegisterCustomFactory<Func<Ls64XSettings, Ls64XSimulator>>( 
                () => new Func<Ls64XSettings, Ls64XSimulator>(settings => 
                { 
                    return new Ls64XSimulator(settings); 
                }) 
            ); 

            IDriverRegistry driverRegistry = containerProvider.Resolve<IDriverRegistry>(); 
            // One driver is built with null settings and passed to the registry alongside the
            // factory itself. That first call needs the container field, which was set above.
            driverRegistry.Register(Ls64XDriverFactory(null), Ls64XDriverFactory, null); 
        } 

        private Ls64XDriver Ls64XDriverFactory(DeviceSettings settings) 
        { 
            var driver = container.Resolve<Ls64XDriver>(); 
            // Settings are assigned after resolution, and they may be null.
            driver.Settings = settings; 
            return driver; 
        } 
    } 
} 
