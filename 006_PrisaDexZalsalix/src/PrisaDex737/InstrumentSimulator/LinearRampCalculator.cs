using System;

namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
	/// <summary>
	/// Produces a straight-line setpoint that moves from FromSetpoint at RampRate per second.
	/// </summary>
	public class LinearRampCalculator : ILinearRampCalculator
	{
		private double FromSetpoint { get; set; }
		private double RampRate { get; set; }
		private double StartTimestamp { get; set; }
		private bool IsAscending { get; set; }

		public void Start(double fromSetpoint, double rampRate, double startTimestamp, bool isAscending)
		{
			FromSetpoint = fromSetpoint;
			RampRate = rampRate;
			StartTimestamp = startTimestamp;
			IsAscending = isAscending;
		}

		public double CalculateSetpoint(double hardwareTimestamp)
		{
			// Times before the start clamp to zero distance. The result is never clamped at a
			// target, so the caller must switch away in time.
			double elapsedTime = Math.Max(0, (hardwareTimestamp - StartTimestamp) * RampRate);
			if (!IsAscending)
			{
				elapsedTime *= -1;
			}

			return FromSetpoint + elapsedTime;
		}
	}
}
