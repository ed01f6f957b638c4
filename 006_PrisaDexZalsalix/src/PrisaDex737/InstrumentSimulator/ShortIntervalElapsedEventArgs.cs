using System;

namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
	/// <summary>
	/// Carries the scheduled tick time in seconds since the timer started.
	/// </summary>
	public class ShortIntervalElapsedEventArgs : EventArgs
	{
		public ShortIntervalElapsedEventArgs(double signalTimestamp)
		{
			SignalTimestamp = signalTimestamp;
		}

		public double SignalTimestamp { get; private set; }
	}
}
