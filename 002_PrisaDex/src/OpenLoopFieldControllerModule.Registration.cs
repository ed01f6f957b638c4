using PrisaDex.Utilities.ViewModels;
using PrisaDex.Utilities.Views;
using Prism.Ioc;

namespace PrisaDex
{
    /// <summary>
    /// The registration half of the module: the magnet power supply factory that the driver
    /// needs, the configuration editor dialog and the settings page.
    /// </summary>
    public partial class OpenLoopFieldControllerModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<IOpenLoopMagnetPowerSupplyFactory, OpenLoopMagnetPowerSupplyFactory>();
            containerRegistry.RegisterDialog<OpenLoopFieldConfigurationEditorDialogView, OpenLoopFieldConfigurationEditorDialogViewModel>();
            containerRegistry.RegisterForNavigation<OpenLoopFieldControllerSettingsView, OpenLoopFieldControllerSettingsViewModel>();
        }
    }
}
