namespace PrisaDex
{
    using FluentValidation;

    public class FieldControlConfigurationValidator : AbstractValidator<FieldControlConfiguration>
    {
        public FieldControlConfigurationValidator()
        {
            this.BuildRules();
        }

        private void BuildRules()
        {
            // A nullable value that is null or NaN fails, so both properties need a real number,
            // infinity included.
            this.RuleFor(fcc => fcc.MaxFieldSetpointInGauss).Must(sp => sp.HasValue && !double.IsNaN(sp.Value))
                .WithMessage("Max field setpoint is required");
            this.RuleFor(fcc => fcc.MaxRampRateInGaussPerSecond).Must(rr => rr.HasValue && !double.IsNaN(rr.Value))
                .WithMessage("Max ramp rate is required");
        }
    }
}
