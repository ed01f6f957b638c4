using System;
using System.Linq;
using FluentValidation;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
    /// <summary>
    /// Provides validation rules for <see cref="F71TeslameterSettings"/> objects to ensure that
    /// device settings conform to required measurement, baseline, and qualifier threshold constraints.
    /// </summary>
    /// <remarks>This validator enforces that certain fields are specified when their corresponding custom
    /// settings are enabled, and that threshold values meet all necessary requirements according to the solution's
    /// validation standard. It should be used when configuring or updating F71 teslameter device settings to ensure
    /// compliance with application rules.</remarks>
    public class F71TeslameterSettingsValidator : AbstractValidator<F71TeslameterSettings>
    {
        /// <summary>
        /// Initializes a new instance of the F71TeslameterSettingsValidator class and defines validation rules for
        /// F71Teslameter settings.
        /// </summary>
        /// <remarks>This constructor configures validation rules for required fields based on custom
        /// settings, ensuring that certain measurement and baseline parameters are provided when their corresponding
        /// custom flags are enabled. The validator inherits base validation logic and extends it with additional,
        /// context-sensitive checks to enforce settings integrity in line with the solution's validation
        /// standard.</remarks>
        public F71TeslameterSettingsValidator()
        {
            // Rules from DeviceSettingsValidator run first, so their failures are reported along
            // with the teslameter-specific ones below.
            this.Include(new DeviceSettingsValidator());

            // A range with a value of NaN counts as missing, the same as having no value at all.
            this.RuleFor(v => v.MeasurementRange)
                .Must(mr => mr.Value.HasValue && !Double.IsNaN(mr.Value.Value))
                .When(v => v.ApplyMeasurementRange)
                .WithMessage("Measurement range is required when custom setting is enabled");

            this.RuleFor(v => v.RelativeBaseline)
               .Must(mr => mr.Value.HasValue && !Double.IsNaN(mr.Value.Value))
               .When(v => v.ApplyRelativeBaseline)
               .WithMessage("Relative baseline is required when custom setting is enabled");

            this.RuleFor(v => v.AnalogOutputBaseline)
              .Must(mr => mr.Value.HasValue && !Double.IsNaN(mr.Value.Value))
              .When(v => v.ApplyAnalogOutputBaseline)
              .WithMessage("Analog output baseline is required when custom setting is enabled");

            // This rule is skipped while QualifierThreshold is null, even if the custom qualifier
            // threshold is enabled.
            this.RuleFor(v => v.QualifierLowerThresholdField)
                .Must(mr => mr.Value.HasValue && !Double.IsNaN(mr.Value.Value))
                .When(v => (v.QualifierThreshold != null && v.ApplyQualifierThreshold))
                .WithMessage("Qualifier lower threshold is required when custom qualifier threshold setting is enabled");

            // This is a second rule on the same field. When a value is missing in an absolute
            // mode, both this rule and the required rule above fail, so two messages appear for
            // one field.
            this.RuleFor(s => s.QualifierLowerThresholdField)
                .Must(f => ((f.Value.HasValue) && (!Double.IsNaN(f.Value.Value))) && (f.Value.Value >= 0))
                .When(s => ((s.QualifierLowerThresholdField != null) && (s.ApplyQualifierThreshold)) && ((s.QualifierThreshold?.ThresholdMode == QualifierThresholdMode.AbsoluteBetween) || (s.QualifierThreshold?.ThresholdMode == QualifierThresholdMode.AbsoluteOutside)))
                .WithMessage("The lower qualifier threshold field value must be zero or positive when using absolute threshold modes");

            // Over and Under modes compare against a single bound, so they are the only modes that
            // may leave the upper threshold empty.
            this.RuleFor(s => s.QualifierUpperThresholdField)
                .Must(mr => mr.Value.HasValue && !Double.IsNaN(mr.Value.Value))
                .When(s => (s.QualifierThreshold != null && s.ApplyQualifierThreshold && (s.QualifierThreshold.ThresholdMode != QualifierThresholdMode.Over && s.QualifierThreshold.ThresholdMode != QualifierThresholdMode.Under)))
                .WithMessage("Qualifier upper threshold is required when custom qualifier threshold setting is enabled and threshold mode is not set to over or under");

            // Zero is allowed here, so an absolute mode can take a threshold of exactly zero.
            this.RuleFor(s => s.QualifierUpperThresholdField)
                .Must(f => ((f.Value.HasValue) && (!Double.IsNaN(f.Value.Value))) && (f.Value.Value >= 0))
                .When(s => ((s.QualifierUpperThresholdField != null) && (s.ApplyQualifierThreshold)) && ((s.QualifierThreshold?.ThresholdMode == QualifierThresholdMode.AbsoluteBetween) || (s.QualifierThreshold?.ThresholdMode == QualifierThresholdMode.AbsoluteOutside)))
                .WithMessage("The upper qualifier threshold field value must be zero or positive when using absolute threshold modes");

            // A configuration that is not custom needs exactly one match. The rule below rejects
            // two or more, so an empty list fails only here and a list of two fails only there.
            this.RuleFor(s => s.MatchingPreDefinedFieldControlConfigurations.Count)
                .Must(count => count > 0)
                .When(s => !s.IsCustomConfiguration)
                .WithMessage("There is no existing configuration that matches the current criteria.");

            this.RuleFor(s => s.MatchingPreDefinedFieldControlConfigurations.Count)
               .Must(count => count < 2)
               .When(s => !s.IsCustomConfiguration)
               .WithMessage("Field platform configuration criteria must not result in more than one match.");

            // The comparison runs in gauss. For example, 0.5 tesla converts to 5000 gauss and
            // passes against a max of 5000 but fails against 4999. A missing max or a missing
            // field value also fails while both custom flags are set.
            this.RuleFor(s => s.FieldAtFinish)
                .Must(
                    (settings, field) =>
                        /// we need to check that the Field At Finish is not higher than the Max Field Setpoint In Gauss, 
                        /// but only when the Max Field Setpoint In Gauss is custom and Field At Finish is custom
                        field != null &&
                        field.Value.HasValue &&
                        settings.MaxFieldSetpointInGauss.HasValue &&
                        field.ConvertTo(FieldUnits.Gauss).Value <= settings.MaxFieldSetpointInGauss)
                .When(s => s.ApplyCustomMaxFieldSetpointInGauss && s.ApplyFieldAtFinish)
                .WithMessage("Field at finish cannot be greater than specified max field.");
        }
    }
}
