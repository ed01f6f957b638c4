using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Validator for the <see cref="ChangeControlParametersDialogViewModel"/> class.
    /// </summary>
    public class ChangeControlParametersDialogViewModelValidator : FluentValidator<ChangeControlParametersDialogViewModel>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeControlParametersDialogViewModelValidator"/> class.
        /// </summary>
        public ChangeControlParametersDialogViewModelValidator()
        {
            // Validate the set point field is a required value.
            RuleFor(vm => vm.SetPointField).Must(sp => sp.Value.HasValue && !double.IsNaN(sp.Value.Value)).WithMessage("Setpoint is a required value");
            // Zero is accepted. NaN fails the comparison, so it is rejected as well. Only a value
            // that is 0 or greater passes.
            RuleFor(vm => vm.RampRateInFieldPerSecond).Must(rampRate => rampRate >= 0).WithMessage("Ramp rate must be greater than or equal to zero");
        }
    }
}
