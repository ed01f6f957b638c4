using PrisaDex.Zalsalix;
using MCSPlatformCommon.Drivers;

namespace PrisaDex
{
    /// <summary>
    /// Hooks the 737 data channels into the monitor pane and utilities UI.
    /// </summary>
    public interface ILs737DataChannelProvider
    {
        int PreferredFieldDigits { get; set; }

        void AddToMonitorPane(Ls737Driver driver, IMonitorPaneTemplateService templateService);
        void AddToUtilities(IUtilityTemplateService templateService);
        void DisconnectCallback();
    }
}
