using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
	/// <summary>
	/// Field-platform editor rules. Settle bands are checked in gauss here, so 0 to 1000 G covers 0
	/// to 1 kG whatever units the user prefers.
	/// </summary>
	public class F71FieldPlatformConfigurationEditorViewModelValidator : FluentValidator<F71FieldPlatformConfigurationEditorViewModel>
	{
		public F71FieldPlatformConfigurationEditorViewModelValidator()
		{
			RuleFor(vm => vm.PowerSupply).NotEmpty().WithMessage("Power supply is required");
			RuleFor(vm => vm.Magnet).NotEmpty().WithMessage("Magnet is required");
			RuleFor(vm => vm.PoleCap).NotEmpty().WithMessage("Pole cap is required");
			RuleFor(vm => vm.AirGap).NotEmpty().WithMessage("Air gap is required");
			RuleFor(vm => vm.Optimization).NotEmpty().WithMessage("Optimization is required");
			// A missing set point and NaN both count as absent, so a field that was cleared and
			// one that holds an unparsable value both fail.
			RuleFor(vm => vm.MaximumFieldSetPoint).Must(sp => sp.Value.HasValue && !double.IsNaN(sp.Value.Value)).WithMessage("Max field setpoint is required");
			RuleFor(vm => vm.MaximumRampRateInUnitsPerSecond).Must(rr => rr.Value.HasValue && !double.IsNaN(rr.Value.Value)).WithMessage("Max ramp rate is required");
			RuleFor(fsc => fsc.SettleTimeoutTime).InclusiveBetween(0, 600).WithMessage("Settle timeout must be in range of 0 to 600 seconds.");
			RuleFor(fsc => fsc.MinimumAssertionTime).InclusiveBetween(0, 600).WithMessage("Dwell time must be in range of 0 to 600 seconds.");
			RuleFor(fsc => fsc.Range0SettleBandInGauss).InclusiveBetween(0, 1000).WithMessage("Range 0 settle band must be in the range of 0kG to 1kG.");
			RuleFor(fsc => fsc.Range1SettleBandInGauss).InclusiveBetween(0, 1000).WithMessage("Range 1 settle band must be in the range of 0kG to 1kG.");
			RuleFor(fsc => fsc.Range2SettleBandInGauss).InclusiveBetween(0, 1000).WithMessage("Range 2 settle band must be in the range of 0kG to 1kG.");
			RuleFor(fsc => fsc.Range3SettleBandInGauss).InclusiveBetween(0, 1000).WithMessage("Range 3 settle band must be in the range of 0kG to 1kG.");
			// Zero is rejected and 10 V is allowed, so the valid range is (0, 10].
			RuleFor(m => m.MaxVoltage).Must(v => (v > 0) && v <= 10).WithMessage("Voltage must be more than 0V and <= 10.0V");
			RuleFor(m => m.RampRateInVoltsPerSec).GreaterThan(0).WithMessage("Voltage ramp rate must be greater than 0");
			// Both ends are exclusive: 0 s and 1000 s fail.
			RuleFor(m => m.SettleTimeInSeconds).Must(s => (s > 0) && s < 1000).WithMessage("Settle time must be greater than 0s and less than 1000s");
		}
	}
}
