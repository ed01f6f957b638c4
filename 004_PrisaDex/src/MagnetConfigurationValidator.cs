using FluentValidation;

namespace PrisaDex
{
    /// <summary>
    /// Every component of a magnet configuration must be chosen; FluentValidation's NotEmpty
    /// rejects null, empty strings and default values, so each rule fails until a selection is
    /// made.
    /// </summary>
    public class MagnetConfigurationValidator : AbstractValidator<MagnetConfiguration>
    {
        public MagnetConfigurationValidator()
        {
            BuildRules();
        }

        private void BuildRules()
        {
            RuleFor(c => c.PowerSupply).NotEmpty().WithMessage("Power supply is required");
            RuleFor(c => c.Magnet).NotEmpty().WithMessage("Magnet is required");
            RuleFor(c => c.PoleCap).NotEmpty().WithMessage("Pole cap is required");
            RuleFor(c => c.AirGap).NotEmpty().WithMessage("Air gap is required");
            RuleFor(c => c.Optimization).NotEmpty().WithMessage("Optimization is required");
        }
    }
}
