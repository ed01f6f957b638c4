using FluentValidation;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex
{
	/// <summary>
	/// Checks the view model's bands in the user's units against a ceiling of 1000 G converted into
	/// those same units.
	/// </summary>
	public class FieldSettleCriteriaViewModelValidator : AbstractValidator<FieldSettleCriteriaViewModel>
	{
		#region Fields

		private readonly IUserPreferences userPreferences;

		#endregion

		#region Constructors

		public FieldSettleCriteriaViewModelValidator(IUserPreferences userPreferences)
		{
			this.userPreferences = userPreferences;

			RuleFor(fsc => fsc.SettleTimeout).InclusiveBetween(0, 600).WithMessage("Settle timeout must be in range of 0 to 600 seconds.");
			RuleFor(fsc => fsc.SettleMinimumAssertionTime).InclusiveBetween(0, 600).WithMessage("Dwell time must be in range of 0 to 600 seconds.");
			// The ceiling is recomputed on each validation, so it follows unit changes without
			// rebuilding the rules.
			RuleFor(fsc => fsc.Range0SettleBand).Must(fsc => (fsc >= 0) && (fsc <= GetMaxFieldInUserUnits())).WithMessage(c => GetErrorMessage(nameof(c.Range0SettleBand)));
			RuleFor(fsc => fsc.Range1SettleBand).Must(fsc => (fsc >= 0) && (fsc <= GetMaxFieldInUserUnits())).WithMessage(c => GetErrorMessage(nameof(c.Range1SettleBand)));
			RuleFor(fsc => fsc.Range2SettleBand).Must(fsc => (fsc >= 0) && (fsc <= GetMaxFieldInUserUnits())).WithMessage(c => GetErrorMessage(nameof(c.Range2SettleBand)));
			RuleFor(fsc => fsc.Range3SettleBand).Must(fsc => (fsc >= 0) && (fsc <= GetMaxFieldInUserUnits())).WithMessage(c => GetErrorMessage(nameof(c.Range3SettleBand)));
		}

		#endregion

		#region Methods

		public double GetMaxFieldInUserUnits()
		{
			// For example, 1000 G becomes 1 when the units are kG. A Field with no value gives
			// NaN, which makes every band comparison fail.
			return Field.Gauss(1000).ConvertTo(userPreferences.PreferredFieldUnits).Value ?? double.NaN;
		}

		public string GetErrorMessage(string name)
		{
			// Both ends of the range are shown in the preferred units, to match what the user
			// typed.
			Field min = new Field(0, userPreferences.PreferredFieldUnits);
			Field max = Field.Gauss(1000).ConvertTo(userPreferences.PreferredFieldUnits);

			return string.Format("{0} must be in the range of {1} to {2}.", name, min, max);
		}

		#endregion
	}
}
