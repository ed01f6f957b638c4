using System;
using System.Collections.Generic;
using System.ComponentModel;
using PrisaDex.MCSPlatform.Events;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform.Utilities;
using MCSPlatformCommon.DataAcquisition;
using Prism.Events;
using Prism.Regions;
using Prism.Ioc;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex
{
    /// <summary>
    /// View model for the teslameter settings tab. It wraps the F71TeslameterSettings object passed
    /// in on navigation and edits it in place, so every property here reads and writes that shared
    /// object rather than a copy held by the tab.
    /// </summary>
    public class F71TeslameterSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        /// <summary>
        /// Read on every field getter and setter to choose display units, so a change in
        /// preferences changes what the bound fields show without touching the stored values.
        /// </summary>
        private readonly IUserPreferences userPreferences;
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Null until OnNavigatedTo runs; every property below dereferences it, so nothing may bind
        /// or read before navigation has supplied the settings.
        /// </summary>
        private F71TeslameterSettings f71Settings;

        /// <summary>
        /// The event aggregator is kept here as well as passed to the base class, because
        /// Initialize needs it to build the settle-criteria view model and to publish settings
        /// changes.
        /// </summary>
        public F71TeslameterSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService, IUserPreferences userPreferences) : base(eventAggregator, globalExecutionService)
        {
            this.eventAggregator = eventAggregator;
            Title = "Field";

            // The signatures a user may pick for this device; the InstrumentSignature setter
            // renames the device when the name starts with the old signature.
            InstrumentSignatures = new List<string>() { "F71", "F41" };

            // Only the two DC modes are offered here, while AvailableControlModes lists every
            // FieldMode value, so the two lists can differ.
            AvailableFieldModes = new List<KeyValuePair<string, Enum>>()
            {
                new KeyValuePair<string,Enum>(FieldMode.ClosedLoop.GetDescription(), FieldMode.ClosedLoop),
                new KeyValuePair<string,Enum>(FieldMode.OpenLoop.GetDescription(), FieldMode.OpenLoop)
            };

            this.userPreferences = userPreferences;
            // A weak handler keeps the long-lived preferences object from holding this view model
            // alive after the tab is closed.
            Utilities.AddWeakPropertyChangedHandler(userPreferences, UserPreferences_PropertyChanged);
        }


        public List<KeyValuePair<string, Enum>> AvailableFieldModes
        {
            get;
            private set;
        }

        /// <summary>
        /// Tri-state master checkbox for the measurement group: true when every apply flag is set,
        /// false when none is set, and null for any mix. A new apply flag in this group has to be
        /// added to both conditions, to the setter, and its own setter has to raise this property.
        /// </summary>
        public bool? ToggleMeasurementApplyIsChecked
        {
            get
            {
                // ApplyQualifier* and ApplyEnableFieldControlOnConnect also count toward this
                // group, and their setters raise this property.
                if (ApplyFieldUnits &&
                    ApplyMeasurementMode &&ApplyAveragingWindow &&
                    ApplyAutoRangeEnabled &&
                    ApplyMeasurementRange&&
                    ApplyRelativeBaseline &&
                    ApplyTemperatureCompensationSource &&
                    ApplyManualCompensationTemperature &&
                    ApplyCryogenicOperationEnabled &&
                    ApplyFrequencyCompensationEnabled &&
                    ApplyHighFrequencyModeFilterEnabled &&
                    ApplyHighFrequencyModeFilterType &&
                    ApplyLowPassFilterCutoffFrequency &&
                    ApplyHighPassFilterCutoffFrequency &&
                    ApplyBandPassFilterCenterFrequency &&
                    ApplyQualifierEnabled &&
                    ApplyQualifierThreshold &&
                    ApplyQualifierLatchEnabled &&
                    ApplyEnableFieldControlOnConnect)
                {
                    return true;
                }
                else if (  !ApplyFieldUnits 
                        && !ApplyMeasurementMode && !ApplyAveragingWindow 
                        && !ApplyAutoRangeEnabled
                        && !ApplyMeasurementRange
                        && !ApplyRelativeBaseline 
                        && !ApplyTemperatureCompensationSource 
                        && !ApplyManualCompensationTemperature
                        && !ApplyCryogenicOperationEnabled
                        && !ApplyFrequencyCompensationEnabled 
                        && !ApplyHighFrequencyModeFilterEnabled
                        && !ApplyHighFrequencyModeFilterType
                        && !ApplyLowPassFilterCutoffFrequency
                        && !ApplyHighPassFilterCutoffFrequency
                        && !ApplyBandPassFilterCenterFrequency
                        && !ApplyQualifierEnabled
                        && !ApplyQualifierThreshold
                        && !ApplyQualifierLatchEnabled
                        && !ApplyEnableFieldControlOnConnect  )
                {
                    return false;
                }

                // Reached only when the flags are mixed, which shows the checkbox as
                // indeterminate.
                return null;
            }
            set
            {
                // A null from the view is treated as false, so clicking an indeterminate box
                // clears every flag in the group.
                ApplyFieldUnits = value == true;
                ApplyMeasurementMode = value == true;
                ApplyAveragingWindow = value == true;
                ApplyAutoRangeEnabled = value == true;
                ApplyMeasurementRange = value == true;
                ApplyRelativeBaseline = value == true;
                ApplyTemperatureCompensationSource = value == true;
                ApplyManualCompensationTemperature = value == true;
                ApplyCryogenicOperationEnabled = value == true;
                ApplyFrequencyCompensationEnabled = value == true;
                ApplyHighFrequencyModeFilterEnabled = value == true;
                ApplyHighFrequencyModeFilterType = value == true;
                ApplyLowPassFilterCutoffFrequency = value == true;
                ApplyHighPassFilterCutoffFrequency = value == true;
                ApplyBandPassFilterCenterFrequency = value == true;
                ApplyQualifierEnabled = value == true;
                ApplyQualifierThreshold = value == true;
                ApplyQualifierLatchEnabled = value == true;
                ApplyEnableFieldControlOnConnect = value == true;
                // Each flag setter already raises this property when its value changes; this extra
                // raise covers the case where nothing changed and the box has to go back from
                // indeterminate.
                RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
            }
        }

        /// <summary>
        /// The finish group has one flag, so this getter only ever returns true or false and the
        /// null branch is never reached.
        /// </summary>
        public bool? ToggleFinishOperationsApplyIsChecked
        {
            get
            {
                if (ApplyFieldAtFinish == true)
                {
                    return true;
                }
                else if (ApplyFieldAtFinish == false)
                {
                    return false;
                }

                return null;
            }
            set
            {
                // A null from the view maps to false here, as in the other group toggles.
                ApplyFieldAtFinish = value == true;
                RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
            }
        }

        public bool ApplyFieldUnits
        {
            get
            {
                return f71Settings.ApplyFieldUnits;
            }
            set
            {
                // The unit check runs only on an actual change, so setting the same value again
                // never resets SelectedFieldUnits.
                if (f71Settings.ApplyFieldUnits != value)
                {
                    // When apply is being turned on and the preferred units are neither Gauss nor
                    // Tesla, the device units are set from the preferred units. With Gauss or
                    // Tesla preferred, the current device units are left as they are.
                    var tmpUserPreferredFieldUnits = userPreferences.PreferredFieldUnits;
                    if (value == true && (!tmpUserPreferredFieldUnits.Equals(FieldUnits.Gauss) && !tmpUserPreferredFieldUnits.Equals(FieldUnits.Tesla))) 
                    {
                        // This goes through the SelectedFieldUnits setter, so every stored field
                        // value is converted before the apply flag itself is stored.
                        SelectedFieldUnits = userPreferences.PreferredFieldUnits.ToString();
                    }
                    f71Settings.ApplyFieldUnits = value;
                    RaisePropertyChanged(nameof(ApplyFieldUnits));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public List<string> AvailableFieldUnits
        {
            get;
            set;
        }

        public int PreferredFieldDigits
        {
            get
            {
                return userPreferences.PreferredFieldDigits;
            }
        }

        public int PreferredVoltageDigits
        {
            get
            {
                return userPreferences.PreferredVoltageDigits;
            }
        }

        public int PreferredTemperatureDigits 
        {
            get
            {
                return userPreferences.PreferredTemperatureDigits;
            }
        }

        public string PlatformConfigurationTeslameterName
        {
            get
            {
                return f71Settings.PlatformConfigurationTeslameterName;
            }
        }

        /// <summary>
        /// Filled once in the constructor and never reassigned.
        /// </summary>
        public IReadOnlyCollection<string> InstrumentSignatures
        {
            get;
        }

        /// <summary>
        /// Changing the signature also rewrites the device name when that name starts with the old
        /// signature. Replace changes every occurrence of the old signature in the name, not only
        /// the leading one.
        /// </summary>
        public string InstrumentSignature
        {
            get
            {
                return f71Settings.InstrumentSignature;
            }
            set
            {
                if (f71Settings.InstrumentSignature != value)
                {
                    /*If the instrument signature has changed due to the user's selection at the UI 
                    Then the Name should also change to match the new Instrument Signature*/
                    if (f71Settings.Name.StartsWith(f71Settings.InstrumentSignature))
                    {
                        f71Settings.Name = f71Settings.Name.Replace(f71Settings.InstrumentSignature, value);
                    }
                    // The signature is stored after the rename, because the rename reads the old
                    // value through f71Settings.InstrumentSignature.
                    f71Settings.InstrumentSignature = value;
                    RaisePropertyChanged("InstrumentSignature");
                }
            }
        }

        /// <summary>
        /// Device units as a string for the combo box. The value has to be a FieldUnits member
        /// name, because Enum.Parse throws on any other string.
        /// </summary>
        public string SelectedFieldUnits
        {
            get
            {
                return f71Settings.FieldUnits.ToString();
            }
            set
            {
                if (!f71Settings.FieldUnits.ToString().Equals(value))
                {
                    // The new units are stored first, because the conversions below read
                    // f71Settings.FieldUnits as their target.
                    FieldUnits previousFieldUnits = f71Settings.FieldUnits;
                    f71Settings.FieldUnits = (FieldUnits)Enum.Parse(typeof(FieldUnits), value);
                    //Changing FieldUnits requires reset of the related parameters that need to be shown in FieldUnits
                    f71Settings.RampRate = this.RampRate.ConvertTo(f71Settings.FieldUnits); 
                    f71Settings.MeasurementRange = f71Settings.MeasurementRange.ConvertTo(f71Settings.FieldUnits);
                    f71Settings.RelativeBaseline = f71Settings.RelativeBaseline.ConvertTo(f71Settings.FieldUnits);
                    f71Settings.AnalogOutputBaseline = f71Settings.AnalogOutputBaseline.ConvertTo(f71Settings.FieldUnits);
                    // The scale factor is a per-field quantity and is converted from the old
                    // device units, in which it is stored.
                    f71Settings.AnalogOutputScaleFactor = Field.ConvertUnitsPerField(f71Settings.AnalogOutputScaleFactor, previousFieldUnits, f71Settings.FieldUnits);
                    // QualifierThreshold is rebuilt rather than edited, so the settings object
                    // always receives a whole new threshold. The mode is kept and both limits are
                    // converted.
                    QualifierThreshold qualifierThreshold = new QualifierThreshold(f71Settings.QualifierThreshold.ThresholdMode, f71Settings.QualifierThreshold.LowerThresholdField.ConvertTo(f71Settings.FieldUnits), f71Settings.QualifierThreshold.UpperThresholdField.ConvertTo(f71Settings.FieldUnits));
                    f71Settings.QualifierThreshold = qualifierThreshold;

                    //Refresh
                    RaisePropertyChanged(nameof(SelectedFieldUnits));
                    RaisePropertyChanged(nameof(RampRate));
                    RaisePropertyChanged(nameof(MeasurementRange));
                    RaisePropertyChanged(nameof(RelativeBaseline));
                    RaisePropertyChanged(nameof(AnalogOutputBaseline));
                    RaisePropertyChanged(nameof(AnalogOutputScaleFactor));
                    RaisePropertyChanged(nameof(QualifierLowerThresholdField)); 
                    RaisePropertyChanged(nameof(QualifierUpperThresholdField)); 
                    // CustomMaxFieldSetpoint is refreshed but not converted here, so its stored
                    // value keeps its previous units.
                    RaisePropertyChanged(nameof(CustomMaxFieldSetpoint)); 
                }
            }
        }

        public bool ApplyMeasurementMode
        {
            get
            {
                return f71Settings.ApplyMeasurementMode;
            }
            set
            {
                if (f71Settings.ApplyMeasurementMode != value)
                {
                    f71Settings.ApplyMeasurementMode = value;
                    RaisePropertyChanged(nameof(ApplyMeasurementMode));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public List<KeyValuePair<string, Enum>> AvailableMeasurementModes
        {
            get;
            private set;
        }

        public MeasurementMode SelectedMeasurementMode
        {
            get
            {
                return f71Settings.MeasurementMode;
            }
            set
            {
                // Mode changes do not run validation, unlike range and baseline changes.
                if (f71Settings.MeasurementMode != value)
                {
                    f71Settings.MeasurementMode = value;
                    RaisePropertyChanged(nameof(SelectedMeasurementMode));
                }
            }
        }

        public bool ApplyAveragingWindow
        {
            get
            {
                return f71Settings.ApplyAveragingWindow;
            }
            set
            {
                if (f71Settings.ApplyAveragingWindow != value)
                {
                    f71Settings.ApplyAveragingWindow = value;
                    RaisePropertyChanged(nameof(ApplyAveragingWindow));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public int AveragingWindow
        {
            get
            {
                return f71Settings.AveragingWindow;
            }
            set
            {
                if (f71Settings.AveragingWindow != value)
                {
                    f71Settings.AveragingWindow = value;
                    RaisePropertyChanged(nameof(AveragingWindow));
                }
            }
        }

        public bool ApplyAutoRangeEnabled
        {
            get
            {
                return f71Settings.ApplyAutoRangeEnabled;
            }
            set
            {
                if (f71Settings.ApplyAutoRangeEnabled != value)
                {
                    f71Settings.ApplyAutoRangeEnabled = value;
                    RaisePropertyChanged(nameof(ApplyAutoRangeEnabled));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public bool AutoRangeEnabled
        {
            get
            {
                return f71Settings.AutoRangeEnabled;
            }
            set
            {
                if (f71Settings.AutoRangeEnabled != value)
                {
                    f71Settings.AutoRangeEnabled = value;
                    RaisePropertyChanged(nameof(AutoRangeEnabled));
                }
            }
        }

        public bool ApplyMeasurementRange
        {
            get
            {
                return f71Settings.ApplyMeasurementRange;
            }
            set
            {
                // Validation runs after each change to a range, baseline, qualifier threshold or
                // finish setting, because those fields take part in the model's checks while the
                // other apply flags do not.
                if (f71Settings.ApplyMeasurementRange != value)
                {
                    f71Settings.ApplyMeasurementRange = value;
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyMeasurementRange));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Shown in the preferred units and stored in the device units. For example, 1 T stored
        /// with Gauss preferred is shown as 10000 G.
        /// </summary>
        public Field MeasurementRange
        {
            get
            {
                return f71Settings.MeasurementRange.ConvertTo(userPreferences.PreferredFieldUnits);
            }
            set
            {
                // The comparison is between the stored value in device units and the incoming
                // value, which may be in preferred units. Whether this detects a change then
                // depends on how Field.Equals treats differing units; either way, an equal input
                // only costs one more conversion.
                if (!f71Settings.MeasurementRange.Equals(value))
                {
                    // Stored converted, so the device copy always stays in f71Settings.FieldUnits
                    // no matter which units the view sends.
                    f71Settings.MeasurementRange = value.ConvertTo(f71Settings.FieldUnits);
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(MeasurementRange));
                }
            }
        }

        public bool ApplyRelativeBaseline
        {
            get
            {
                return f71Settings.ApplyRelativeBaseline;
            }
            set
            {
                if (f71Settings.ApplyRelativeBaseline != value)
                {
                    f71Settings.ApplyRelativeBaseline = value;
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyRelativeBaseline));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public Field RelativeBaseline
        {
            get
            {
                // Same display and storage rule as MeasurementRange: read in preferred units,
                // write in device units.
                return f71Settings.RelativeBaseline.ConvertTo(userPreferences.PreferredFieldUnits);
            }
            set
            {
                if (!f71Settings.RelativeBaseline.Equals(value))
                {
                    f71Settings.RelativeBaseline = value.ConvertTo(f71Settings.FieldUnits);
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(RelativeBaseline));
                }
            }
        }

        public bool ApplyTemperatureCompensationSource
        {
            get
            {
                return f71Settings.ApplyTemperatureCompensationSource;
            }
            set
            {
                if (f71Settings.ApplyTemperatureCompensationSource != value)
                {
                    f71Settings.ApplyTemperatureCompensationSource = value;
                    RaisePropertyChanged(nameof(ApplyTemperatureCompensationSource));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public List<KeyValuePair<string, Enum>> AvailableTemperatureCompensationSources
        {
            get;
            private set;
        }

        public TemperatureCompensationSource SelectedTemperatureCompensationSource
        {
            get
            {
                return f71Settings.TemperatureCompensationSource;
            }
            set
            {
                if (f71Settings.TemperatureCompensationSource != value)
                {
                    f71Settings.TemperatureCompensationSource = value;
                    RaisePropertyChanged(nameof(SelectedTemperatureCompensationSource));
                }
            }
        }

        public bool ApplyManualCompensationTemperature
        {
            get
            {
                return f71Settings.ApplyManualCompensationTemperature;
            }
            set
            {
                if (f71Settings.ApplyManualCompensationTemperature != value)
                {
                    f71Settings.ApplyManualCompensationTemperature = value;
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                    RaisePropertyChanged(nameof(ApplyManualCompensationTemperature));
                }
            }
        }

        public double ManualCompensationTemperatureInCelsius
        {
            get
            {
                return f71Settings.ManualCompensationTemperatureInCelsius;
            }
            set
            {
                // MathHelper.AreEqual is used instead of == so that small floating-point
                // differences from the text box do not raise change notifications.
                if (!MathHelper.AreEqual(f71Settings.ManualCompensationTemperatureInCelsius, value))
                {
                    f71Settings.ManualCompensationTemperatureInCelsius = value;
                    RaisePropertyChanged(nameof(ManualCompensationTemperatureInCelsius));
                }
            }
        }

        public bool ApplyCryogenicOperationEnabled
        {
            get
            {
                return f71Settings.ApplyCryogenicOperationEnabled;
            }
            set
            {
                if (f71Settings.ApplyCryogenicOperationEnabled != value)
                {
                    f71Settings.ApplyCryogenicOperationEnabled = value;
                    RaisePropertyChanged(nameof(ApplyCryogenicOperationEnabled));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public bool CryogenicOperationEnabled
        {
            get
            {
                return f71Settings.CryogenicOperationEnabled;
            }
            set
            {
                if (f71Settings.CryogenicOperationEnabled != value)
                {
                    f71Settings.CryogenicOperationEnabled = value;
                    RaisePropertyChanged(nameof(CryogenicOperationEnabled));
                }
            }
        }

        public bool ApplyFrequencyCompensationEnabled
        {
            get
            {
                return f71Settings.ApplyFrequencyCompensationEnabled;
            }
            set
            {
                if (f71Settings.ApplyFrequencyCompensationEnabled != value)
                {
                    f71Settings.ApplyFrequencyCompensationEnabled = value;
                    RaisePropertyChanged(nameof(ApplyFrequencyCompensationEnabled));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public bool FrequencyCompensationEnabled
        {
            get
            {
                return f71Settings.FrequencyCompensationEnabled;
            }
            set
            {
                if (f71Settings.FrequencyCompensationEnabled != value)
                {
                    f71Settings.FrequencyCompensationEnabled = value;
                    RaisePropertyChanged(nameof(FrequencyCompensationEnabled));
                }
            }
        }

        #region time constant

        public int TimeConstantInMilliseconds
        {
            get
            {
                return f71Settings.TimeConstantInMilliseconds;
            }
            set
            {
                if (f71Settings.TimeConstantInMilliseconds != value)
                {
                    f71Settings.TimeConstantInMilliseconds = value;
                    RaisePropertyChanged(nameof(TimeConstantInMilliseconds));
                }
            }
        }
        #endregion

        public bool ApplyHighFrequencyModeFilterEnabled
        {
            get
            {
                return f71Settings.ApplyHighFrequencyModeFilterEnabled;
            }
            set
            {
                if (f71Settings.ApplyHighFrequencyModeFilterEnabled != value)
                {
                    f71Settings.ApplyHighFrequencyModeFilterEnabled = value;
                    RaisePropertyChanged(nameof(ApplyHighFrequencyModeFilterEnabled));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public bool HighFrequencyModeFilterEnabled
        {
            get
            {
                return f71Settings.HighFrequencyModeFilterEnabled;
            }
            set
            {
                if (f71Settings.HighFrequencyModeFilterEnabled != value)
                {
                    f71Settings.HighFrequencyModeFilterEnabled = value;
                    RaisePropertyChanged(nameof(HighFrequencyModeFilterEnabled));
                }
            }
        }

        public bool ApplyHighFrequencyModeFilterType
        {
            get
            {
                return f71Settings.ApplyHighFrequencyModeFilterType;
            }
            set
            {
                if (f71Settings.ApplyHighFrequencyModeFilterType != value)
                {
                    f71Settings.ApplyHighFrequencyModeFilterType = value;
                    RaisePropertyChanged(nameof(ApplyHighFrequencyModeFilterType));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public List<KeyValuePair<string, Enum>> AvailableHighFrequencyFilterTypes
        {
            get;
            set;
        }

        public FilterType SelectedHighFrequencyModeFilterType
        {
            get
            {
                return f71Settings.HighFrequencyModeFilterType;
            }
            set
            {
                if (f71Settings.HighFrequencyModeFilterType != value)
                {
                    f71Settings.HighFrequencyModeFilterType = value;
                    RaisePropertyChanged(nameof(SelectedHighFrequencyModeFilterType));
                }
            }
        }

        public bool ApplyLowPassFilterCutoffFrequency
        {
            get
            {
                return f71Settings.ApplyLowPassFilterCutoffFrequency;
            }
            set
            {
                if (f71Settings.ApplyLowPassFilterCutoffFrequency != value)
                {
                    f71Settings.ApplyLowPassFilterCutoffFrequency = value;
                    RaisePropertyChanged(nameof(ApplyLowPassFilterCutoffFrequency));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public double LowPassFilterCutoffFrequency
        {
            get
            {
                return f71Settings.LowPassFilterCutoffFrequency;
            }
            set
            {
                if (!MathHelper.AreEqual(f71Settings.LowPassFilterCutoffFrequency, value))
                {
                    f71Settings.LowPassFilterCutoffFrequency = value;
                    RaisePropertyChanged(nameof(LowPassFilterCutoffFrequency));
                }
            }
        }

        public bool ApplyHighPassFilterCutoffFrequency
        {
            get
            {
                return f71Settings.ApplyHighPassFilterCutoffFrequency;
            }
            set
            {
                if (f71Settings.ApplyHighPassFilterCutoffFrequency != value)
                {
                    f71Settings.ApplyHighPassFilterCutoffFrequency = value;
                    RaisePropertyChanged(nameof(ApplyHighPassFilterCutoffFrequency));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public double HighPassFilterCutoffFrequency
        {
            get
            {
                return f71Settings.HighPassFilterCutoffFrequency;
            }
            set
            {
                if (!MathHelper.AreEqual(f71Settings.HighPassFilterCutoffFrequency, value))
                {
                    f71Settings.HighPassFilterCutoffFrequency = value;
                    RaisePropertyChanged(nameof(HighPassFilterCutoffFrequency));
                }
            }
        }

        public bool ApplyBandPassFilterCenterFrequency
        {
            get
            {
                return f71Settings.ApplyBandPassFilterCenterFrequency;
            }
            set
            {
                if (f71Settings.ApplyBandPassFilterCenterFrequency != value)
                {
                    f71Settings.ApplyBandPassFilterCenterFrequency = value;
                    RaisePropertyChanged(nameof(ApplyBandPassFilterCenterFrequency));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public double BandPassFilterCenterFrequency
        {
            get
            {
                return f71Settings.BandPassFilterCenterFrequency;
            }
            set
            {
                if (!MathHelper.AreEqual(f71Settings.BandPassFilterCenterFrequency, value))
                {
                    f71Settings.BandPassFilterCenterFrequency = value;
                    RaisePropertyChanged(nameof(BandPassFilterCenterFrequency));
                }
            }
        }

        /// <summary>
        /// Tri-state master checkbox for the field-control group. In a predefined configuration
        /// only the ramp rate counts, so the getter returns just ApplyRampRate and is never null
        /// there.
        /// </summary>
        public bool? ToggleControlApplyIsChecked
        {
            get
            {
                if (IsCustomConfiguration)
                {
                    if (ApplyControlMode &&
                        ApplyGain &&
                        ApplyIntegral &&
                        ApplyVoltageLimit &&
                        ApplySlewRate &&
                        ApplyRampRate &&
                        ApplyCustomMaxFieldSetpoint)
                    {

                        return true;
                    }
                    else if (
                        !ApplyControlMode &&
                        !ApplyGain &&
                        !ApplyIntegral &&
                        !ApplyVoltageLimit &&
                        !ApplySlewRate &&
                        !ApplyRampRate &&
                        !ApplyCustomMaxFieldSetpoint)
                    {
                        return false;
                    }
                }
                else
                {
                    // In a predefined configuration the other control flags keep their values but
                    // are ignored by this toggle.
                    return ApplyRampRate;
                }

                // Reached only in a custom configuration with mixed flags.
                return null;
            }
            set
            {
                // The other control flags are changed only in a custom configuration; a predefined
                // one leaves them alone and toggles the ramp rate alone.
                if (IsCustomConfiguration)
                {
                    ApplyControlMode = value == true;
                    ApplyGain = value == true;
                    ApplyIntegral = value == true;
                    ApplyVoltageLimit = value == true;
                    ApplySlewRate = value == true;
                    ApplyCustomMaxFieldSetpoint = value == true;
                }

                // The ramp rate follows the toggle in both configuration kinds.
                ApplyRampRate = value == true;

                RaisePropertyChanged(nameof(ToggleControlApplyIsChecked));
            }
        }

        /// <summary>
        /// The inverse view of IsCustomConfiguration, for a second radio button. Writing it goes
        /// through the IsCustomConfiguration setter, so all the related notifications fire from one
        /// place.
        /// </summary>
        public bool IsPreDefinedConfiguration
        {
            get
            {
                return !f71Settings.IsCustomConfiguration;
            }
            set
            {
                if (IsPreDefinedConfiguration != value)
                {
                    IsCustomConfiguration = !value;
                }
            }
        }

        /// <summary>
        /// At present this always equals IsPreDefinedConfiguration.
        /// </summary>
        public bool IsPreDefinedConfigurationEnabled
        {
            get
            {
                return IsPreDefinedConfiguration;
            }
        }

        public FieldMode SelectedPreDefinedFieldMode
        {
            get 
            { 
                return f71Settings.SelectedPreDefinedFieldMode; 
            }
            set
            {
                if (f71Settings.SelectedPreDefinedFieldMode == value)
                    return;

                f71Settings.SelectedPreDefinedFieldMode = value;
                RaisePropertyChanged(nameof(SelectedPreDefinedFieldMode));
            }
        }

        public string SelectedPreDefinedPowerSupply
        {
            get 
            { 
                return f71Settings.SelectedPreDefinedPowerSupply; 
            }
            set
            {
                if (f71Settings.SelectedPreDefinedPowerSupply == value)
                    return;
                f71Settings.SelectedPreDefinedPowerSupply = value;
                RaisePropertyChanged(nameof(SelectedPreDefinedPowerSupply));
            }
        }

        public string SelectedPreDefinedMagnet
        {
            get 
            { 
                return f71Settings.SelectedPreDefinedMagnet; 
            }
            set
            {
                if (f71Settings.SelectedPreDefinedMagnet == value)
                    return;
                f71Settings.SelectedPreDefinedMagnet = value;
                RaisePropertyChanged(nameof(SelectedPreDefinedMagnet));
            }
        }

        public string SelectedPreDefinedPoleCap
        {
            get 
            { 
                return f71Settings.SelectedPreDefinedPoleCap; 
            }
            set
            {
                if (f71Settings.SelectedPreDefinedPoleCap == value)
                    return;
                f71Settings.SelectedPreDefinedPoleCap = value;
                RaisePropertyChanged(nameof(SelectedPreDefinedPoleCap));
            }
        }

        public string SelectedPreDefinedAirGap
        {
            get 
            { 
                return f71Settings.SelectedPreDefinedAirGap; 
            }
            set
            {
                if (f71Settings.SelectedPreDefinedAirGap == value)
                    return;
                f71Settings.SelectedPreDefinedAirGap = value;
                RaisePropertyChanged(nameof(SelectedPreDefinedAirGap));
            }
        }

        public string SelectedPreDefinedOptimization
        {
            get 
            { 
                return f71Settings.SelectedPreDefinedOptimization; 
            }
            set
            {
                if (f71Settings.SelectedPreDefinedOptimization == value)
                    return;
                f71Settings.SelectedPreDefinedOptimization = value;
                RaisePropertyChanged(nameof(SelectedPreDefinedOptimization));
            }
        }

        /// <summary>
        /// Switching the configuration kind changes the value of every Is*Enabled property and the
        /// control toggle, so all of them are raised here. A new enabled-state property in this
        /// group that depends on the kind has to be added to this list.
        /// </summary>
        public bool IsCustomConfiguration
        {
            get
            {
                return f71Settings.IsCustomConfiguration;
            }
            set
            {
                if (f71Settings.IsCustomConfiguration != value)
                {
                    f71Settings.IsCustomConfiguration = value;
                    RaisePropertyChanged(nameof(IsCustomConfiguration));
                    RaisePropertyChanged(nameof(IsControlModeEnabled));
                    RaisePropertyChanged(nameof(IsGainEnabled));
                    RaisePropertyChanged(nameof(IsIntegralEnabled));
                    RaisePropertyChanged(nameof(IsRampRateEnabled));
                    RaisePropertyChanged(nameof(IsSlewRateEnabled));
                    RaisePropertyChanged(nameof(IsVoltageLimitEnabled));
                    RaisePropertyChanged(nameof(ToggleControlApplyIsChecked));
                    RaisePropertyChanged(nameof(IsPreDefinedConfiguration));
                    RaisePropertyChanged(nameof(IsPreDefinedConfigurationEnabled));
                    RaisePropertyChanged(nameof(IsCustomMaxFieldSetpointEnabled));
                }
            }
        }

        /// <summary>
        /// An editor is enabled only when the configuration is custom and its apply flag is set;
        /// both setters raise this property.
        /// </summary>
        public bool IsControlModeEnabled 
        {
            get
            {
                return IsCustomConfiguration && ApplyControlMode;
            }
        }

        public List<KeyValuePair<string, Enum>> AvailableControlModes
        {
            get;
            private set;
        }

        /// <summary>
        /// Bound to the settings' ApplyFieldMode flag under the name ApplyControlMode.
        /// </summary>
        public bool ApplyControlMode
        {
            get
            {
                return f71Settings.ApplyFieldMode;
            }
            set
            {
                if (f71Settings.ApplyFieldMode != value)
                {
                    f71Settings.ApplyFieldMode = value;
                    RaisePropertyChanged(nameof(ApplyControlMode));
                    RaisePropertyChanged(nameof(ToggleControlApplyIsChecked));
                    RaisePropertyChanged(nameof(IsControlModeEnabled));
                }
            }
        }

        public FieldMode SelectedControlMode
        {
            get
            {
                return f71Settings.FieldMode;
            }
            set
            {
                if (f71Settings.FieldMode != value)
                {
                    f71Settings.FieldMode = value;
                    RaisePropertyChanged(nameof(SelectedControlMode));
                }
            }
        }

        public bool IsGainEnabled
        {
            get
            {
                return IsCustomConfiguration && ApplyGain;
            }
        }

        public bool ApplyGain
        {
            get
            {
                return f71Settings.ApplyCustomGain;
            }
            set
            {
                if (f71Settings.ApplyCustomGain != value)
                {
                    f71Settings.ApplyCustomGain = value;
                    RaisePropertyChanged(nameof(ApplyGain));
                    RaisePropertyChanged(nameof(ToggleControlApplyIsChecked));
                    RaisePropertyChanged(nameof(IsGainEnabled));
                }
            }
        }

        public double Gain
        {
            get
            {
                return f71Settings.CustomGain;
            }
            set
            {
                if (!MathHelper.AreEqual(f71Settings.CustomGain, value))
                {
                    f71Settings.CustomGain = value;
                    RaisePropertyChanged(nameof(Gain));
                }
            }
        }

        public bool IsIntegralEnabled
        {
            get
            {
                return IsCustomConfiguration && ApplyIntegral;
            }
        }

        public bool ApplyIntegral
        {
            get
            {
                return f71Settings.ApplyCustomIntegral;
            }
            set
            {
                if (f71Settings.ApplyCustomIntegral != value)
                {
                    f71Settings.ApplyCustomIntegral = value;
                    RaisePropertyChanged(nameof(ApplyIntegral));
                    RaisePropertyChanged(nameof(ToggleControlApplyIsChecked));
                    RaisePropertyChanged(nameof(IsIntegralEnabled));
                }
            }
        }

        public double Integral
        {
            get
            {
                return f71Settings.CustomIntegral;
            }
            set
            {
                if (!MathHelper.AreEqual(f71Settings.CustomIntegral, value))
                {
                    f71Settings.CustomIntegral = value;
                    RaisePropertyChanged(nameof(Integral));
                }
            }
        }

        /// <summary>
        /// Same rule as the other editors, so in a predefined configuration the ramp rate editor
        /// stays disabled while ApplyRampRate can still be toggled.
        /// </summary>
        public bool IsRampRateEnabled
        {
            get
            {
                return IsCustomConfiguration && ApplyRampRate;
            }
        }

        public bool ApplyRampRate
        {
            get
            {
                return f71Settings.ApplyRampRate;
            }
            set
            {
                if (f71Settings.ApplyRampRate != value)
                {
                    f71Settings.ApplyRampRate = value;
                    RaisePropertyChanged(nameof(ApplyRampRate));
                    RaisePropertyChanged(nameof(ToggleControlApplyIsChecked));
                    RaisePropertyChanged(nameof(IsRampRateEnabled));
                }
            }
        }

        /// <summary>
        /// RampRate is shown in preferred units and stored in device units, like the other Field
        /// values.
        /// </summary>
        public Field RampRate
        {
            get
            {
                return f71Settings.RampRate.ConvertTo(userPreferences.PreferredFieldUnits);
            }
            set
            {
                if (!f71Settings.RampRate.Equals(value))
                {
                    f71Settings.RampRate = value.ConvertTo(f71Settings.FieldUnits);
                    RaisePropertyChanged(nameof(RampRate));
                }
            }
        }

        public bool IsCustomMaxFieldSetpointEnabled
        {
            get
            {
                return IsCustomConfiguration && ApplyCustomMaxFieldSetpoint;
            }
        }

        /// <summary>
        /// This maps to ApplyCustomMaxFieldSetpointInGauss, whatever the field units.
        /// </summary>
        public bool ApplyCustomMaxFieldSetpoint
        {
            get
            {
                return f71Settings.ApplyCustomMaxFieldSetpointInGauss;
            }
            set
            {
                if (f71Settings.ApplyCustomMaxFieldSetpointInGauss != value)
                {
                    f71Settings.ApplyCustomMaxFieldSetpointInGauss = value;
                    RaisePropertyChanged(nameof(ApplyCustomMaxFieldSetpoint));
                    RaisePropertyChanged(nameof(IsCustomMaxFieldSetpointEnabled));
                    RaisePropertyChanged(nameof(ToggleControlApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Shown in preferred units and stored in the device units at the time of the write.
        /// </summary>
        public Field CustomMaxFieldSetpoint
        {
            get
            {
                return f71Settings.CustomMaxFieldSetpoint.ConvertTo(userPreferences.PreferredFieldUnits);
            }
            set
            {
                if (!f71Settings.CustomMaxFieldSetpoint.Equals(value))
                {
                    f71Settings.CustomMaxFieldSetpoint = value.ConvertTo(f71Settings.FieldUnits);
                    RaisePropertyChanged(nameof(CustomMaxFieldSetpoint));
                }
            }
        } 

        public bool IsSlewRateEnabled
        {
            get
            {
                return IsCustomConfiguration && ApplySlewRate;
            }
        }

        public bool ApplySlewRate
        {
            get
            {
                return f71Settings.ApplySlewRate;
            }
            set
            {
                if (f71Settings.ApplySlewRate != value)
                {
                    f71Settings.ApplySlewRate = value;
                    RaisePropertyChanged(nameof(ApplySlewRate));
                    RaisePropertyChanged(nameof(ToggleControlApplyIsChecked));
                    RaisePropertyChanged(nameof(IsSlewRateEnabled));
                }
            }
        }

        public double SlewRateInVoltsPerSecond
        {
            get
            {
                return f71Settings.SlewRateInVoltsPerSecond;
            }
            set
            {
                if (!MathHelper.AreEqual(f71Settings.SlewRateInVoltsPerSecond, value))
                {
                    f71Settings.SlewRateInVoltsPerSecond = value;
                    RaisePropertyChanged(nameof(SlewRateInVoltsPerSecond));
                }
            }
        }

        public bool IsVoltageLimitEnabled
        {
            get
            {
                return IsCustomConfiguration && ApplyVoltageLimit;
            }
        }

        public bool ApplyVoltageLimit
        {
            get
            {
                return f71Settings.ApplyVoltageLimit;
            }
            set
            {
                if (f71Settings.ApplyVoltageLimit != value)
                {
                    f71Settings.ApplyVoltageLimit = value;
                    RaisePropertyChanged(nameof(ApplyVoltageLimit));
                    RaisePropertyChanged(nameof(ToggleControlApplyIsChecked));
                    RaisePropertyChanged(nameof(IsVoltageLimitEnabled));
                }
            }
        }

        public double VoltageLimitInVolts
        {
            get
            {
                return f71Settings.VoltageLimitInVolts;
            }
            set
            {
                if (!MathHelper.AreEqual(f71Settings.VoltageLimitInVolts, value))
                {
                    f71Settings.VoltageLimitInVolts = value;
                    RaisePropertyChanged(nameof(VoltageLimitInVolts));
                }
            }
        }

        /// <summary>
        /// Tri-state master checkbox for the input/output group, built by the same true, false and
        /// null rule as the measurement group.
        /// </summary>
        public bool? ToggleInputOutputApplyIsChecked
        {
            get
            {
                if (ApplyAnalogOutputSource &&
                    ApplyAnalogOutputScaleFactor &&
                    ApplyAnalogOutputBaseline &&
                    ApplyDigitalInput1Function &&
                    ApplyDigitalInput2Function &&
                    ApplyDigitalOutput1Function &&
                    ApplyDigitalOutput2Function)
                {
                    return true;
                }
                else if (!ApplyAnalogOutputSource &&
                         !ApplyAnalogOutputScaleFactor &&
                         !ApplyAnalogOutputBaseline &&
                         !ApplyDigitalInput1Function &&
                         !ApplyDigitalInput2Function &&
                         !ApplyDigitalOutput1Function &&
                         !ApplyDigitalOutput2Function)
                {
                    return false;
                }

                return null;
            }
            set
            {
                // A null from the view clears every input/output flag.
                ApplyAnalogOutputSource = value == true;
                ApplyAnalogOutputScaleFactor = value == true;
                ApplyAnalogOutputBaseline = value == true;
                ApplyDigitalInput1Function = value == true;
                ApplyDigitalInput2Function = value == true;
                ApplyDigitalOutput1Function = value == true;
                ApplyDigitalOutput2Function = value == true;
                RaisePropertyChanged(nameof(ToggleInputOutputApplyIsChecked));
            }
        }

        public bool ApplyAnalogOutputSource
        {
            get
            {
                return f71Settings.ApplyAnalogOutputSource;
            }
            set
            {
                if (f71Settings.ApplyAnalogOutputSource != value)
                {
                    f71Settings.ApplyAnalogOutputSource = value;
                    RaisePropertyChanged(nameof(ApplyAnalogOutputSource));
                    RaisePropertyChanged(nameof(ToggleInputOutputApplyIsChecked));
                }
            }
        }

        public List<KeyValuePair<string, Enum>> AvailableAnalogOutputSources
        {
            get;
            private set;
        }

        public AnalogOutputSource SelectedAnalogOutputSource
        {
            get
            {
                return f71Settings.AnalogOutputSource;
            }
            set
            {
                if (f71Settings.AnalogOutputSource != value)
                {
                    f71Settings.AnalogOutputSource = value;
                    RaisePropertyChanged(nameof(SelectedAnalogOutputSource));
                }
            }
        }

        public bool ApplyAnalogOutputScaleFactor
        {
            get
            {
                return f71Settings.ApplyAnalogOutputScaleFactor;
            }
            set
            {
                if (f71Settings.ApplyAnalogOutputScaleFactor != value)
                {
                    f71Settings.ApplyAnalogOutputScaleFactor = value;
                    RaisePropertyChanged(nameof(ApplyAnalogOutputScaleFactor));
                    RaisePropertyChanged(nameof(ToggleInputOutputApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// The description text of the preferred units, for labels next to the scale factor and
        /// other fields.
        /// </summary>
        public string UserPreferencesFieldUnits
        {
            get
            {
                return userPreferences.PreferredFieldUnits.GetDescription();
            }
        }

        /// <summary>
        /// A value per unit of field, so it converts the opposite way to a field value. For
        /// example, 1 per gauss corresponds to 10000 per tesla.
        /// </summary>
        public double AnalogOutputScaleFactor
        {
            get
            {
                return Field.ConvertUnitsPerField(f71Settings.AnalogOutputScaleFactor, f71Settings.FieldUnits, userPreferences.PreferredFieldUnits);
            }
            set
            {
                // The incoming value is converted to device units before the comparison, so both
                // sides are in the same units.
                double tmpAnalogOutputScaleFactor = Field.ConvertUnitsPerField(value, userPreferences.PreferredFieldUnits, f71Settings.FieldUnits);
                if (!MathHelper.AreEqual(f71Settings.AnalogOutputScaleFactor, tmpAnalogOutputScaleFactor))
                {
                    f71Settings.AnalogOutputScaleFactor = tmpAnalogOutputScaleFactor;
                    RaisePropertyChanged(nameof(AnalogOutputScaleFactor));
                }
            }
        }

        public bool ApplyAnalogOutputBaseline
        {
            get
            {
                return f71Settings.ApplyAnalogOutputBaseline;
            }
            set
            {
                if (f71Settings.ApplyAnalogOutputBaseline != value)
                {
                    f71Settings.ApplyAnalogOutputBaseline = value;
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyAnalogOutputBaseline));
                    RaisePropertyChanged(nameof(ToggleInputOutputApplyIsChecked));
                }
            }
        }

        public Field AnalogOutputBaseline
        {
            get
            {
                return f71Settings.AnalogOutputBaseline.ConvertTo(userPreferences.PreferredFieldUnits);
            }
            set
            {
                if (!f71Settings.AnalogOutputBaseline.Equals(value))
                {
                    f71Settings.AnalogOutputBaseline = value.ConvertTo(f71Settings.FieldUnits);
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(AnalogOutputBaseline));
                }
            }
        }

        /// <summary>
        /// Both digital inputs share this one list of choices.
        /// </summary>
        public List<KeyValuePair<string, Enum>> AvailableDigitalInputFunctions
        {
            get;
            set;
        }

        public bool ApplyDigitalInput1Function
        {
            get
            {
                return f71Settings.ApplyDigitalInput1Function;
            }
            set
            {
                if (f71Settings.ApplyDigitalInput1Function != value)
                {
                    f71Settings.ApplyDigitalInput1Function = value;
                    RaisePropertyChanged(nameof(ApplyDigitalInput1Function));
                    RaisePropertyChanged(nameof(ToggleInputOutputApplyIsChecked));
                }
            }
        }

        public DigitalInputFunction SelectedDigitalInput1Function
        {
            get
            {
                return f71Settings.DigitalInput1Function;
            }
            set
            {
                if (f71Settings.DigitalInput1Function != value)
                {
                    f71Settings.DigitalInput1Function = value;
                    RaisePropertyChanged(nameof(SelectedDigitalInput1Function));
                }
            }
        }

        public bool ApplyDigitalInput2Function
        {
            get
            {
                return f71Settings.ApplyDigitalInput2Function;
            }
            set
            {
                if (f71Settings.ApplyDigitalInput2Function != value)
                {
                    f71Settings.ApplyDigitalInput2Function = value;
                    RaisePropertyChanged(nameof(ApplyDigitalInput2Function));
                    RaisePropertyChanged(nameof(ToggleInputOutputApplyIsChecked));
                }
            }
        }

        public DigitalInputFunction SelectedDigitalInput2Function
        {
            get
            {
                return f71Settings.DigitalInput2Function;
            }
            set
            {
                if (f71Settings.DigitalInput2Function != value)
                {
                    f71Settings.DigitalInput2Function = value;
                    RaisePropertyChanged(nameof(SelectedDigitalInput2Function));
                }
            }
        }

        public List<KeyValuePair<string, Enum>> AvailableDigitalOutputFunctions
        {
            get;
            private set;
        }

        public bool ApplyDigitalOutput1Function
        {
            get
            {
                return f71Settings.ApplyDigitalOutput1Function;
            }
            set
            {
                if (f71Settings.ApplyDigitalOutput1Function != value)
                {
                    f71Settings.ApplyDigitalOutput1Function = value;
                    RaisePropertyChanged(nameof(ApplyDigitalOutput1Function));
                    RaisePropertyChanged(nameof(ToggleInputOutputApplyIsChecked));
                }
            }
        }

        public DigitalOutputFunction SelectedDigitalOutput1Function
        {
            get
            {
                return f71Settings.DigitalOutput1Function;
            }
            set
            {
                if (f71Settings.DigitalOutput1Function != value)
                {
                    f71Settings.DigitalOutput1Function = value;
                    RaisePropertyChanged(nameof(SelectedDigitalOutput1Function));
                }
            }
        }

        public bool ApplyDigitalOutput2Function
        {
            get
            {
                return f71Settings.ApplyDigitalOutput2Function;
            }
            set
            {
                if (f71Settings.ApplyDigitalOutput2Function != value)
                {
                    f71Settings.ApplyDigitalOutput2Function = value;
                    RaisePropertyChanged(nameof(ApplyDigitalOutput2Function));
                    RaisePropertyChanged(nameof(ToggleInputOutputApplyIsChecked));
                }
            }
        }

        public DigitalOutputFunction SelectedDigitalOutput2Function
        {
            get
            {
                return f71Settings.DigitalOutput2Function;
            }
            set
            {
                if (f71Settings.DigitalOutput2Function != value)
                {
                    f71Settings.DigitalOutput2Function = value;
                    RaisePropertyChanged(nameof(SelectedDigitalOutput2Function));
                }
            }
        }

        public bool ApplyQualifierEnabled
        {
            get
            {
                return f71Settings.ApplyQualifierEnabled;
            }
            set
            {
                if (f71Settings.ApplyQualifierEnabled != value)
                {
                    f71Settings.ApplyQualifierEnabled = value;
                    RaisePropertyChanged(nameof(ApplyQualifierEnabled));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public bool QualifierEnabled
        {
            get
            {
                return f71Settings.QualifierEnabled;
            }
            set
            {
                if (f71Settings.QualifierEnabled != value)
                {
                    f71Settings.QualifierEnabled = value;
                    RaisePropertyChanged(nameof(QualifierEnabled));
                }
            }
        }

        public bool ApplyQualifierThreshold
        {
            get
            {
                return f71Settings.ApplyQualifierThreshold;
            }
            set
            {
                if (f71Settings.ApplyQualifierThreshold != value)
                {
                    f71Settings.ApplyQualifierThreshold = value;
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyQualifierThreshold));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public List<KeyValuePair<string, Enum>> AvailableQualifierThresholdModes
        {
            get;
            set;
        }

        /// <summary>
        /// QualifierThreshold is replaced as a whole, never mutated, when any one of its parts
        /// changes; the other two parts are copied from the current threshold.
        /// </summary>
        public QualifierThresholdMode SelectedQualifierThresholdMode
        {
            get
            {
                return f71Settings.QualifierThreshold.ThresholdMode;
            }
            set
            {
                if (f71Settings.QualifierThreshold.ThresholdMode != value)
                {
                    QualifierThreshold qualifierThreshold = new QualifierThreshold(value, f71Settings.QualifierThreshold.LowerThresholdField, f71Settings.QualifierThreshold.UpperThresholdField);
                    f71Settings.QualifierThreshold = qualifierThreshold;
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(SelectedQualifierThresholdMode));
                }
            }
        }

        public Field QualifierLowerThresholdField
        {
            get
            {
                return f71Settings.QualifierThreshold.LowerThresholdField.ConvertTo(userPreferences.PreferredFieldUnits);
            }
            set
            {
                if (!f71Settings.QualifierThreshold.LowerThresholdField.Equals(value))
                {
                    // Only the new lower limit is converted; the upper limit is already in device
                    // units and is kept as it is.
                    QualifierThreshold qualifierThreshold = new QualifierThreshold(f71Settings.QualifierThreshold.ThresholdMode, value.ConvertTo(f71Settings.FieldUnits), f71Settings.QualifierThreshold.UpperThresholdField);
                    f71Settings.QualifierThreshold = qualifierThreshold;
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(QualifierLowerThresholdField));
                }
            }
        }

        public Field QualifierUpperThresholdField
        {
            get
            {
                return f71Settings.QualifierThreshold.UpperThresholdField.ConvertTo(userPreferences.PreferredFieldUnits);
            }
            set
            {
                if (!f71Settings.QualifierThreshold.UpperThresholdField.Equals(value))
                {
                    // The lower limit is kept as it is and only the new upper limit is converted
                    // to device units.
                    QualifierThreshold qualifierThreshold = new QualifierThreshold(f71Settings.QualifierThreshold.ThresholdMode, f71Settings.QualifierThreshold.LowerThresholdField, value.ConvertTo(f71Settings.FieldUnits));
                    f71Settings.QualifierThreshold = qualifierThreshold;
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(QualifierUpperThresholdField));
                }
            }
        }

        public bool ApplyQualifierLatchEnabled
        {
            get
            {
                return f71Settings.ApplyQualifierLatchEnabled;
            }
            set
            {
                if (f71Settings.ApplyQualifierLatchEnabled != value)
                {
                    f71Settings.ApplyQualifierLatchEnabled = value;
                    RaisePropertyChanged(nameof(ApplyQualifierLatchEnabled));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public bool QualifierLatchEnabled
        {
            get
            {
                return f71Settings.QualifierLatchEnabled;
            }
            set
            {
                if (f71Settings.QualifierLatchEnabled != value)
                {
                    f71Settings.QualifierLatchEnabled = value;
                    RaisePropertyChanged(nameof(QualifierLatchEnabled));
                }
            }
        }

        public bool ApplyEnableFieldControlOnConnect
        {
            get
            {
                return f71Settings.ApplyEnableFieldControlOnConnect;
            }
            set
            {
                if (f71Settings.ApplyEnableFieldControlOnConnect != value)
                {
                    f71Settings.ApplyEnableFieldControlOnConnect = value;
                    RaisePropertyChanged(nameof(ApplyEnableFieldControlOnConnect));
                    RaisePropertyChanged(nameof(ToggleMeasurementApplyIsChecked));
                }
            }
        }

        public bool EnableFieldControlOnConnect
        {
            get
            {
                return f71Settings.EnableFieldControlOnConnect;
            }
            set
            {
                if (f71Settings.EnableFieldControlOnConnect != value)
                {
                    f71Settings.EnableFieldControlOnConnect = value;
                    RaisePropertyChanged(nameof(EnableFieldControlOnConnect));
                }
            }
        }

        public bool ApplyFieldAtFinish
        {
            get
            {
                return f71Settings.ApplyFieldAtFinish;
            }
            set
            {
                if (f71Settings.ApplyFieldAtFinish != value)
                {
                    f71Settings.ApplyFieldAtFinish = value;
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyFieldAtFinish));
                    RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
                }
            }
        }

        /// <summary>
        /// Unlike the other Field values, this one is passed through without any unit conversion,
        /// so it is shown and stored in the same units.
        /// </summary>
        public Field FieldAtFinish
        {
            get
            {
                return f71Settings.FieldAtFinish;
            }
            set
            {
                if (!f71Settings.FieldAtFinish.Equals(value))
                {
                    f71Settings.FieldAtFinish = value;
                    f71Settings.ValidateModel();
                    RaisePropertyChanged(nameof(FieldAtFinish));
                }
            }
        }

        /// <summary>
        /// Built again on every navigation in Initialize; null before the first one.
        /// </summary>
        public FieldSettleCriteriaViewModel FieldSettleCriteriaViewModel
        {
            get;
            private set;
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Resolved from the container instead of injected, so it is looked up on every
            // navigation.
            ILoggerFacade logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
            logger.Log("F71TeslameterSettingsViewModel.OnNavigatedTo()", Category.Debug);

            // The settings object is shared with whoever navigated here, and edits made on this
            // tab change that object directly. A missing key or another type throws here.
            f71Settings = (F71TeslameterSettings)navigationContext.Parameters["DeviceSettings"];
            // Initialize has to run before the base navigation, so that f71Settings and the lists
            // are in place before the base class and bindings read them.
            Initialize();

            base.OnNavigatedTo(navigationContext);

            logger.Log("Finished navigating to F71TeslameterSettingsViewModel", Category.Debug);
        }

        /// <summary>
        /// Resets the option lists and brings stored field values into the device units. It runs on
        /// every navigation, so it must tolerate values that have already been converted.
        /// </summary>
        private void Initialize()
        {
            // Only Tesla and Gauss are offered, which matches the preferred-unit check in the
            // ApplyFieldUnits setter.
            AvailableFieldUnits = new List<string> { "Tesla", "Gauss" };

            AvailableMeasurementModes = EnumExtensions.ToList(typeof(MeasurementMode));
            AvailableTemperatureCompensationSources = EnumExtensions.ToList(typeof(TemperatureCompensationSource));
            AvailableControlModes = EnumExtensions.ToList(typeof(FieldMode));
            AvailableAnalogOutputSources = EnumExtensions.ToList(typeof(AnalogOutputSource));
            AvailableDigitalInputFunctions = EnumExtensions.ToList(typeof(DigitalInputFunction));
            AvailableDigitalOutputFunctions = EnumExtensions.ToList(typeof(DigitalOutputFunction));
            AvailableHighFrequencyFilterTypes = EnumExtensions.ToList(typeof(FilterType));
            AvailableQualifierThresholdModes = EnumExtensions.ToList(typeof(QualifierThresholdMode));
            // Converting to the same units is expected to leave the value unchanged, so repeated
            // navigations keep the stored values stable.
            f71Settings.MeasurementRange = f71Settings.MeasurementRange.ConvertTo(f71Settings.FieldUnits);
            f71Settings.RelativeBaseline = f71Settings.RelativeBaseline.ConvertTo(f71Settings.FieldUnits);
            f71Settings.AnalogOutputBaseline = f71Settings.AnalogOutputBaseline.ConvertTo(f71Settings.FieldUnits);
            // The threshold is rebuilt with both limits in device units and the mode kept.
            QualifierThreshold qualifierThreshold = new QualifierThreshold(f71Settings.QualifierThreshold.ThresholdMode, f71Settings.QualifierThreshold.LowerThresholdField.ConvertTo(f71Settings.FieldUnits), f71Settings.QualifierThreshold.UpperThresholdField.ConvertTo(f71Settings.FieldUnits));
            f71Settings.QualifierThreshold = qualifierThreshold;
            // The settle criteria are the same object held by the settings, so edits in the child
            // view model land in the device settings directly.
            FieldSettleCriteriaViewModel = new FieldSettleCriteriaViewModel(userPreferences, eventAggregator)
            {
                SettleCriteria = f71Settings.FieldSettleCriteria
            };
            // A weak subscription, so the child does not keep this tab alive. A new child is
            // subscribed on every navigation.
            Utilities.AddWeakPropertyChangedHandler(FieldSettleCriteriaViewModel, SettleCriteriaViewModel_PropertyChanged);
        }

        /// <summary>
        /// Any change in the settle criteria is reported as a change to the device settings, with
        /// no payload and no filtering by property name.
        /// </summary>
        private void SettleCriteriaViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            eventAggregator.GetEvent<DeviceSettingsChangedEvent>().Publish();
        }

        /// <summary>
        /// Refreshes the display only: stored values stay in the device units, and only the
        /// converted or formatted views are raised.
        /// </summary>
        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(userPreferences.PreferredFieldUnits))
            {
                RaisePropertyChanged(nameof(UserPreferencesFieldUnits));
                RaisePropertyChanged(nameof(AnalogOutputBaseline));
                RaisePropertyChanged(nameof(MeasurementRange));
                RaisePropertyChanged(nameof(RelativeBaseline));
                RaisePropertyChanged(nameof(CustomMaxFieldSetpoint));
                RaisePropertyChanged(nameof(QualifierLowerThresholdField));
                RaisePropertyChanged(nameof(QualifierUpperThresholdField));
                // The scale factor is per field unit, so it has to be shown again when the
                // preferred units change.
                RaisePropertyChanged(nameof(AnalogOutputScaleFactor));
                RaisePropertyChanged(nameof(RampRate));
            }

            if (e.PropertyName == nameof(userPreferences.PreferredFieldDigits))
            {
                RaisePropertyChanged(nameof(PreferredFieldDigits));
                // These names are raised as strings and are not properties of this class; only
                // bindings that resolve those names will react.
                RaisePropertyChanged("Range0SettleBand");
                RaisePropertyChanged("Range1SettleBand");
                RaisePropertyChanged("Range2SettleBand");
                RaisePropertyChanged("Range3SettleBand");
                // FieldAtFinish is raised on a digits change but not on a units change, which
                // matches its getter doing no conversion.
                RaisePropertyChanged(nameof(FieldAtFinish));
            }

            if (e.PropertyName == nameof(userPreferences.PreferredVoltageDigits))
            {
                RaisePropertyChanged(nameof(PreferredVoltageDigits));
                RaisePropertyChanged(nameof(VoltageLimitInVolts));
                // The scale factor is raised on a voltage-digits change as well as a field-units
                // change, because its display depends on both.
                RaisePropertyChanged(nameof(AnalogOutputScaleFactor));
                RaisePropertyChanged(nameof(SlewRateInVoltsPerSecond));
            }

            // This branch uses Equals instead of ==, so a null PropertyName throws here. The
            // branches above compare with == and would not throw.
            if (e.PropertyName.Equals(nameof(userPreferences.PreferredTemperatureDigits)))
            {
                RaisePropertyChanged(nameof(PreferredTemperatureDigits));
            }



        }
    }
}
