using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ImTools;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Models;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex
{
    /// <summary>
    /// Settings tab for one Ls64X device. It edits the Ls64XSettings object passed in through
    /// navigation in place; every property reads and writes that object, so none may be touched
    /// before OnNavigatedTo has set it.
    /// </summary>
    public class Ls64XSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        #region Private Fields

        private readonly IUserPreferences userPreferences;
        private Ls64XSettings ls64XSettings;

        #endregion

        #region Ctors and Dtor

        public Ls64XSettingsViewModel(IEventAggregator eventAggregator,
            IUserPreferences userPreferences,
            IGlobalExecutionService globalExecutionService)
            : base(eventAggregator, globalExecutionService)
        {
            this.userPreferences = userPreferences;
            // Weak handler, so the shared preferences object does not keep this view model alive.
            this.userPreferences.AddWeakPropertyChangedHandler(UserPreferences_PropertyChanged);

            AvailableInstrumentModels = new List<KeyValuePair<string, Enum>>
            {
                new KeyValuePair<string, Enum>("LS-643", Ls64XModel.Ls643),
                new KeyValuePair<string, Enum>("LS-648", Ls64XModel.Ls648),
            };

            ProgrammingModeChoices = new List<KeyValuePair<string, Enum>>
            {
                new KeyValuePair<string, Enum>(ProgrammingMode.Internal.GetDescription(), ProgrammingMode.Internal),
                new KeyValuePair<string, Enum>(ProgrammingMode.External.GetDescription(), ProgrammingMode.External),
                new KeyValuePair<string, Enum>(ProgrammingMode.Sum.GetDescription(), ProgrammingMode.Sum),
            };
        }

        #endregion

        /// <summary>
        /// Tri-state header box for the two end-of-run options: true when both are on, false when
        /// both are off, null when they differ.
        /// </summary>
        public bool? ToggleFinishOperationsApplyIsChecked
        {
            get
            {
                if (ApplyCurrentAtFinish && ApplyProgrammingModeAtFinish)
                    return true;
                if (ApplyCurrentAtFinish == false && ApplyProgrammingModeAtFinish == false)
                    return false;
                return null;
            }
            set
            {
                // A null from the UI (indeterminate click) counts as unchecked, so clearing is the
                // only way out of the mixed state.
                var temp = value == true;
                ApplyCurrentAtFinish = temp;
                ApplyProgrammingModeAtFinish = temp;
                RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
            }
        }

        public bool ApplyCurrentAtFinish
        {
            get => ls64XSettings.ApplyCurrentAtFinish;
            set
            {
                if (ls64XSettings.ApplyCurrentAtFinish != value)
                {
                    ls64XSettings.ApplyCurrentAtFinish = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyCurrentAtFinish));
                    // The header's state is derived from this flag, so it must be re-raised
                    // whenever the flag changes.
                    RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
                }
            }
        }

        public double CurrentAtFinish
        {
            get => ls64XSettings.CurrentAtFinish;
            set
            {
                if (!MathHelper.AreEqual(ls64XSettings.CurrentAtFinish, value))
                {
                    ls64XSettings.CurrentAtFinish = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(CurrentAtFinish));
                }
            }
        }

        public bool ApplyProgrammingModeAtFinish
        {
            get => ls64XSettings.ApplyProgrammingModeAtFinish;
            set
            {
                if (ls64XSettings.ApplyProgrammingModeAtFinish != value)
                {
                    ls64XSettings.ApplyProgrammingModeAtFinish = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyProgrammingModeAtFinish));
                    RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
                }
            }
        }

        public ProgrammingMode ProgrammingModeAtFinish
        {
            get => ls64XSettings.ProgrammingModeAtFinish;
            set
            {
                if (ls64XSettings.ProgrammingModeAtFinish != value)
                {
                    ls64XSettings.ProgrammingModeAtFinish = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ProgrammingModeAtFinish));
                }
            }
        }

        public bool ApplyProgrammingMode
        {
            get => ls64XSettings.ApplyProgrammingMode;
            set
            {
                if (ls64XSettings.ApplyProgrammingMode != value)
                {
                    ls64XSettings.ApplyProgrammingMode = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyProgrammingMode));
                    // ToggleSettingsApplyIsChecked depends on this flag, ApplyOutputLimits and
                    // ApplyOutputCurrentRampRateInAmpsPerSecond; any setter of those three must
                    // raise it.
                    RaisePropertyChanged(nameof(ToggleSettingsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Not part of ToggleSettingsApplyIsChecked, so the header box neither reads nor sets it.
        /// </summary>
        public bool ApplyEnableRampSegments
        {
            get => ls64XSettings.ApplyEnableRampSegments;
            set
            {
                if (ls64XSettings.ApplyEnableRampSegments != value)
                {
                    ls64XSettings.ApplyEnableRampSegments = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyEnableRampSegments));
                }
            }
        }

        public bool ApplyOutputCurrentRampRateInAmpsPerSecond
        {
            get => ls64XSettings.ApplyOutputCurrentRampRateInAmpsPerSecond;
            set
            {
                if (ls64XSettings.ApplyOutputCurrentRampRateInAmpsPerSecond != value)
                {
                    ls64XSettings.ApplyOutputCurrentRampRateInAmpsPerSecond = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyOutputCurrentRampRateInAmpsPerSecond));
                    RaisePropertyChanged(nameof(ToggleSettingsApplyIsChecked));
                }
            }
        }

        public bool ApplyOutputLimits
        {
            get => ls64XSettings.ApplyOutputLimits;
            set
            {
                if (ls64XSettings.ApplyOutputLimits != value)
                {
                    ls64XSettings.ApplyOutputLimits = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyOutputLimits));
                    RaisePropertyChanged(nameof(ToggleSettingsApplyIsChecked));
                }
            }
        }

        public List<KeyValuePair<string, Enum>> AvailableInstrumentModels { get; }

        public IReadOnlyCollection<KeyValuePair<string, Enum>> ProgrammingModeChoices { get; }
        public ProgrammingMode ProgrammingMode
        {
            get => ls64XSettings.ProgrammingMode;
            set
            {
                if (ls64XSettings.ProgrammingMode != value)
                {
                    ls64XSettings.ProgrammingMode = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ProgrammingMode));
                }
            }
        }

        public bool EnableRampSegments
        {
            get => ls64XSettings.EnableRampSegments;
            set
            {
                if (ls64XSettings.EnableRampSegments != value)
                {
                    ls64XSettings.EnableRampSegments = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(EnableRampSegments));
                }
            }
        }

        public Ls64XModel InstrumentModel
        {
            get => ls64XSettings.Model;
            set
            {
                if (ls64XSettings.Model != value)
                {
                    ls64XSettings.Model = value;
                    ls64XSettings.ValidateModel();
                    // Title uses the new model, so it is set after the settings are updated.
                    Title = $"{InstrumentModel.GetDescription()} Settings";
                    // A model change can affect every field shown, so all bindings are refreshed
                    // and the segment rows are rebuilt.
                    RaiseAllPropertyChanged();
                }
            }
        }

        public double OutputCurrentLimitInAmps
        {
            get => ls64XSettings.OutputCurrentLimitInAmps;
            set
            {
                if (!MathHelper.AreEqual(ls64XSettings.OutputCurrentLimitInAmps, value))
                {
                    ls64XSettings.OutputCurrentLimitInAmps = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(OutputCurrentLimitInAmps));
                }
            }
        }

        public double OutputCurrentRampRateInAmpsPerSecond
        {
            get => ls64XSettings.OutputCurrentRampRateInAmpsPerSecond;
            set
            {
                if (!MathHelper.AreEqual(ls64XSettings.OutputCurrentRampRateInAmpsPerSecond, value))
                {
                    ls64XSettings.OutputCurrentRampRateInAmpsPerSecond = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(OutputCurrentRampRateInAmpsPerSecond));
                }
            }
        }

        public double OutputCurrentRampRateLimitInAmpsPerSecond
        {
            get => ls64XSettings.OutputCurrentRampRateLimitInAmpsPerSecond;
            set
            {
                if (!MathHelper.AreEqual(ls64XSettings.OutputCurrentRampRateLimitInAmpsPerSecond, value))
                {
                    ls64XSettings.OutputCurrentRampRateLimitInAmpsPerSecond = value;
                    ls64XSettings.ValidateModel();
                    RaisePropertyChanged(nameof(OutputCurrentRampRateLimitInAmpsPerSecond));
                }
            }
        }

        public int PreferredCurrentDigits => userPreferences.PreferredCurrentDigits;

        public int PreferredVoltageDigits => userPreferences.PreferredVoltageDigits;

        public ObservableCollection<Ls64XSegment> Segments { get; private set; }

        /// <summary>
        /// Tri-state header box for output limits, ramp rate and programming mode; same rules as
        /// ToggleFinishOperationsApplyIsChecked.
        /// </summary>
        public bool? ToggleSettingsApplyIsChecked
        {
            get
            {
                if (ApplyOutputLimits && ApplyOutputCurrentRampRateInAmpsPerSecond && ApplyProgrammingMode)
                    return true;
                if (!ApplyOutputLimits && !ApplyOutputCurrentRampRateInAmpsPerSecond && !ApplyProgrammingMode)
                    return false;
                return null;
            }
            set
            {
                var temp = value == true;
                ApplyOutputLimits = temp;
                ApplyOutputCurrentRampRateInAmpsPerSecond = temp;
                ApplyProgrammingMode = temp;
                RaisePropertyChanged(nameof(ToggleSettingsApplyIsChecked));
            }
        }

        /// <summary>
        /// Takes the settings from the "DeviceSettings" navigation parameter. They must be assigned
        /// before Title and SetupSegmentCollection, both of which read them.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
            logger.Log("Ls64XSettingsViewModel.OnNavigatedTo()", Category.Debug);
            ls64XSettings = (Ls64XSettings) navigationContext.Parameters["DeviceSettings"];
            Title = $"{InstrumentModel.GetDescription()} Settings";
            SetupSegmentCollection();
            // Settings changes made elsewhere, such as the model, reach this view through this
            // handler.
            ls64XSettings.AddWeakPropertyChangedHandler(Settings_PropertyChanged);
            base.OnNavigatedTo(navigationContext);
            logger.Log("Finished navigating to Ls64XSettingsViewModel", Category.Debug);
        }

        /// <summary>
        /// Leaves out the programming mode and end-of-run properties, so their bindings are not
        /// refreshed here.
        /// </summary>
        private void RaiseAllPropertyChanged()
        {
            RaisePropertyChanged(nameof(InstrumentModel));
            RaisePropertyChanged(nameof(ToggleSettingsApplyIsChecked));
            RaisePropertyChanged(nameof(OutputCurrentLimitInAmps));
            RaisePropertyChanged(nameof(ApplyOutputLimits));
            RaisePropertyChanged(nameof(OutputCurrentRampRateLimitInAmpsPerSecond));
            RaisePropertyChanged(nameof(OutputCurrentRampRateInAmpsPerSecond));
            RaisePropertyChanged(nameof(ApplyOutputCurrentRampRateInAmpsPerSecond));
            RaisePropertyChanged(nameof(EnableRampSegments));
            RaisePropertyChanged(nameof(ApplyEnableRampSegments));
            SetupSegmentCollection();
            RaisePropertyChanged(nameof(Segments));
        }

        /// <summary>
        /// Writes a segment row edit back into the settings arrays at the row's position, so rows
        /// must stay in the same order as the arrays.
        /// </summary>
        private void Segment_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var segment = (Ls64XSegment) sender;
            if (segment == null)
                return;
            // Returns -1 for a row no longer in Segments, such as one from a collection already
            // rebuilt; the index write below then fails.
            var index = Segments.IndexOf(segment);

            switch (e.PropertyName)
            {
                case nameof(segment.CurrentAmplitudeInAmps):
                    ls64XSettings.RampSegmentCurrentsInAmps[index] = segment.CurrentAmplitudeInAmps;
                    break;
                case nameof(segment.RampRateInAmpsPerSecond):
                    ls64XSettings.RampSegmentRatesInAmpsPerSecond[index] = segment.RampRateInAmpsPerSecond;
                    break;
            }
            RaisePropertyChanged(nameof(Segments));
        }

        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ls64XSettings.Model))
                RaiseAllPropertyChanged();
        }

        /// <summary>
        /// Replaces the collection rather than clearing it, so the UI binding needs the later
        /// RaisePropertyChanged(Segments) to pick up the new instance.
        /// </summary>
        private void SetupSegmentCollection()
        {
            Segments = new ObservableCollection<Ls64XSegment>();
            if (ls64XSettings == null
                || ls64XSettings.RampSegmentCurrentsInAmps.IsNullOrEmpty()
                || ls64XSettings.RampSegmentRatesInAmpsPerSecond.IsNullOrEmpty())
            {
                // Leaves an empty collection when there are no settings or either array is null or
                // empty.
                return;
            }

            // Row count follows the currents array; the rates array must be at least as long or
            // indexing it fails.
            for (var index = 0; index < ls64XSettings.RampSegmentCurrentsInAmps.Length; index++)
            {
                var current = ls64XSettings.RampSegmentCurrentsInAmps[index];
                Segments.Add(new Ls64XSegment(current, ls64XSettings.RampSegmentRatesInAmpsPerSecond[index]));
                Segments[index].PropertyChanged += Segment_PropertyChanged;
            }
        }

        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(userPreferences.PreferredVoltageDigits)))
                RaisePropertyChanged(nameof(PreferredVoltageDigits));
            if (e.PropertyName.Equals(nameof(userPreferences.PreferredCurrentDigits)))
            {
                RaisePropertyChanged(nameof(PreferredCurrentDigits));
                // The current limit is displayed with this digit count, so it is refreshed too.
                RaisePropertyChanged(nameof(OutputCurrentLimitInAmps));
            }
        }
    }
}
