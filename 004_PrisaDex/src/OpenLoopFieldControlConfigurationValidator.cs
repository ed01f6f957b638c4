using FluentValidation;
using System.Collections.Generic;
using System.Linq;
using SciChart.Core.Extensions;

namespace PrisaDex
{
    public class OpenLoopFieldControlConfigurationValidator : FluentValidation.AbstractValidator<OpenLoopControlConfiguration>
    {
        public OpenLoopFieldControlConfigurationValidator()
        {
            Include(new FieldControlConfigurationValidator());
            BuildRules();
        }

        /// <summary>
        /// Non-strict: equal neighbours pass, so duplicates are caught by the separate distinct
        /// rule. Zero or one entries pass.
        /// </summary>
        private static bool IsIncreasingMontonically<T>(IReadOnlyCollection<T> list)
            where T : System.IComparable
        {
            return list.Zip(list.Skip(1), (a, b) => a.CompareTo(b) <= 0).All(b => b);
        }

        private void BuildRules()
        {
            // Repeats are rejected as their own rule so the message points at duplicates, not
            // ordering.
            RuleFor(c => c.CalibrationTable.Currents)
                .Must(t => t.Count == t.Distinct().Count())
                .WithMessage("Calibration table current values may not be repeated.");
            RuleFor(c => c.CalibrationTable.Currents)
                .Must(IsIncreasingMontonically)
                .WithMessage("Calibration table current values must increase monotonically (try clicking the Sort button).");
            // The exact value 0.0 A must appear so the table gives the field at zero current.
            RuleFor(c => c.CalibrationTable.Currents)
                .Must(c => c.Contains(0.0))
                .WithMessage("Table must contain an entry for 0.0 A.");
            // At least two rows are needed to span any current range.
            RuleFor(c => c.CalibrationTable)
                .Must(c => c.Count >= 2)
                .WithMessage("Table must contain at least 2 rows.");
            RuleFor(c => c.CalibrationTable.Fields)
                .Must(c => !c.Any(f => f.IsNaN()))
                .WithMessage("Table must not contain empty field values.");
        }
    }
}
