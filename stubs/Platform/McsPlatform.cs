// Stand-in for the host program's PrisaDex.MCSPlatform library (not to be had): the base of the
// device settings tabs.
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    /// <summary>Base of a device's settings tab, shown by navigation with the settings as a parameter.</summary>
    public abstract class DeviceSettingsTabViewModelBase : BindableBase, INavigationAware
    {
        private string title;

        protected DeviceSettingsTabViewModelBase(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        {
            EventAggregator = eventAggregator;
            GlobalExecutionService = globalExecutionService;
        }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        /// <summary>Settings cannot be edited while the host runs an experiment.</summary>
        public bool IsEditable => !GlobalExecutionService.IsExecuting;

        protected IEventAggregator EventAggregator { get; }

        protected IGlobalExecutionService GlobalExecutionService { get; }

        public virtual void OnNavigatedTo(NavigationContext navigationContext) => RaisePropertyChanged(string.Empty);

        public virtual bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public virtual void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
