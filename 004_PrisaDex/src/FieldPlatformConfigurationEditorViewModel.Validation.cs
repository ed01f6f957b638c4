using FluentValidation;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex
{
    public class FieldPlatformConfigurationEditorViewModelValidator : FluentValidator<FieldPlatformConfigurationEditorViewModel>
    {
        public FieldPlatformConfigurationEditorViewModelValidator(FieldUnits fieldUnits)
        {
            // Only used to build the messages; the check itself tests for zero directly.
            var minSettleBand = new Field(0, fieldUnits);
            // The upper limit is fixed at 1000 gauss and converted once, so the limit and the
            // message both appear in the user's units.
            var maxSettleBand = Field.Gauss(1000).ConvertTo(fieldUnits);
            RuleFor(vm => vm.PowerSupply).NotEmpty().WithMessage("Power supply is required");
            RuleFor(vm => vm.Magnet).NotEmpty().WithMessage("Magnet is required");
            RuleFor(vm => vm.PoleCap).NotEmpty().WithMessage("Pole cap is required");
            RuleFor(vm => vm.AirGap).NotEmpty().WithMessage("Air gap is required");
            RuleFor(vm => vm.Optimization).NotEmpty().WithMessage("Optimization is required");
            // An empty setpoint and a NaN setpoint both count as missing.
            RuleFor(vm => vm.MaximumFieldSetPoint).Must(sp => { return (sp.Value.HasValue && !double.IsNaN(sp.Value.Value)); }).WithMessage("Max field setpoint is required");
            RuleFor(vm => vm.MaximumRampRateInUnitsPerSecond).Must(rr => { return (rr.Value.HasValue && !double.IsNaN(rr.Value.Value)); }).WithMessage("Max ramp rate is required");
            // Both ends are inclusive, so 0 and 600 seconds (ten minutes) pass.
            RuleFor(fsc => fsc.SettleTimeoutTime).InclusiveBetween(0, 600).WithMessage("Settle timeout must be in range of 0 to 600 seconds.");
            RuleFor(fsc => fsc.MinimumAssertionTime).InclusiveBetween(0, 600).WithMessage("Dwell time must be in range of 0 to 600 seconds.");
            // Negative values are rejected on the raw value, and the band is converted to the
            // user's units before it is compared with the maximum.
            RuleFor(fsc => fsc.Range0SettleBand).Must(fsb => fsb.Value >= 0 && fsb.ConvertTo(fieldUnits).Value <= maxSettleBand.Value).
                WithMessage($"Range 0 settle band must be in the range of {minSettleBand} to {maxSettleBand}.");
            RuleFor(fsc => fsc.Range1SettleBand).Must(fsb => fsb.Value >= 0 && fsb.ConvertTo(fieldUnits).Value <= maxSettleBand.Value).
                WithMessage($"Range 1 settle band must be in the range of {minSettleBand} to {maxSettleBand}.");
            RuleFor(fsc => fsc.Range2SettleBand).Must(fsb => fsb.Value >= 0 && fsb.ConvertTo(fieldUnits).Value <= maxSettleBand.Value).
                WithMessage($"Range 2 settle band must be in the range of {minSettleBand} to {maxSettleBand}.");
            RuleFor(fsc => fsc.Range3SettleBand).Must(fsb => fsb.Value >= 0 && fsb.ConvertTo(fieldUnits).Value <= maxSettleBand.Value).
                WithMessage($"Range 3 settle band must be in the range of {minSettleBand} to {maxSettleBand}.");
        }
    }
}
