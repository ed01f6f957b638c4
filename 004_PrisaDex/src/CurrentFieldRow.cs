using System;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Services;

namespace PrisaDex
{
	/// <summary>
	/// One calibration point pairing a magnet current with the field it produces.
	/// </summary>
	[DataContract(Namespace = "")]
	[Serializable]
	public class CurrentFieldRow : ModelBase
	{
		private double current;
		private double field;

		public CurrentFieldRow()
			: this(0, 0)
		{
		}

		public CurrentFieldRow(double current, double field)
		{
			this.Current = current;
			this.Field = field;
		}

		[DataMember]
		public double Current { get => this.current; set => this.SetProperty(ref this.current, value); }

		[DataMember]
		public double Field { get => this.field; set => this.SetProperty(ref this.field, value); }

		public CurrentFieldRow Copy() => new CurrentFieldRow(this.Current, this.Field);

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			return obj is CurrentFieldRow otherCurrentFieldRow && this.Equals(otherCurrentFieldRow);
		}

		// Equality is tolerance-based on mutable values, so all instances share one hash code.
		public override int GetHashCode() => typeof(CurrentFieldRow).GetHashCode();

		protected override ValidationResult Validate() => new ValidationResult();

		/// <summary>
		/// Uses MathHelper tolerance comparison rather than exact double equality.
		/// </summary>
		private bool Equals(CurrentFieldRow other) => MathHelper.AreEqual(this.Current, other.Current) && MathHelper.AreEqual(this.Field, other.Field);
	}
}
