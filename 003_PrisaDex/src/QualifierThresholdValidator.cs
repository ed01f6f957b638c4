using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
	public class QualifierThresholdValidator : FluentValidator<QualifierThreshold>
	{
		#region Constructors

		public QualifierThresholdValidator()
		{
			this.AddRules();
		}

		#endregion Constructors

		#region Methods

		private void AddRules()
		{
			// The first two rules both reject a missing lower field or value; the first also
			// rejects NaN, so one bad input can yield two messages.
			this.RuleFor(qt => qt.LowerThresholdField).Must(ltf => ltf != null && ltf.Value.HasValue &&
			                                                       !double.IsNaN(ltf.Value.Value)).WithMessage(
				"The lower threshold field value must not be null.");
			this.RuleFor(qt => qt.LowerThresholdField)
				.Must(v => v != null && v.Value.HasValue).WithMessage("The lower threshold field value must be defined.");
			// Applies only in the absolute modes, where zero is allowed as a lower bound, unlike
			// the upper bound below.
			this.RuleFor(qt => qt.LowerThresholdField).Must(v => v != null && v.Value.HasValue && !double.IsNaN(v.Value.Value) && v.Value.Value >= 0).
				WithMessage("The lower threshold field value must be zero or positive when using absolute threshold modes.")
				.When(qt => qt.ThresholdMode == QualifierThresholdMode.AbsoluteBetween ||
				            qt.ThresholdMode == QualifierThresholdMode.AbsoluteOutside);

			// Over and Under modes need no upper bound, so both upper-presence rules are skipped
			// for them.
			this.RuleFor(qt => qt.UpperThresholdField).Must(ltf => ltf != null && ltf.Value.HasValue &&
			                                                       !double.IsNaN(ltf.Value.Value)).WithMessage(
				"The upper threshold field value must not be null when mode is not Over or Under.").When(
				qt => qt.ThresholdMode != QualifierThresholdMode.Over && qt.ThresholdMode != QualifierThresholdMode.Under);
			this.RuleFor(qt => qt.UpperThresholdField)
				.Must(v => v != null && v.Value.HasValue).WithMessage(
					"The upper threshold field value must be defined when mode is not Over or Under.").When(
					qt => qt.ThresholdMode != QualifierThresholdMode.Over && qt.ThresholdMode != QualifierThresholdMode.Under);
			// Zero is rejected here, so an absolute range needs an upper bound strictly above
			// zero.
			this.RuleFor(qt => qt.UpperThresholdField).Must(v => v != null && v.Value > 0).WithMessage(
				"The upper threshold field value must be positive when using absolute threshold modes.").When(
				qt => qt.ThresholdMode == QualifierThresholdMode.AbsoluteBetween ||
				      qt.ThresholdMode == QualifierThresholdMode.AbsoluteOutside);
		}

		#endregion Methods
	}
}
