using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex;

using MCSPlatformCommon.Settings;

public class Ls625SettingsValidator : FluentValidator<Ls625Settings>
{
    public Ls625SettingsValidator()
    {
        // Base device rules are included first, so their failures are reported together with the
        // ones below.
        Include(new DeviceSettingsValidator());

        RuleFor(s => s.RampRateInAmpsPerSecond)
            .InclusiveBetween(0.0001, 99.999)
            .WithMessage("Ramp rate must be between 0.0001 and 99.999 A/s");

        RuleFor(s => s.ComplianceVoltageInVolts)
            .InclusiveBetween(0.1, 5.0)
            .WithMessage("Compliance voltage must be between 0.1 and 5.0 V");

        RuleFor(s => s.OutputCurrentLimitInAmps)
            .InclusiveBetween(0.0, 60.0)
            .WithMessage("Output current limit must be between 0 and 60.0 A");

        RuleFor(s => s.OutputVoltageLimitInVolts)
            .InclusiveBetween(0.1, 5.0)
            .WithMessage("Output voltage limit must be between 0.1 and 5.0 V");

        RuleFor(s => s.OutputRampRateLimitInAmpsPerSecond)
            .InclusiveBetween(0.0001, 99.999)
            .WithMessage("Output ramp rate limit must be between 0.0001 and 99.999 A/s");

        RuleFor(s => s.FieldConstantInTeslaPerAmp)
            .InclusiveBetween(0.001, 1.0)
            .WithMessage("Field constant must be between 0.001 and 1.0 T/A");

        // Both ends are inclusive; 0.01 and 10.0 themselves are accepted.
        RuleFor(s => s.CurrentStepLimit)
            .InclusiveBetween(0.01, 10.0)
            .WithMessage("Current step limit must be between 0.01 and 10.0 A/s");

        // Bounds here are in milliamps, unlike the amp-based limits elsewhere.
        RuleFor(s => s.PersistentSwitchCurrentInMilliAmps)
            .InclusiveBetween(10, 125)
            .WithMessage("Persistent switch current must be between 10 and 125 mA");

        RuleFor(s => s.PersistentSwitchDelayInSeconds)
            .InclusiveBetween(5, 100)
            .WithMessage("Persistent switch delay must be between 5.0 and 100.0 s");

        RuleFor(s => s.PersistentSwitchRampRate)
            .InclusiveBetween(0.0001, 99.999)
            .WithMessage("Persistent switch ramp rate must be between 0.0001 and 99.999 A/s");

        // The upper bound depends on another setting, so this runs alongside the fixed range check
        // above; a rate equal to the limit passes.
        RuleFor(s => s.RampRateInAmpsPerSecond)
            .Must((model, rampRate) => rampRate <= model.OutputRampRateLimitInAmpsPerSecond)
            .WithMessage("Ramp rate must be less than the maximum ramp rate");

        RuleFor(s => s.ComplianceVoltageInVolts)
            .Must((model, complianceVoltage) => complianceVoltage <= model.OutputVoltageLimitInVolts)
            .WithMessage("Compliance voltage must be less than the maximum compliance voltage");

        // Each segment rate is checked against the same output ramp limit, and only while ramp
        // segments are enabled.
        RuleForEach(s => s.RampSegmentRatesInAmpsPerSecond)
            .Must((model, rampRate) => rampRate <= model.OutputRampRateLimitInAmpsPerSecond)
            .When((model, _) => model.EnableRampSegments)
            .WithMessage("Segment ramp rate must be less than the maximum ramp rate");
    }
}
