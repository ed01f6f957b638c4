using FluentValidation;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex
{
    public class FieldSettleCriteriaValidator : FluentValidator<FieldSettleCriteria>
    {
        public FieldSettleCriteriaValidator(FieldUnits fieldUnits) :
            base()
        {
            const double timeMin = 0;
            const double timeMax = 600;
            const double normalFieldMin = 0;
            const double normalFieldMax = 1000;
            var regularFieldMin = new Field(normalFieldMin, fieldUnits);
            // The 1000 Gauss upper limit is converted to the user's units, so it is the same
            // physical limit in any unit.
            var regularFieldMax = Field.Gauss(normalFieldMax).ConvertTo(fieldUnits);

            // Both time limits are inclusive: 0 and 600 seconds are allowed.
            RuleFor(fsc => fsc.SettleTimeoutTime).InclusiveBetween(timeMin, timeMax)
                .WithMessage($"Settle timeout must be in range of {timeMin} to {timeMax} seconds.");

            RuleFor(fsc => fsc.MinimumAssertionTime).InclusiveBetween(timeMin, timeMax)
                .WithMessage($"Dwell time must be in range of {timeMin} to {timeMax} seconds.");

            // Bands are stored in Gauss. Each one is converted before it is compared, and the
            // message shows the limits in the user's units.
            RuleForEach(fsc => fsc.FieldSettleBandsInGauss)
                .Must(fsb => fsb >= 0 && Field.Gauss(fsb).ConvertTo(fieldUnits).Value <= regularFieldMax.Value)
                .WithMessage("Field settle band {CollectionIndex}" +
                $" must be in the range of {regularFieldMin} to {regularFieldMax}.");
        }
    }
}
