using PrisaDex.Zalsalix;
using PrisaDex.Zalsalix.FieldStateMachine;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MCSPlatform.Utilities;
using PrisaDex.MCSPlatform.Views;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;


using Prism.Ioc;
using Prism.Modularity;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
    /// <summary>
    /// Defines all of the registration code for this library.
    /// </summary>
    [Prism.Modularity.ModuleDependency(("FieldPlatformModule"))]
    public class Ls737Module : IModule
    {
        private IContainerProvider container;

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<Ls737SettingsView, Ls737SettingsViewModel>();
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            this.container = containerProvider;

            // Register the plugin drivers with the driver registry
            containerProvider.Resolve<IDriverRegistry>().Register(
                this.Ls737FieldControllerDriverFactory(null),
                this.Ls737FieldControllerDriverFactory);
        }

        /// <summary>
        /// Called once at registration and again for each driver built from settings, so the
        /// provider registration runs each time.
        /// </summary>
        private Ls737Driver Ls737FieldControllerDriverFactory(DeviceSettings settings)
        {
            IContainerExtension containerExtension = this.container as IContainerExtension;
            if(containerExtension != null)
            {
                containerExtension.Register<ILs737DataChannelProvider, Ls737DataChannelProvider>();
            }
            else
            {
                // Registration needs a container that accepts registrations; a read-only provider
                // fails here on every factory call.
                throw new DryIoc.ContainerException(-1, $"{nameof(IContainerProvider)} object given to {nameof(Ls737Module)} was not an object of type {nameof(IContainerExtension)}. This shouldn't happen.");
            }

            var driver = new Ls737Driver(() => new Ls737Settings(), null, this.container)
            {
                Settings = settings,
            };

            // With null settings, no configuration name is derived.
            if (settings != null)
            {
                Ls737Settings ls737Settings = (Ls737Settings)settings;
                driver.FieldConfigurationName = this.GetFieldConfigurationName(ls737Settings.FieldControllerConfigurationFileName);
            }

            return driver;
        }

        private string GetFieldConfigurationName(string filename)
        { 
            // Example: "Zalsalix EM7-CSB LS648 Gap2.json" gives "EM7 Gap2". Fewer than four
            // space-separated tokens throw IndexOutOfRangeException.
            string[] tokens = filename.Split(' ');
            string emName = tokens[1].Replace("-CSB", string.Empty);
            string gapSize = tokens[3].Replace(".json", string.Empty);

            return emName + " " + gapSize;
        }
    }
}
