using System;

namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
	/// <summary>
	/// Models the final approach of a ramp as an exponential decay from FromSetpoint toward
	/// ToSetpoint.
	/// </summary>
	public class ExponentialTailCalculator : IExponentialTailCalculator
	{
		private double TimeConstant { get; set; }
		private double FromSetpoint { get; set; }
		private double ToSetpoint { get; set; }
		private double StartTimestamp { get; set; }
		private double RoundOffTime { get; set; }

		public void Start(double timeConstant, double alpha, double fromSetpoint, double toSetpoint,
			double startTimestamp)
		{
			TimeConstant = timeConstant;
			FromSetpoint = fromSetpoint;
			ToSetpoint = toSetpoint;
			StartTimestamp = startTimestamp;
			// After timeConstant * alpha seconds the curve is snapped to the target. For example,
			// tau 2 s with alpha 5 gives 10 s.
			RoundOffTime = timeConstant * alpha;
		}

		public double CalculateSetpoint(double hardwareTimestamp)
		{
			double t = hardwareTimestamp - StartTimestamp;
			ThrowIfNegativeTime(t);

			if (t >= RoundOffTime)
			{
				return ToSetpoint;
			}

			// At t = 0 this returns FromSetpoint. After one time constant, about 37% of the gap
			// remains.
			return (FromSetpoint - ToSetpoint) * Math.Pow(Math.E, -t / TimeConstant) + ToSetpoint;
		}

		private void ThrowIfNegativeTime(double t)
		{
			// Calls made before the tail's start timestamp are rejected rather than extrapolated.
			if (t < 0)
			{
				string message = "ExponentialTailCalculator.CalculateSetpoint() " +
								 $"must be called with a positive time parameter ({t}).";
				throw new ArgumentOutOfRangeException(nameof(t), message);
			}
		}
	}
}
