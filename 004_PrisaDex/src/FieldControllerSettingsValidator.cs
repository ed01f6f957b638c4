namespace PrisaDex
{
    using FluentValidation;
    using MCSPlatformCommon.Settings;

    /// <summary>
    /// Validates FieldControllerSettings
    /// </summary>
    /// <seealso cref="FluentValidation.AbstractValidator{PrisaDex.FieldControllerSettings}" />
    public class FieldControllerSettingsValidator : AbstractValidator<FieldControllerSettings>
    {
        public FieldControllerSettingsValidator()
        {
            this.Include(new DeviceSettingsValidator());
            this.RuleFor(v => v.MatchingPreDefinedFieldControlConfigurations)
                .Must(v => v.Count == 1)
                .When(v => !v.IsCustomConfiguration)
                .WithMessage("Must have a single matching pre-defined control configuration.");

            this.RuleFor(s => s.CustomMaxFieldSetpointInGauss)
                .Must(v => v.HasValue && !double.IsNaN(v.Value))
                .When(v => v.ApplyCustomMaxFieldSetpointInGauss)
                .WithMessage("Max setpoint cannot be empty");
        }
    }
}
