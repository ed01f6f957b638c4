using PrisaDex.Interfaces;
using PrisaDex.MCSPlatform;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Services;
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
    public partial class FieldPlatformModule : IModule
    {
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
            containerRegistry.RegisterSingleton<IFieldControlConfigurationManager, FieldControlConfigurationManager>();
            containerRegistry.RegisterSingleton<IFieldControllerConfigurationDialogService, FieldControllerConfigurationDialogService>();
            containerRegistry.RegisterForNavigation<ManualFieldDriverSettingsView, ManualFieldDriverSettingsViewModel>();
            containerRegistry.RegisterForNavigation<PermanentMagnetSettingsView, PermanentMagnetSettingsViewModel>();
        }
    }
}
