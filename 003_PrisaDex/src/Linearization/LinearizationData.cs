namespace PrisaDex.Linearization
{
	/// <summary>
	/// One reading from a sweep; PointIndex matches readings at the same voltage across both
	/// passes.
	/// </summary>
	public sealed class LinearizationData
	{
		public LinearizationData(int pointIndex, int pointsPerPass, double voltage, double field, bool isFirstPass)
		{
			this.PointIndex = pointIndex;
			this.PointsPerPass = pointsPerPass;
			this.Voltage = voltage;
			this.Field = field;
			this.IsFirstPass = isFirstPass;
		}

		public int PointIndex { get; }
		public int PointsPerPass { get; }
		public double Voltage { get; }
		public double Field { get; }
		public bool IsFirstPass { get; }
	}
}
