using System.ComponentModel;
using Prism.Regions;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using Prism.Ioc;

namespace PrisaDex.ViewModels
{
    public class Ls625SettingsViewModel : DeviceSettingsTabViewModelBase
    {
        private readonly IUserPreferences userPreferences;
        private Ls625Settings ls625Settings;

        public Ls625SettingsViewModel(
            IEventAggregator eventAggregator,
            IUserPreferences userPreferences,
            IGlobalExecutionService globalExecutionService)
            : base(eventAggregator, globalExecutionService)
        {
            this.userPreferences = userPreferences;
            // The weak handler lets the preferences object avoid holding this view model alive.
            Utilities.AddWeakPropertyChangedHandler(this.userPreferences, this.UserPreferences_PropertyChanged);

            this.Title = "Power Supply Settings";
        }

        public int PreferredFieldDigits
        {
            get
            {
                return this.userPreferences.PreferredFieldDigits;
            }
        }

        /// <summary>
        /// Each setter validates the settings and re-raises the tri-state toggle, which mirrors
        /// this flag.
        /// </summary>
        public bool ApplyGoToFieldAtFinish
        {
            get
            {
                return this.ls625Settings.ApplyGoToFieldAtFinish;
            }

            set
            {
                if (this.ls625Settings.ApplyGoToFieldAtFinish != value)
                {
                    this.ls625Settings.ApplyGoToFieldAtFinish = value;
                    this.ls625Settings.ValidateModel();
                    this.RaisePropertyChanged(nameof(ApplyGoToFieldAtFinish));
                    this.RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Shown in the user's preferred units but stored in the units the settings already hold.
        /// </summary>
        public Field FieldAtFinish
        {
            get
            {
                return this.ls625Settings.FieldAtFinish.ConvertTo(this.userPreferences.PreferredFieldUnits);
            }

            set
            {
                if (!(this.FieldAtFinish.Equals(value)))
                {
                    this.ls625Settings.FieldAtFinish = value.ConvertTo(this.ls625Settings.FieldAtFinish.Units);
                    this.ls625Settings.ValidateModel();
                    this.RaisePropertyChanged(nameof(FieldAtFinish));
                    this.RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Returns true or false only; the null branch is never reached.
        /// </summary>
        public bool? ToggleFinishOperationsApplyIsChecked
        {
            get
            {
                if (this.ApplyGoToFieldAtFinish)
                {
                    return true;
                }

                if (!this.ApplyGoToFieldAtFinish)
                {
                    return false;
                }

                return null;
            }

            set
            {
                // A null from the checkbox counts as false.
                this.ApplyGoToFieldAtFinish = value == true;
                this.RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
            }
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            var logger = ContainerLocator.Container.Resolve<MLInfrastructure.Interfaces.ILoggerFacade>();
            logger.Log("Ls625SettingsViewModel.OnNavigatedTo()", Category.Info);
            // Must run before base.OnNavigatedTo, because bindings read ls625Settings and would
            // throw on null.
            this.ls625Settings = (Ls625Settings)navigationContext.Parameters["DeviceSettings"];
            base.OnNavigatedTo(navigationContext);
            logger.Log("Finished navigating to Ls625SettingsViewModel", Category.Info);
        }

        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change of preferred units needs a refresh because the displayed field is converted
            // on read.
            if (e.PropertyName.Equals(nameof(IUserPreferences.PreferredFieldUnits)))
            {
                this.RaisePropertyChanged(nameof(FieldAtFinish));
            }

            if (e.PropertyName.Equals(nameof(IUserPreferences.PreferredFieldDigits)))
            {
                this.RaisePropertyChanged(nameof(PreferredFieldDigits));
            }
        }
    }
}
