using FluentValidation;
using PrisaDex.MCSPlatform.Models;
using MCSPlatformCommon.Drivers;

namespace PrisaDex
{
    /// <summary>
    /// Requires a selected magnet power supply that is still present in the configuration.
    /// </summary>
    public class OpenLoopFieldControllerSettingsValidator : AbstractValidator<OpenLoopFieldControllerSettings>
    {
        public OpenLoopFieldControllerSettingsValidator()
        {
            this.RuleFor(s => s.MagnetPowerSupplyReference)
                .NotNull()
                .WithMessage("A magnet power supply must be selected in this system configuration to perform measurements.");

            this.RuleFor(s => s.MagnetPowerSupplyReference)
                .Must(di => di is null || !di.Invalid)
                .WithMessage("The selected magnet power supply is no longer present in this system configuration.");
        }
    }
}
