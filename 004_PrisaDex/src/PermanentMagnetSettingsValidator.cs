using FluentValidation;
using System;

namespace PrisaDex
{
    public class PermanentMagnetSettingsValidator : PrisaDex.MLInfrastructure.FluentValidator<PermanentMagnetSettings>
    {
        public PermanentMagnetSettingsValidator()
        {
            Include(new MCSPlatformCommon.Settings.DeviceSettingsValidator());
            // Nominal field must be present, not NaN, and non-zero within the AreEqual tolerance.
            RuleFor(vm => vm.NominalFieldInTesla).Must(field =>
                field.HasValue && !Double.IsNaN(field.Value)).WithMessage("NominalFieldInTesla must have a value.").Must(field =>
            {
                return !MLInfrastructure.MathHelper.AreEqual(0, field);
            }).WithMessage("NominalFieldInTesla cannot be zero.");
        }
    }
}
