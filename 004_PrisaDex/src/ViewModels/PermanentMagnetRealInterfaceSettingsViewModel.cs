using PrisaDex.MCSPlatform.Utilities.ViewModels;
using Prism.Events;
using Prism.Regions;


namespace PrisaDex.ViewModels
{
    /// <summary>
    /// Settings tab with nothing to load when navigated to.
    /// </summary>
    public class PermanentMagnetRealInterfaceSettingsViewModel :
        SettingViewModelBase<PermanentMagnetRealInterfaceSettings>
    {
        public PermanentMagnetRealInterfaceSettingsViewModel(IEventAggregator eventAggregator) 
            : base(eventAggregator)
        {
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
        }
    }
}
