using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.Linearization
{
	[DataContract(Namespace = "")]
	public class LinearizationDataPoint
	{
		public LinearizationDataPoint(double fieldInOersted, double voltageInVolts, double curvature)
		{
			this.FieldInOersted = fieldInOersted;
			this.VoltageInVolts = voltageInVolts;
			this.Curvature = curvature;
		}

		[DataMember]
		public double FieldInOersted { get; private set; }
		[DataMember]
		public double VoltageInVolts { get; private set; }
		[DataMember]
		public double Curvature { get; private set; }

		#region Overrides of Object

		/// <summary>
		/// Compares all three values through MathHelper.AreEqual rather than with exact double
		/// equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj == null) return false;
			if(ReferenceEquals(this, obj)) return true;

			if(!(obj is LinearizationDataPoint lineData)) return false;

			return
				MathHelper.AreEqual(this.Curvature, lineData.Curvature) &&
				MathHelper.AreEqual(this.FieldInOersted, lineData.FieldInOersted) &&
				MathHelper.AreEqual(this.VoltageInVolts, lineData.VoltageInVolts);
		}

		/// <summary>
		/// XOR of the component hashes means swapping two values gives the same hash.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				const int prime1 = 51169;
				return prime1 ^ this.FieldInOersted.GetHashCode() ^ this.VoltageInVolts.GetHashCode() ^
				       this.Curvature.GetHashCode();
			}
		}

		#endregion Overrides of Object
	}
}
