using System;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Services;

namespace PrisaDex
{
	/// <summary>
	/// Defines the qualifier mode and the lower/upper thresholds used by the qualifier subsystem.
	/// </summary>
	[Scriptable]
	[DataContract(Namespace = "")]
	public class QualifierThreshold : IEquatable<QualifierThreshold>
	{
		#region Fields

		private readonly QualifierThresholdValidator validator;

		#endregion

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="QualifierThreshold"/> class.
		/// </summary>
		/// <param name="thresholdMode">The threshold mode.</param>
		/// <param name="lowerThresholdField">The lower threshold.</param>
		/// <param name="upperThresholdField">The upper threshold.</param>
		[Scriptable]
		public QualifierThreshold(QualifierThresholdMode thresholdMode, Field lowerThresholdField, Field upperThresholdField = null)
		{
			// The validator is created before the properties are set, so that Validate below can
			// use it.
			validator = new QualifierThresholdValidator();

			ThresholdMode = thresholdMode;
			LowerThresholdField = lowerThresholdField;
			UpperThresholdField = upperThresholdField;

			// Validation runs once here. The setters are private and are called afterwards only by
			// ConvertTo, so a converted clone keeps the result computed for the unconverted
			// values.
			Validate();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the <see cref="QualifierThresholdMode"/>.
		/// </summary>
		[Scriptable]
		[DataMember]
		public QualifierThresholdMode ThresholdMode { get; private set; }

		/// <summary>
		/// Gets the lower threshold.
		/// </summary>
		[Scriptable]
		[DataMember]
		public Field LowerThresholdField { get; private set; }

		/// <summary>
		/// Gets the upper threshold.
		/// </summary>
		[Scriptable]
		[DataMember]
		public Field UpperThresholdField { get; private set; }

		/// <summary>
		/// Gets the result of the model validation.
		/// </summary>
		[Scriptable]
		public ValidationResult ValidationResult { get; private set; }

		#endregion

		#region Methods

		/// <summary>
		/// Converts to a new instance in the specified <see cref="FieldUnits"/>.
		/// </summary>
		/// <param name="units">The <see cref="FieldUnits"/>.</param>
		public QualifierThreshold ConvertTo(FieldUnits units)
		{
			QualifierThreshold clone = Copy();

			// The lower threshold is dereferenced without a null check. Only the upper one may be
			// null.
			clone.LowerThresholdField = LowerThresholdField.ConvertTo(units);
			clone.UpperThresholdField = UpperThresholdField?.ConvertTo(units);

			return clone;
		}

		#endregion

		#region IEquatable implementation

		/// <summary>
		/// Indicates whether the current <see cref="QualifierThreshold" /> is equal to another instance.
		/// </summary>
		/// <param name="other">A <see cref="QualifierThreshold" /> to compare with this instance.</param>
		/// <remarks>Two instances are considered equal if all properties are the same</remarks>
		public bool Equals(QualifierThreshold other)
		{
			if (other == null)
				return false;

			if (ReferenceEquals(this, other))
				return true;

			// A non-short-circuiting & is used, so every operand is evaluated. A null upper
			// threshold equals only another null.
			return (ThresholdMode == other.ThresholdMode) &
					 LowerThresholdField.Equals(other.LowerThresholdField) &
					 (UpperThresholdField?.Equals(other.UpperThresholdField) ?? ReferenceEquals(other.UpperThresholdField, null));
		}

		#endregion

		#region Overrides

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			if (ReferenceEquals(this, obj))
				return true;

			// An exact type match is required, so a derived type never equals a base instance.
			if (obj.GetType() != GetType())
				return false;

			return Equals((QualifierThreshold)obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int hash = ThresholdMode.GetHashCode();
				hash = (hash * 397) ^ (LowerThresholdField?.GetHashCode() ?? 0);
				hash = (hash * 397) ^ (UpperThresholdField?.GetHashCode() ?? 0);
				return hash;
			}
		}

		#endregion

		public QualifierThreshold Copy()
		{
			// The new instance reuses the same Field references and gets its own hash id and
			// validation.
			return new QualifierThreshold(ThresholdMode, LowerThresholdField, UpperThresholdField);
		}

		private void Validate()
		{
			ValidationResult = validator.Validate(this);
		}
	}
}
