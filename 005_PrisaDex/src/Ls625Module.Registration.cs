using MCSPlatformCommon.Interfaces;
using PrisaDex.ViewModels;
using PrisaDex.Views;
using Prism.Ioc;

namespace PrisaDex
{
    /// <summary>
    /// The registration half of the module: what the drivers' constructors and the settings page
    /// need from the container.
    /// </summary>
    public partial class Ls625Module
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<IScMagnetPowerSupplyFactory, ScMagnetPowerSupplyFactory>();
            containerRegistry.Register<ICryostatMagnetPowerSupplyDriver, Ls625Driver>();
            containerRegistry.RegisterForNavigation<Ls625SettingsView, Ls625SettingsViewModel>();
        }
    }
}
