using FluentValidation;
using System;

namespace PrisaDex
{
    public class ManualFieldDriverSettingsValidator : PrisaDex.MLInfrastructure.FluentValidator<ManualFieldDriverSettings>
    {
        public ManualFieldDriverSettingsValidator()
        {
            Include(new MCSPlatformCommon.Settings.DeviceSettingsValidator());
            // The value must be present and not NaN, and must not be zero within the AreEqual
            // tolerance, because zero leaves no usable field range.
            RuleFor(vm => vm.MaxFieldInTesla).Must(field =>
                field.HasValue && !Double.IsNaN(field.Value)).WithMessage("MaxFieldInTesla must have a value.").Must(field =>
            {
                return !MLInfrastructure.MathHelper.AreEqual(0, field);
            }).WithMessage("MaxFieldInTesla cannot be zero.");
        }
    }
}
