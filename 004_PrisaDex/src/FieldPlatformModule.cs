using System.Threading.Tasks;
using System.Windows;
using PrisaDex.Interfaces;
using PrisaDex.MCSPlatform.Interfaces;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;

namespace PrisaDex
{
    public partial class FieldPlatformModule : IModule
    {
        private IContainerProvider container;

        public void OnInitialized(IContainerProvider containerProvider)
        {
            container = containerProvider;

            var deviceList = containerProvider.Resolve<IDriverRegistry>();
            // The driver built with null settings acts as the registration template. The factory
            // itself is passed in so that each configured device gets its own instance.
            deviceList.Register(PermanentMagnetDriverFactory(null),
                                PermanentMagnetDriverFactory);

            deviceList.Register(ManualFieldDriverFactory(null),
                                ManualFieldDriverFactory);

            // Configurations are checked again only after drivers have started. Blocking here
            // makes the scan finish before the duplicate dialog opens.
            containerProvider.Resolve<IDriverModuleService>().RegisterPostDriverInitializeAction(() =>
            {
                var rescanTask = containerProvider.Resolve<IFieldControlConfigurationManager>().RescanConfigurations();
                Task.WaitAll(rescanTask);
                // The owner window can be null if the main window has no owner.
                containerProvider.Resolve<IFieldControllerConfigurationDialogService>().ShowDuplicateConfigurationsDialog(Application.Current.MainWindow?.Owner);
            });
        }

        private PermanentMagnetDriver PermanentMagnetDriverFactory(DeviceSettings settings)
        {
            // These factories rely on the container stored in OnInitialized, so they must not run
            // before that.
            var driver = container.Resolve<PermanentMagnetDriver>();
            driver.Settings = settings;
            return driver;
        }

        private ManualFieldDriver ManualFieldDriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<ManualFieldDriver>();
            driver.Settings = settings;
            return driver;
        }
    }
}
