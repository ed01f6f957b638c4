using PrisaDex.MCSPlatform;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.ViewModels;
using PrisaDex.Views;
using MCSPlatformCommon;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Interfaces;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;

namespace PrisaDex
{
    public class FieldPlatformModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Shows the field platform view once the module is loaded.
            containerProvider.Resolve<IRegionManager>().RequestNavigate(RegionNames.FieldPlatformRegion, nameof(FieldPlatformView));
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Drivers are built by factory so each one gets settings defaults in the user's
            // preferred field units when asked for them, not at registration.
            containerRegistry.Register<ManualFieldDriver>(context =>
            {
                // The settings factory resolves preferences each time it runs, so a later change
                // to preferred units is picked up by new settings.
                return new ManualFieldDriver(() =>
                {
                    var userPreferences = context.Resolve<IUserPreferences>();
                    return new ManualFieldDriverSettings { DisplayFieldUnits = userPreferences.PreferredFieldUnits };
                },
                               context.Resolve<IGlobalExecutionService>(),
                               context.Resolve<ICommonDialogService>(),
                               context.Resolve<ICommunicator>(),
                               context.Resolve<IMonitorPaneWindowShellService>(),
                               context.Resolve<IWindowShellInitializationService>(),
                               context.Resolve<IUserPreferences>());
            });
            containerRegistry.Register<OpenLoopFieldController>(context =>
            {
                return new OpenLoopFieldController(() =>
                {
                    var userPreferences = context.Resolve<IUserPreferences>();
                    return new OpenLoopControlConfiguration { DisplayFieldUnits = userPreferences.PreferredFieldUnits };
                },
                               () =>
                               new PowerSupplyControlRealInterfaceSettings
                               { Name = PrisaDex.MCSPlatform.PowerSupplyControlRealInterfaceSettings.SettingsName },
                               context.Resolve<ISettingsPersistence>(),
                               context.Resolve<ICommunicator>());
            });
            containerRegistry.Register<PermanentMagnet>(context =>
            {
                // Permanent magnet defaults need no preferences here; its settings constructor
                // resolves preferred units itself.
                return new PermanentMagnet(() => new PermanentMagnetSettings(),
                                           context.Resolve<ISettingsPersistence>(),
                                           context.Resolve<ICommunicator>(),
                                           context.Resolve<ICommonDialogService>());
            });
            // Registered plainly because OnInitialized navigates to it by type name.
            containerRegistry.Register<FieldPlatformView>();
            containerRegistry.RegisterForNavigation<MagnetConfigurationView, MagnetConfigurationViewModel>();
            containerRegistry.RegisterForNavigation<ManualFieldDriverSettingsView, ManualFieldDriverSettingsViewModel>();
            containerRegistry.RegisterForNavigation<OpenLoopFieldControllerSettingsView, OpenLoopFieldControllerSettingsViewModel>();
            containerRegistry.RegisterForNavigation<PermanentMagnetSettingsView, PermanentMagnetSettingsViewModel>();
            // One magnet control service is shared by every consumer.
            containerRegistry.RegisterSingleton<IMagnetControlService, MagnetControlService>();
        }
    }
}
